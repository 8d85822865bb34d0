/*
 * Plots frames to PDF files and optionally merges them. Plot keeps the Selected frames, creates
 * the output folder, rewrites the line weight in the chosen plot-style file, and turns
 * BACKGROUNDPLOT off while it plots each frame as its own PDF through BuildJob and PlotPage.
 * Afterwards it restores the variable, can merge the pages with PdfSharp, deletes the single pages
 * unless asked to keep them, and can open the first file. BuildJob makes a model-space window plot
 * around the frame with a margin, on the device sheet matching the frame's paper size, at the
 * frame's scale or fitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace FramePlot
{
    /// <summary>
    /// The batch dialog's choices as PlotService reads them; OutputDir must be set before Plot is
    /// called.
    /// </summary>
    public class PlotOptions
    {
        public string StyleSheet { get; set; }
        public double LineWeightMm { get; set; }
        public double MarginMm { get; set; }
        public bool MergePdf { get; set; }
        public bool KeepSinglePages { get; set; }
        public bool OpenFolderWhenDone { get; set; }
        public bool OpenPdfWhenDone { get; set; }
        public bool UseSourcePath { get; set; }
        /// <summary>
        /// Plot creates the folder when missing; a null or empty value makes
        /// Directory.CreateDirectory throw, and PlotFrames reports that.
        /// </summary>
        public string OutputDir { get; set; }
        /// <summary>
        /// Also names the merged PDF, once trailing '_', '-', ' ' and '.' are trimmed.
        /// </summary>
        public string FileNamePrefix { get; set; }
        public bool UseDrawingNumberForName { get; set; }
    }

    public class PlotResult
    {
        /// <summary>The PDFs left on disk, the merged one first.</summary>
        public List<string> PdfFiles { get; } = new List<string>();
    }

    /// <summary>
    /// Current is the zero-based index of the frame being plotted and Total the number of selected
    /// frames.
    /// </summary>
    public class PlotProgressInfo
    {
        public string Message { get; set; }
        public int Current { get; set; }
        public int Total { get; set; }
    }

    /// <summary>Plots frames to PDF through the host's "DWG To PDF.pc3" device.</summary>
    public static class PlotService
    {
        /// <summary>
        /// Every job is sent to this device, and its sheet list is what FindMedia searches.
        /// </summary>
        private const string PdfDevice = "DWG To PDF.pc3";

        /// <summary>The drawing file's folder; the Desktop for a drawing never saved.</summary>
        public static string GetDefaultOutputDir(Document doc)
        {
            // An unsaved drawing has a bare name such as "Drawing1.dwg".
            if (doc != null && Path.IsPathRooted(doc.Name))
                return Path.GetDirectoryName(doc.Name);
            // The Desktop is the fallback folder for a drawing that has never been saved.
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// A model-space window plot of the frame on the sheet that matches its paper size and
        /// orientation; the window takes MarginMm of paper on every side.
        /// </summary>
        public static PlotJob BuildJob(Document doc, FrameItem item, PlotOptions options)
        {
            double mmPerUnit = UnitsHelper.MillimetersPerUnit(doc.Database);
            ObjectId layoutId;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                // The plot uses the model layout with override settings, so the drawing's own
                // layout settings are left unchanged.
                layoutId = ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)).LayoutId;
                tr.Commit();
            }

            // The settings are built for model space.
            var settings = new PlotSettings(true);
            try
            {
                PlotSettingsValidator psv = PlotSettingsValidator.Current;
                // The device is set first because the media list FindMedia reads depends on it.
                psv.SetPlotConfigurationName(settings, PdfDevice, null);
                psv.SetCanonicalMediaName(settings, FindMedia(psv, settings, item));
                psv.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);

                // A fit-to-paper plot has no set scale, so the margin uses the one fitting gives.
                double denominator = item.ScaleDenominator > 0.0
                    ? item.ScaleDenominator
                    : Math.Max(item.Width * mmPerUnit / item.PaperWidthMm, item.Height * mmPerUnit / item.PaperHeightMm);
                // The margin is turned from paper millimetres into drawing units. At 1:100 in a
                // metre drawing (mmPerUnit 1000), 3 mm gives 3×100/1000 = 0.3 units. For a fitted
                // A3 frame of 420×297 units in a millimetre drawing, the denominator is
                // max(420/420, 297/297) = 1, so the margin is 3 units.
                double margin = options.MarginMm * denominator / mmPerUnit;
                psv.SetPlotWindowArea(settings, new Extents2d(
                    item.MinX - margin, item.MinY - margin, item.MaxX + margin, item.MaxY + margin));
                psv.SetPlotType(settings, PlotType.Window);
                if (item.ScaleDenominator > 0.0)
                {
                    // Custom scale 1 : ScaleDenominator/mmPerUnit: at 1:100 in metres, 1 mm of
                    // paper holds 0.1 units, which is 100 mm of drawing.
                    psv.SetUseStandardScale(settings, false);
                    // 1 mm of paper shows ScaleDenominator mm of drawing.
                    psv.SetCustomPrintScale(settings, new CustomScale(1.0, item.ScaleDenominator / mmPerUnit));
                }
                else
                {
                    psv.SetUseStandardScale(settings, true);
                    psv.SetStdScaleType(settings, StdScaleType.ScaleToFit);
                }
                // Centering spreads any slack between window and sheet evenly around the frame.
                psv.SetPlotCentered(settings, true);
                psv.SetCurrentStyleSheet(settings, options.StyleSheet);

                var info = new PlotInfo { Layout = layoutId, OverrideSettings = settings };
                // Validation checks the finished settings, with media matching enabled, before the
                // job is handed out.
                new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                // PlotPage disposes the job through a using block; if anything here fails, the
                // settings are disposed and the error is rethrown.
                return new PlotJob(info, settings);
            }
            catch
            {
                settings.Dispose();
                throw;
            }
        }

        private static string FindMedia(PlotSettingsValidator psv, PlotSettings settings, FrameItem item)
        {
            // Each media name is set in turn so its paper size can be read; the first one within 1
            // mm in both width and height is left set and returned.
            foreach (string media in psv.GetCanonicalMediaNameList(settings))
            {
                psv.SetCanonicalMediaName(settings, media);
                if (Math.Abs(settings.PlotPaperSize.X - item.PaperWidthMm) < 1.0 &&
                    Math.Abs(settings.PlotPaperSize.Y - item.PaperHeightMm) < 1.0)
                    return media;
            }

            // With no match the whole batch stops; the message names the sheet and its size in
            // whole millimetres.
            throw new InvalidOperationException(PdfDevice + " 没有 " + item.PaperName + " " +
                item.PaperWidthMm.ToString("0", CultureInfo.InvariantCulture) + "×" +
                item.PaperHeightMm.ToString("0", CultureInfo.InvariantCulture) + " 纸张。");
        }

        /// <summary>
        /// Plots each selected frame in list order to OutputDir/FileName, stopping after the
        /// current frame once isCancelled says so; then merges the pages when asked.
        /// </summary>
        public static PlotResult Plot(Document doc, IList<FrameItem> items, PlotOptions options,
            Action<PlotProgressInfo> progress, Func<bool> isCancelled)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            // AutoCAD allows one plot at a time.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new InvalidOperationException("AutoCAD 当前正在打印，请稍后再试。");

            // Selection filtering keeps list order, so pages and the merged document follow the
            // dialog's sort.
            var targets = new List<FrameItem>();
            foreach (FrameItem item in items)
                if (item.Selected) targets.Add(item);
            Directory.CreateDirectory(options.OutputDir);
            // The style file on disk is changed before the first page, so every page plots with
            // the same width.
            ApplyLineWeight(options.StyleSheet, options.LineWeightMm);

            var pages = new List<string>();
            // The plot API must run in the foreground so each file is written when Plot returns.
            object backgroundPlot = Application.GetSystemVariable("BACKGROUNDPLOT");
            // The system variable takes a short integer.
            Application.SetSystemVariable("BACKGROUNDPLOT", (short)0);
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    FrameItem item = targets[i];
                    if (progress != null)
                        progress(new PlotProgressInfo { Message = "正在打印 " + (i + 1) + "/" + targets.Count + "：" + item.FileName, Current = i, Total = targets.Count });
                    string file = Path.Combine(options.OutputDir, item.FileName);
                    PlotPage(doc, item, options, file);
                    pages.Add(file);
                    // Cancellation is checked only after a page is written, so the frame in
                    // progress still finishes and is merged.
                    if (isCancelled != null && isCancelled())
                        break;
                }
            }
            finally
            {
                Application.SetSystemVariable("BACKGROUNDPLOT", backgroundPlot);
            }

            var result = new PlotResult();
            if (options.MergePdf && pages.Count > 0)
            {
                // A prefix such as "Project_" names the merged file "Project.pdf"; an empty one
                // falls back to the drawing's name, and SanitizeFileName replaces characters
                // Windows refuses.
                string name = (options.FileNamePrefix ?? string.Empty).TrimEnd('_', '-', ' ', '.');
                if (name.Length == 0) name = Path.GetFileNameWithoutExtension(doc.Name);
                string merged = Path.Combine(options.OutputDir, NameHelper.SanitizeFileName(name, "图框") + ".pdf");
                using (var output = new PdfDocument())
                {
                    foreach (string page in pages)
                        using (PdfDocument input = PdfReader.Open(page, PdfDocumentOpenMode.Import))
                            foreach (PdfPage p in input.Pages) output.AddPage(p);
                    output.Save(merged);
                }
                result.PdfFiles.Add(merged);
                if (!options.KeepSinglePages)
                {
                    // The single pages are deleted only after the merged file is saved, and the
                    // list is cleared so the result holds the merged file alone.
                    foreach (string page in pages) File.Delete(page);
                    pages.Clear();
                }
            }
            result.PdfFiles.AddRange(pages);

            if (options.OpenPdfWhenDone && result.PdfFiles.Count > 0)
            {
                try
                {
                    // The shell opens the first file in the default viewer; a failure to open it
                    // is ignored, since the files are already written.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = result.PdfFiles[0], UseShellExecute = true });
                }
                catch
                {
                }
            }
            return result;
        }

        private static void PlotPage(Document doc, FrameItem item, PlotOptions options, string file)
        {
            using (PlotJob job = BuildJob(doc, item, options))
            {
                PlotEngine engine = PlotFactory.CreatePublishEngine();
                try
                {
                    engine.BeginPlot(null, null);
                    // One copy, plotted to file, is written to the given path as a one-page
                    // document.
                    engine.BeginDocument(job.Info, doc.Name, null, 1, true, file);
                    engine.BeginPage(new PlotPageInfo(), job.Info, true, null);
                    engine.BeginGenerateGraphics(null);
                    engine.EndGenerateGraphics(null);
                    engine.EndPage(null);
                    engine.EndDocument(null);
                    engine.EndPlot(null);
                }
                finally
                {
                    // The engine is destroyed in the finally block even when a plot step throws,
                    // so the next frame can create a new one.
                    engine.Destroy();
                }
            }
        }

        /// <summary>
        /// Sets every plot style of the table in the host's plot-style folder to print at widthMm,
        /// by its index in the table's custom_lineweight_table (appended there when missing). A
        /// table that isn't there is left to the host.
        /// </summary>
        private static void ApplyLineWeight(string styleSheet, double widthMm)
        {
            // With no style table or no positive width, the host's line weights are left alone.
            if (string.IsNullOrEmpty(styleSheet) || widthMm <= 0.0)
                return;
            string path = Path.Combine(Convert.ToString(Application.GetSystemVariable("ROAMABLEROOTPREFIX")),
                "Plotters", "Plot Styles", styleSheet);
            if (!File.Exists(path))
                return;

            // 60 bytes of header: the version line, "pmzlibcodec", then the Adler-32 of the zlib
            // body, the text's length and the body's length, each 32-bit little-endian.
            byte[] data = File.ReadAllBytes(path);
            // Latin-1 maps each byte to one character and back, so bytes the regexes never touch
            // come out unchanged.
            Encoding latin1 = Encoding.GetEncoding(28591);
            string text;
            // The body starts at byte 62: the 60-byte header plus the two zlib header bytes, which
            // DeflateStream does not read.
            using (var body = new DeflateStream(new MemoryStream(data, 62, data.Length - 62), CompressionMode.Decompress))
            using (var reader = new StreamReader(body, latin1))
                text = reader.ReadToEnd();

            int tableStart = text.IndexOf("custom_lineweight_table{", StringComparison.Ordinal);
            if (tableStart < 0)
                return;
            // Only the text between the table's opening and its first closing brace is searched,
            // and a new entry is inserted before that brace.
            int tableEnd = text.IndexOf('}', tableStart);
            int index = -1, count = 0;
            // Entries are lines "n=width"; count becomes the highest index plus one, and the first
            // width within 0.001 mm of widthMm is reused. Example: a table ending at 26=2.11 with
            // no 0.35 gets "27=0.35" appended, and index 27 is used.
            foreach (Match m in Regex.Matches(text.Substring(tableStart, tableEnd - tableStart), @"^\s*(\d+)=([0-9.]+)", RegexOptions.Multiline))
            {
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                count = Math.Max(count, n + 1);
                if (index < 0 && Math.Abs(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) - widthMm) < 0.001)
                    index = n;
            }
            if (index < 0)
            {
                index = count;
                text = text.Insert(tableEnd, " " + index + "=" + widthMm.ToString("0.00", CultureInfo.InvariantCulture) + "\n");
            }
            // Every "lineweight=" line in the file gets the index, so every style in the table
            // prints at the same width.
            text = Regex.Replace(text, @"^(\s*lineweight=)\d+", "${1}" + index, RegexOptions.Multiline);

            byte[] plain = latin1.GetBytes(text);
            var zlib = new MemoryStream();
            // The zlib stream is rebuilt by hand: header bytes 0x78 0x9C, then raw deflate data,
            // then the Adler-32 of the plain text, most significant byte first.
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionMode.Compress, true))
                deflate.Write(plain, 0, plain.Length);
            uint plainSum = Adler32(plain);
            for (int shift = 24; shift >= 0; shift -= 8)
                zlib.WriteByte((byte)(plainSum >> shift));
            byte[] compressed = zlib.ToArray();

            using (var output = new BinaryWriter(File.Create(path)))
            {
                // The first 48 bytes keep the version line and codec name. The Adler-32 of the new
                // zlib data, the text length and the compressed length follow in little-endian, as
                // BinaryWriter writes them.
                output.Write(data, 0, 48);
                output.Write(Adler32(compressed));
                output.Write(plain.Length);
                output.Write(compressed.Length);
                output.Write(compressed);
            }
        }

        /// <summary>
        /// Adler-32 as zlib defines it, with sums taken modulo 65521; empty input gives 1.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
