using System;
using System.IO;
using System.Xml.Serialization;

namespace FramePlot
{
    /// <summary>
    /// The batch-plot dialog's remembered choices, kept as XML in ApplicationData/ChemToolbox (the
    /// folder the installer's UninstallAll removes).
    /// </summary>
    public class AppSettings
    {
        public string StyleSheet { get; set; }
        public double LineWeightMm { get; set; } = 0.30;
        public double MarginMm { get; set; } = 3.0;
        public bool MergePdf { get; set; } = true;
        public bool KeepSinglePages { get; set; }
        public bool OpenFolder { get; set; }
        public bool OpenPdf { get; set; } = true;
        public bool UseSourcePath { get; set; } = true;
        public int OutputMode { get; set; }
        public string CustomOutputDir { get; set; }
        public string NamePrefix { get; set; }
        public string NameSuffix { get; set; }
        public int NumberLength { get; set; } = 3;
        public string SortMode { get; set; } = "从左到右，从上到下";

        private static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ChemToolbox", "settings.xml");
            }
        }

        /// <summary>The saved settings, or the defaults when the file is missing or unreadable.</summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (FileStream stream = File.OpenRead(FilePath))
                        return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
                }
            }
            catch
            {
            }

            return new AppSettings();
        }

        /// <summary>Saving is best effort: a folder that refuses it must not stop printing.</summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                using (FileStream stream = File.Create(FilePath))
                    new XmlSerializer(typeof(AppSettings)).Serialize(stream, this);
            }
            catch
            {
            }
        }
    }
}
