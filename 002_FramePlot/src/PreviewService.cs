/*
 * Shows an AutoCAD plot preview for one frame. It builds a temporary plot job from the document,
 * frame and options, then drives a preview engine through one single-page plot using that job's
 * settings, and releases both the engine and the job afterwards.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.PlottingServices;

namespace FramePlot
{
    /// <summary>
    /// Opens the native printer-style AutoCAD preview for a temporary plot job.
    /// </summary>
    public static class PreviewService
    {
        public static void Show(
            Document doc,
            FrameItem item,
            PlotOptions options)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (item == null) throw new ArgumentNullException("item");
            // The preview is refused unless the plot factory reports that nothing is plotting, so
            // it never starts alongside another plot.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new InvalidOperationException("AutoCAD 当前正在打印，请稍后再预览。");

            // The job only needs to live until the engine has finished with job.Info.
            using (PlotJob job = PlotService.BuildJob(doc, item, options))
            {
                PlotEngine engine = null;
                try
                {
                    engine = PlotFactory.CreatePreviewEngine((int)PreviewEngineFlags.Plot);
                    // The Begin calls nest as plot, document, page, graphics. The End calls close
                    // them in the reverse order.
                    engine.BeginPlot(null, null);
                    engine.BeginDocument(job.Info, doc.Name, null, 1, false, null);
                    engine.BeginPage(new PlotPageInfo(), job.Info, true, null);

                    engine.BeginGenerateGraphics(null);
                    engine.EndGenerateGraphics(null);

                    engine.EndPage(null);
                    engine.EndDocument(null);
                    engine.EndPlot(null);
                }
                finally
                {
                    if (engine != null)
                    {
                        // The engine is still null if CreatePreviewEngine threw. Errors from
                        // Destroy are swallowed so they cannot replace an exception already raised
                        // in the try block.
                        try { engine.Destroy(); }
                        catch { }
                    }
                }
            }
        }
    }
}
