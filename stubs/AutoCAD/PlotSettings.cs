using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;

// AutoCAD stand-in (not AutoCAD): plot settings keep what is set on them. The only device is
// "DWG To PDF.pc3" with the ISO full-bleed sheets A0 to A4 both ways; the plot style tables are
// the .ctb and .stb files in ROAMABLEROOTPREFIX + "Plotters/Plot Styles".
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType
    {
        Window = 4,
        Layout = 5
    }

    public enum StdScaleType
    {
        ScaleToFit = 0,
        StdScale1To1 = 16
    }

    public enum PlotPaperUnit
    {
        Millimeters = 1
    }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public double Numerator { get; }
        public double Denominator { get; }
    }

    public class PlotSettings : DBObject
    {
        /// <summary>
        /// modelType is ignored, unlike AutoCAD, which keeps it as the settings' ModelType.
        /// </summary>
        public PlotSettings(bool modelType)
        {
        }

        public string PlotConfigurationName { get; internal set; }
        public string CanonicalMediaName { get; internal set; }
        public Extents2d PlotWindowArea { get; internal set; }
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool PlotCentered { get; internal set; }
        public string CurrentStyleSheet { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;

        /// <summary>The sheet's width and height in millimetres.</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                Point2d size;
                return CanonicalMediaName != null && PlotSettingsValidator.PdfMedia.TryGetValue(CanonicalMediaName, out size)
                    ? size : new Point2d(0, 0);
            }
        }
    }

    public sealed class PlotSettingsValidator
    {
        internal const string PdfDevice = "DWG To PDF.pc3";
        internal static readonly Dictionary<string, Point2d> PdfMedia = new Dictionary<string, Point2d>();

        static PlotSettingsValidator()
        {
            string[] names = { "A0", "A1", "A2", "A3", "A4" };
            double[,] sizes = { { 841, 1189 }, { 594, 841 }, { 420, 594 }, { 297, 420 }, { 210, 297 } };
            for (int i = 0; i < names.Length; i++)
            {
                foreach (bool portrait in new[] { true, false })
                {
                    double w = sizes[i, portrait ? 0 : 1], h = sizes[i, portrait ? 1 : 0];
                    PdfMedia.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "ISO_full_bleed_{0}_({1:0.00}_x_{2:0.00}_MM)", names[i], w, h), new Point2d(w, h));
                }
            }
        }

        private PlotSettingsValidator()
        {
        }

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        internal static string PlotStyleFolder
        {
            get
            {
                return Path.Combine(Convert.ToString(Application.GetSystemVariable("ROAMABLEROOTPREFIX")),
                    "Plotters", "Plot Styles");
            }
        }

        public StringCollection GetPlotStyleSheetList()
        {
            var list = new StringCollection();
            if (Directory.Exists(PlotStyleFolder))
            {
                var files = new List<string>(Directory.GetFiles(PlotStyleFolder));
                files.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".ctb" || ext == ".stb") list.Add(Path.GetFileName(file));
                }
            }
            return list;
        }

        public void SetPlotConfigurationName(PlotSettings settings, string plotDeviceName, string mediaName)
        {
            if (!string.Equals(plotDeviceName, PdfDevice, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("eInvalidInput: unknown plot device " + plotDeviceName);
            settings.PlotConfigurationName = PdfDevice;
            if (mediaName != null) SetCanonicalMediaName(settings, mediaName);
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings settings)
        {
            var list = new StringCollection();
            if (settings.PlotConfigurationName != null)
                foreach (string name in PdfMedia.Keys) list.Add(name);
            return list;
        }

        public void SetCanonicalMediaName(PlotSettings settings, string mediaName)
        {
            if (settings.PlotConfigurationName == null || !PdfMedia.ContainsKey(mediaName))
                throw new ArgumentException("eInvalidInput: unknown media " + mediaName);
            settings.CanonicalMediaName = mediaName;
        }

        public void SetPlotWindowArea(PlotSettings settings, Extents2d window) { settings.PlotWindowArea = window; }
        /// <summary>
        /// Window is accepted even before any window area is set, unlike AutoCAD, which wants
        /// SetPlotWindowArea called first.
        /// </summary>
        public void SetPlotType(PlotSettings settings, PlotType plotType) { settings.PlotType = plotType; }
        public void SetUseStandardScale(PlotSettings settings, bool useStandard) { settings.UseStandardScale = useStandard; }
        public void SetStdScaleType(PlotSettings settings, StdScaleType scaleType) { settings.StdScaleType = scaleType; }
        public void SetCustomPrintScale(PlotSettings settings, CustomScale scale) { settings.CustomPrintScale = scale; }
        public void SetPlotCentered(PlotSettings settings, bool centered) { settings.PlotCentered = centered; }
        public void SetPlotPaperUnits(PlotSettings settings, PlotPaperUnit units) { settings.PlotPaperUnits = units; }

        public void SetCurrentStyleSheet(PlotSettings settings, string styleSheet) { settings.CurrentStyleSheet = styleSheet; }
    }
}
