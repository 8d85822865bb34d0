/*
 * Runs the batch PDF plot. HGTBX and BPDF ask the user to select frames, while HGTBXAUTO and
 * BPDFAUTO take every entity in the drawing. Run loops through selecting frames, highlighting them
 * and showing BatchPlotForm. OK plots through PlotService; Retry either reselects or lets the user
 * pick a print order; any other result cancels. Select turns the chosen entities into sorted
 * FrameItems through FrameFinder, FrameCalculator and the saved sort mode, so each pass shows the
 * dialog a fresh or reordered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using FramePlot.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace FramePlot
{
    /// <summary>The plug-in's commands: 图框批量打印为 PDF.</summary>
    public class Commands
    {
        [CommandMethod("HGTBX")]
        [CommandMethod("BPDF")]
        public void BatchPlot()
        {
            Run(false);
        }

        [CommandMethod("HGTBXAUTO")]
        [CommandMethod("BPDFAUTO")]
        public void BatchPlotAll()
        {
            Run(true);
        }

        private static void Run(bool all)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing the command returns at once and prints no message.
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            List<FrameItem> frames = Select(doc, all);
            // The loop ends on a null list (the selection prompt was cancelled) or an empty one
            // (nothing counted as a frame), and the message after the loop tells these two apart.
            while (frames != null && frames.Count > 0)
            {
                DialogResult result;
                bool pickOrder;
                using (FrameHighlightSession highlight = FrameHighlightSession.Show(doc, frames))
                using (var form = new BatchPlotForm(doc, frames, highlight))
                {
                    result = Application.ShowModalDialog(form);
                    pickOrder = form.SelectionOrderRequested;
                    if (result == DialogResult.OK)
                    {
                        // Ends the highlight before plotting starts, so it is not left on screen
                        // until PlotFrames returns and the using block closes.
                        if (highlight != null) highlight.Dispose();
                        PlotFrames(doc, form.Frames, form.Options);
                        return;
                    }
                    // Retry with the order request keeps the current frames and reorders them by
                    // picking, and the picked list is what the dialog shows on the next pass.
                    if (result == DialogResult.Retry && pickOrder)
                        frames = PickInOrder(doc, frames, highlight);
                }
                if (result != DialogResult.Retry)
                {
                    ed.WriteMessage("\n已取消批量打印。\n");
                    return;
                }
                // A plain Retry drops the list and prompts for a new selection with the same
                // command mode.
                if (!pickOrder)
                    frames = Select(doc, all);
            }
            ed.WriteMessage(frames == null ? "\n已取消批量打印。\n" : "\n未找到图框：图框可以是闭合矩形多段线，也可以是带属性的图框块。\n");
        }

        /// <summary>The frames among the selected entities, computed and in the saved sort mode's order; null when the prompt is cancelled.</summary>
        private static List<FrameItem> Select(Document doc, bool all)
        {
            PromptSelectionResult selection = all
                ? doc.Editor.SelectAll()
                : doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n框选要打印的图框：" });
            // In the auto commands a failed SelectAll gives an empty list, so the run ends with
            // the not-found message rather than the cancel message.
            if (selection.Status != PromptStatus.OK)
                return all ? new List<FrameItem>() : null;
            List<FrameItem> frames = FrameFinder.Find(doc.Database, selection.Value.GetObjectIds());
            double mmPerUnit = UnitsHelper.MillimetersPerUnit(doc.Database);
            foreach (FrameItem frame in frames)
                FrameCalculator.Apply(frame, mmPerUnit);
            // The sort mode comes from the settings file on every call, not from the dialog that
            // is about to open.
            FrameSorter.SortByMode(frames, AppSettings.Load().SortMode);
            return frames;
        }

        /// <summary>The frames picked one by one (Enter ends), or the previous list when none is picked.</summary>
        private static List<FrameItem> PickInOrder(Document doc, List<FrameItem> frames, FrameHighlightSession highlight)
        {
            var picked = new List<FrameItem>();
            while (true)
            {
                var options = new PromptEntityOptions("\n按打印顺序逐个点选图框（回车结束）：");
                options.AllowNone = true;
                PromptEntityResult pick = doc.Editor.GetEntity(options);
                // AllowNone makes Enter return a non-OK status, which ends picking, as Escape
                // does.
                if (pick.Status != PromptStatus.OK)
                    break;
                // A pick on a frame's inner line or on its mark finds the frame around the point.
                FrameItem frame = frames.FirstOrDefault(f => f.EntityId == pick.ObjectId)
                    ?? frames.Where(f => f.MinX <= pick.PickedPoint.X && pick.PickedPoint.X <= f.MaxX &&
                                         f.MinY <= pick.PickedPoint.Y && pick.PickedPoint.Y <= f.MaxY)
                             .OrderBy(f => f.Width * f.Height).FirstOrDefault();
                // A pick that hits no frame, or a frame already picked, is ignored and the prompt
                // repeats.
                if (frame == null || picked.Contains(frame))
                    continue;
                picked.Add(frame);
                if (highlight != null)
                    highlight.UpdateOrderSelection(picked);
            }
            // Frames never picked are left out of the returned list; with no picks at all the old
            // list comes back unchanged.
            return picked.Count > 0 ? picked : frames;
        }

        private static void PlotFrames(Document doc, List<FrameItem> frames, PlotOptions options)
        {
            // The progress total counts only Selected frames, the same ones PlotService.Plot
            // plots.
            using (var progress = new ProgressForm(frames.Count(f => f.Selected)))
            {
                progress.Show();
                try
                {
                    PlotResult result = PlotService.Plot(doc, frames, options, progress.Report, () => progress.CancelRequested);
                    doc.Editor.WriteMessage("\n已生成 " + result.PdfFiles.Count + " 个 PDF，位于 " + options.OutputDir + "\n");
                }
                catch (System.Exception ex)
                {
                    // Any failure ends the whole batch, such as a sheet the PDF device lacks or a
                    // plot already running. It is reported on the command line, and the progress
                    // form still closes through the using block.
                    doc.Editor.WriteMessage("\n批量打印失败：" + ex.Message + "\n");
                }
            }
        }
    }
}
