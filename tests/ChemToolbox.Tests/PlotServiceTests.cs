using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using FramePlot;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ChemToolbox.Tests
{
    public class PlotServiceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ChemToolboxPlot_" + Guid.NewGuid().ToString("N"));
        private readonly Document _doc;

        public PlotServiceTests()
        {
            _doc = OpenDrawing(_dir, "UNITS mm");
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>Writes a stand-in text drawing named plan.txt into dir and opens it as the host does.</summary>
        public static Document OpenDrawing(string dir, params string[] lines)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "plan.txt");
            File.WriteAllLines(path, lines);
            return Application.DocumentManager.Open(path);
        }

        private static FrameItem Applied(double width, double height, string fileName)
        {
            FrameItem item = FrameRuleTests.Frame(0, 0, width, height);
            item.FileName = fileName;
            FrameCalculator.Apply(item, 1.0);
            return item;
        }

        private PlotOptions Options(bool merge, bool keep)
        {
            return new PlotOptions { OutputDir = _dir, MergePdf = merge, KeepSinglePages = keep, FileNamePrefix = "plan_", MarginMm = 3 };
        }

        private static double[] PageWidthsMm(string file)
        {
            using (var pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import))
                return pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => Math.Round(p.Width.Millimeter)).ToArray();
        }

        [Fact]
        public void PlotWritesOnePageOfItsPaperSizePerSelectedFrame()
        {
            FrameItem skipped = Applied(297, 210, "b.pdf");
            skipped.Selected = false;
            var items = new List<FrameItem> { Applied(420, 297, "a.pdf"), skipped, Applied(210, 297, "c.pdf") };

            PlotResult result = PlotService.Plot(_doc, items, Options(false, false), null, null);

            Assert.Equal(new[] { "a.pdf", "c.pdf" }, result.PdfFiles.Select(Path.GetFileName).ToArray());
            Assert.Equal(new double[] { 420 }, PageWidthsMm(result.PdfFiles[0]));
            Assert.Equal(new double[] { 210 }, PageWidthsMm(result.PdfFiles[1]));
            Assert.False(File.Exists(Path.Combine(_dir, "b.pdf")));
        }

        [Fact]
        public void MergeJoinsThePagesInOrderAndKeepsSinglePagesOnlyWhenAsked()
        {
            var items = new List<FrameItem> { Applied(594, 420, "a.pdf"), Applied(210, 297, "b.pdf") };

            PlotResult merged = PlotService.Plot(_doc, items, Options(true, false), null, null);
            Assert.Equal(new[] { Path.Combine(_dir, "plan.pdf") }, merged.PdfFiles.ToArray());
            Assert.Equal(new double[] { 594, 210 }, PageWidthsMm(merged.PdfFiles[0]));
            Assert.False(File.Exists(Path.Combine(_dir, "a.pdf")));

            PlotOptions keep = Options(true, true);
            keep.FileNamePrefix = "";
            PlotResult kept = PlotService.Plot(_doc, items, keep, null, null);
            Assert.Equal(new[] { "plan.pdf", "a.pdf", "b.pdf" }, kept.PdfFiles.Select(Path.GetFileName).ToArray());
            Assert.All(kept.PdfFiles, f => Assert.True(File.Exists(f)));
        }

        [Fact]
        public void CancelStopsAfterTheCurrentFrameAndPlotIsRefusedWhileTheHostPlots()
        {
            var items = new List<FrameItem> { Applied(420, 297, "a.pdf"), Applied(420, 297, "b.pdf"), Applied(420, 297, "c.pdf") };
            var reports = new List<PlotProgressInfo>();

            PlotResult result = PlotService.Plot(_doc, items, Options(false, false), reports.Add, () => reports.Count > 0);

            Assert.Equal(new[] { "a.pdf" }, result.PdfFiles.Select(Path.GetFileName).ToArray());
            Assert.Equal(3, reports.Single().Total);
            Assert.Equal(0, reports.Single().Current);

            PlotEngine busy = PlotFactory.CreatePublishEngine();
            busy.BeginPlot(null, null);
            try
            {
                Assert.Throws<InvalidOperationException>(() => PlotService.Plot(_doc, items, Options(false, false), null, null));
                Assert.Throws<InvalidOperationException>(() => PreviewService.Show(_doc, items[0], Options(false, false)));
            }
            finally
            {
                busy.Destroy();
            }
        }

        [Fact]
        public void BuildJobPlotsTheWidenedWindowAtTheFramesScaleOnTheMatchingSheet()
        {
            Document doc = OpenDrawing(_dir, "UNITS cm");
            FrameItem item = FrameRuleTests.Frame(100, 200, 4300, 3170);
            FrameCalculator.Apply(item, 10.0);

            using (PlotJob job = PlotService.BuildJob(doc, item, new PlotOptions { MarginMm = 3, StyleSheet = "acad.ctb" }))
            {
                PlotSettings settings = job.Info.ValidatedSettings;
                Assert.Equal("ISO_full_bleed_A3_(420.00_x_297.00_MM)", settings.CanonicalMediaName);
                Assert.Equal(PlotType.Window, settings.PlotType);
                Assert.Equal(70.0, settings.PlotWindowArea.MinPoint.X, 6);
                Assert.Equal(3200.0, settings.PlotWindowArea.MaxPoint.Y, 6);
                Assert.False(settings.UseStandardScale);
                Assert.Equal(10.0, settings.CustomPrintScale.Denominator, 6);
                Assert.True(settings.PlotCentered);
                Assert.Equal("acad.ctb", settings.CurrentStyleSheet);
            }

            item.ScaleMode = "适合图纸";
            FrameCalculator.Apply(item, 10.0);
            using (PlotJob job = PlotService.BuildJob(doc, item, new PlotOptions()))
                Assert.Equal(StdScaleType.ScaleToFit, job.Settings.StdScaleType);
        }

        [Fact]
        public void PreviewRunsTheJobThroughThePreviewEngineAndWritesNothing()
        {
            PreviewService.Show(_doc, Applied(420, 297, "a.pdf"), Options(false, false));

            Assert.Equal(ProcessPlotState.NotPlotting, PlotFactory.ProcessPlotState);
            Assert.Empty(Directory.GetFiles(_dir, "*.pdf"));
        }

        private static string ReadTable(byte[] data)
        {
            Assert.Equal(data.Length - 60, BitConverter.ToInt32(data, 56));
            uint a = 1, b = 0;
            for (int i = 60; i < data.Length; i++)
            {
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }
            Assert.Equal((b << 16) | a, BitConverter.ToUInt32(data, 48));
            using (var body = new DeflateStream(new MemoryStream(data, 62, data.Length - 62), CompressionMode.Decompress))
            using (var reader = new StreamReader(body, Encoding.ASCII))
            {
                string text = reader.ReadToEnd();
                Assert.Equal(text.Length, BitConverter.ToInt32(data, 52));
                return text;
            }
        }

        [Fact]
        public void PlotSetsEveryStyleOfTheChosenTableToTheLineWidth()
        {
            string styles = Path.Combine(Convert.ToString(Application.GetSystemVariable("ROAMABLEROOTPREFIX")), "Plotters", "Plot Styles");
            string table = Path.Combine(styles, "test_" + Guid.NewGuid().ToString("N") + ".ctb");
            Directory.CreateDirectory(styles);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "monochrome.ctb"), table);
            try
            {
                PlotOptions options = Options(false, false);
                options.StyleSheet = Path.GetFileName(table);
                options.LineWeightMm = 0.30;
                PlotService.Plot(_doc, new List<FrameItem> { Applied(420, 297, "a.pdf") }, options, null, null);

                string text = ReadTable(File.ReadAllBytes(table));
                Assert.Equal(255, text.Split('\n').Count(l => l.Trim() == "lineweight=9"));
                Assert.DoesNotContain("lineweight=0", text);

                options.LineWeightMm = 0.33;
                PlotService.Plot(_doc, new List<FrameItem> { Applied(420, 297, "a.pdf") }, options, null, null);
                text = ReadTable(File.ReadAllBytes(table));
                Assert.Contains(" 27=0.33\n}", text);
                Assert.Equal(255, text.Split('\n').Count(l => l.Trim() == "lineweight=27"));
                Assert.EndsWith("\0", text);
            }
            finally
            {
                File.Delete(table);
            }
        }
    }
}
