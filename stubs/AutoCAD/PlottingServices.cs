using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

// AutoCAD stand-in (not AutoCAD): plot engines that take the plug-in's calls in AutoCAD's order.
// The publish engine writes the file named in BeginDocument, one blank PDF page of the media's
// size per page plotted; the preview engine writes nothing. Neither draws the drawing.
namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState
    {
        NotPlotting = 0,
        ForegroundPlotting = 1
    }

    public enum PreviewEngineFlags
    {
        Plot = 1
    }

    public enum MatchingPolicy
    {
        MatchEnabled = 1
    }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public bool IsValidated { get { return ValidatedSettings != null; } }
    }

    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        public void Validate(PlotInfo info)
        {
            PlotSettings settings = info.OverrideSettings;
            if (info.Layout.IsNull || settings == null || settings.PlotConfigurationName == null || settings.CanonicalMediaName == null)
                throw new InvalidOperationException("eInvalidPlotInfo");
            // The overrides are taken as they stand, unlike AutoCAD, which merges them with the
            // layout's settings and matches the media.
            info.ValidatedSettings = settings;
        }
    }

    public class PlotPageInfo
    {
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }

        public static PlotEngine CreatePublishEngine()
        {
            return new PlotEngine(true);
        }

        public static PlotEngine CreatePreviewEngine(int flags)
        {
            return new PlotEngine(false);
        }
    }

    public sealed class PlotEngine
    {
        private readonly bool _writes;
        private PdfDocument _pdf;
        private string _fileName;

        internal PlotEngine(bool writes)
        {
            _writes = writes;
        }

        public void BeginPlot(object plotProgressDialog, object parameters)
        {
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new InvalidOperationException("eAlreadyActive");
            PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies,
            bool plotToFile, string fileName)
        {
            _fileName = plotToFile ? fileName : null;
            _pdf = new PdfDocument();
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            if (!plotInfo.IsValidated) throw new InvalidOperationException("eInvalidPlotInfo");
            Point2d size = plotInfo.ValidatedSettings.PlotPaperSize;
            PdfPage page = _pdf.AddPage();
            page.Width = XUnit.FromMillimeter(size.X);
            page.Height = XUnit.FromMillimeter(size.Y);
        }

        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }

        public void EndDocument(object parameters)
        {
            if (_writes && _fileName != null && _pdf.PageCount > 0) _pdf.Save(_fileName);
            _pdf.Dispose();
            _pdf = null;
        }

        public void EndPlot(object parameters)
        {
            PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        }

        public void Destroy()
        {
            PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        }
    }
}
