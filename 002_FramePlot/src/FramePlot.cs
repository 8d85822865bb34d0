/*
 * Matches each frame's drawing size to a paper sheet and a plot scale, and draws temporary
 * numbered outlines over frames in model space. FrameCalculator.Apply converts a FrameItem's
 * extents to millimetres. It then picks a sheet and scale according to the item's ScaleMode (fit
 * to paper, automatic, or a fixed ratio) and writes the sheet, ratio and a readable summary back
 * onto the item. FrameHighlightSession records the ObjectIds of the outlines and labels it adds,
 * so each Update erases the previous marks before drawing new ones, and Dispose removes what is
 * left. The marks go on a non-plottable layer, so they show on screen but not in plots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FramePlot
{
    /// <summary>根据图框尺寸与比例设置匹配图纸页和打印比例。</summary>
    public static class FrameCalculator
    {
        /// <summary>
        /// Ratios tried first, in this order, when automatic mode has no usable hint; IsPreferred
        /// lets the later pass over PaperCatalog.StandardScales skip them so none is tested twice.
        /// </summary>
        private static readonly double[] PreferredScales =
        {
            1.0, 50.0, 100.0, 500.0, 1000.0,
        };

        /// <summary>
        /// Orientation follows from the millimetre sizes, and equal width and height count as
        /// landscape. A sheet named by PaperMode takes precedence over one named by PaperHint, and
        /// a search runs only when neither names a known sheet. A stored scale of 0 means fit to
        /// paper. For example, take an 84000 by 59400 unit frame at 1 mm per unit in automatic mode
        /// with hint "1:200": if a 420 by 297 sheet matches at that ratio, it gets scale 200.
        /// </summary>
        public static void Apply(FrameItem item, double mmPerUnit)
        {
            if (item == null)
                return;

            // Abs makes frames with negative extents measure the same as positive ones.
            double wmm = Math.Abs(item.Width) * mmPerUnit;
            double hmm = Math.Abs(item.Height) * mmPerUnit;
            bool landscape = wmm >= hmm;
            PaperSize paper = PaperCatalog.Find(item.PaperMode);
            bool paperExplicit = paper != null;
            PaperSize paperHint = PaperCatalog.Find(item.PaperHint);

            double scale;
            // In fit-to-paper mode the sheet is only chosen and turned to the frame's orientation.
            // No ratio is computed, so scale stays 0 and the fit check below treats it as fitting.
            if (string.Equals(item.ScaleMode, "适合图纸", StringComparison.Ordinal))
            {
                paper = paper ?? paperHint ?? FindBestPaper(wmm, hmm, landscape);
                Letterbox(paper, landscape);
                scale = 0.0;
            }
            else if (string.Equals(item.ScaleMode, "自动", StringComparison.Ordinal))
            {
                // The annotated ratio is used only if some catalogue sheet matches the frame at
                // that ratio within 5%. Otherwise the branch falls back to the named sheet, then
                // the hinted sheet, then a full search.
                if (TryParseScale(item.ScaleHint, out double hintScale) && hintScale > 0.0 &&
                    TryMatchPaperAtScale(wmm, hmm, hintScale, out PaperSize inferredPaper))
                {
                    // An explicitly named sheet beats the one inferred from the hint, but the
                    // hint's ratio is still tried on it.
                    if (!paperExplicit)
                        paper = inferredPaper;
                    else
                        paper = paper.Oriented(landscape);

                    scale = hintScale;
                    // If the hinted ratio would overflow the chosen sheet by more than 0.5%, it is
                    // replaced by a standard ratio computed for that sheet.
                    if (!Fits(wmm, hmm, paper, scale))
                        scale = RequiredScale(wmm, hmm, paper);
                }
                else if (paper != null)
                {
                    paper = paper.Oriented(landscape);
                    scale = RequiredScale(wmm, hmm, paper);
                }
                else if (paperHint != null)
                {
                    paper = paperHint.Oriented(landscape);
                    scale = RequiredScale(wmm, hmm, paper);
                }
                else
                {
                    scale = FindBestPaperAndScale(wmm, hmm, landscape, out paper);
                }
            }
            else
            {
                // Any other ScaleMode text is read as a ratio such as "1:100". Unparsable, zero or
                // negative text falls back to 1:1.
                if (!TryParseScale(item.ScaleMode, out double fixedScale) || fixedScale <= 0.0)
                    fixedScale = 1.0;

                scale = fixedScale;
                if (paper != null)
                    paper = paper.Oriented(landscape);
                else if (paperHint != null)
                    paper = paperHint.Oriented(landscape);
                else
                    paper = FindPaperForFixedScale(wmm, hmm, landscape, scale);
            }

            // Fallback sheet so the writes below do not dereference null.
            if (paper == null)
                paper = PaperCatalog.Find("A3").Oriented(landscape);

            item.PaperName = paper.Name;
            item.PaperWidthMm = paper.WidthMm;
            item.PaperHeightMm = paper.HeightMm;
            // ScaleDenominator 0 marks fit-to-paper, and ScaleText then shows the mode name
            // instead of a ratio.
            item.ScaleDenominator = scale;
            item.ScaleText = scale <= 0.0 ? "适合图纸" : "1:" + FormatNumber(scale);
            item.DrawingSizeText = FormatNumber(wmm) + "×" + FormatNumber(hmm);

            // Fit mode counts as fitting. Otherwise, a frame that exceeds the sheet at this ratio
            // by more than 0.5% adds a clipping warning to the note.
            bool fits = scale <= 0.0 || Fits(wmm, hmm, paper, scale);
            string parts = string.IsNullOrEmpty(item.SourceKind) ? "图框" : item.SourceKind;
            // The note joins source kind, sheet name and size, the annotated scale if any, and the
            // warning with " · ".
            parts += " · " + paper.Name + " " + FormatNumber(paper.WidthMm) + "×" + FormatNumber(paper.HeightMm);
            if (!string.IsNullOrEmpty(item.ScaleHint))
                parts += " · 标注 " + item.ScaleHint;
            if (!fits)
                parts += " · 比例可能裁剪";
            item.Note = parts;
        }

        /// <summary>
        /// Swaps the width and height fields of the passed object in place when its orientation
        /// disagrees with the frame's; a square sheet is left as it is.
        /// </summary>
        private static void Letterbox(PaperSize paper, bool landscape)
        {
            if (paper == null)
                return;

            if (landscape && paper.WidthMm < paper.HeightMm)
            {
                double t = paper.WidthMm;
                paper.WidthMm = paper.HeightMm;
                paper.HeightMm = t;
            }
            else if (!landscape && paper.WidthMm > paper.HeightMm)
            {
                double t = paper.WidthMm;
                paper.WidthMm = paper.HeightMm;
                paper.HeightMm = t;
            }
        }

        /// <summary>
        /// Allows 0.5% overflow on each side. For example, a 420 mm wide sheet at 1:100 holds
        /// frames up to 42210 mm wide.
        /// </summary>
        private static bool Fits(double wmm, double hmm, PaperSize paper, double scale)
        {
            if (paper == null || scale <= 0.0)
                return true;
            return wmm / scale <= paper.WidthMm * 1.005 && hmm / scale <= paper.HeightMm * 1.005;
        }

        /// <summary>按纸张尺寸取能容纳图框的最小标准比例。</summary>
        private static double RequiredScale(double wmm, double hmm, PaperSize paper)
        {
            // need is the ratio at which the tighter side just fits; for example, 84000 by 59400
            // mm on a 420 by 297 sheet gives need 200. The first StandardScales entry, in
            // catalogue order, that reaches need within 0.0001 is returned, or 2000 if none does.
            // A sheet with a zero or negative side gives 1.
            if (paper == null || paper.WidthMm <= 0.0 || paper.HeightMm <= 0.0)
                return 1.0;

            double need = Math.Max(wmm / paper.WidthMm, hmm / paper.HeightMm);
            foreach (double standard in PaperCatalog.StandardScales)
            {
                if (standard + 0.0001 >= need)
                    return standard;
            }

            return 2000.0;
        }

        /// <summary>
        /// Search order is a near-exact sheet at a preferred ratio, then the smallest sheet that
        /// holds the frame at each preferred ratio in turn, then the same at the remaining standard
        /// ratios. If all of these fail, A0 is used with the ratio it needs.
        /// </summary>
        private static double FindBestPaperAndScale(double wmm, double hmm, bool landscape, out PaperSize bestPaper)
        {
            bestPaper = null;

            // 先找常用比例下恰好贴合的纸张
            if (TryFindExactPaper(wmm, hmm, landscape, true, out double bestScale, out bestPaper))
                return bestScale;

            foreach (double scale in PreferredScales)
            {
                PaperSize paper = FindFittingPaper(wmm, hmm, landscape, scale);
                if (paper != null)
                {
                    bestPaper = paper;
                    return scale;
                }
            }

            foreach (double scale in PaperCatalog.StandardScales)
            {
                if (IsPreferred(scale))
                    continue;
                PaperSize paper = FindFittingPaper(wmm, hmm, landscape, scale);
                if (paper != null)
                {
                    bestPaper = paper;
                    return scale;
                }
            }

            bestPaper = PaperCatalog.Find("A0").Oriented(landscape);
            return RequiredScale(wmm, hmm, bestPaper);
        }

        /// <summary>
        /// A sheet is accepted only when the scaled frame lies within max(1 mm, 0.5%) of both sheet
        /// sides and exceeds neither by more than 0.5%. Among matches the smallest area wins, and
        /// on equal area the first one found is kept. For a 420 mm side the tolerance is 2.1 mm;
        /// for a 100 mm side it is 1 mm.
        /// </summary>
        private static bool TryFindExactPaper(double wmm, double hmm, bool landscape,
            bool preferredScalesOnly, out double scale, out PaperSize paper)
        {
            scale = 1.0;
            paper = null;
            double bestArea = double.MaxValue;
            double[] scales = preferredScalesOnly ? PreferredScales : PaperCatalog.StandardScales;
            foreach (double tryScale in scales)
            {
                // When all standard ratios are requested, the preferred ones are skipped so they
                // are not tested again.
                if (!preferredScalesOnly && IsPreferred(tryScale))
                    continue;
                foreach (PaperSize item in PaperCatalog.All)
                {
                    PaperSize oriented = item.Oriented(landscape);
                    double pw = wmm / tryScale;
                    double ph = hmm / tryScale;
                    if (pw > oriented.WidthMm * 1.005 || ph > oriented.HeightMm * 1.005)
                        continue;
                    double tolW = Math.Max(1.0, oriented.WidthMm * 0.005);
                    double tolH = Math.Max(1.0, oriented.HeightMm * 0.005);
                    if (Math.Abs(pw - oriented.WidthMm) > tolW || Math.Abs(ph - oriented.HeightMm) > tolH)
                        continue;
                    double area = oriented.WidthMm * oriented.HeightMm;
                    if (area >= bestArea)
                        continue;
                    bestArea = area;
                    paper = oriented;
                    scale = tryScale;
                }
            }

            return paper != null;
        }

        /// <summary>
        /// Returns the smallest-area sheet that holds the frame at the given ratio with 0.5% slack,
        /// or null if none does.
        /// </summary>
        private static PaperSize FindFittingPaper(double wmm, double hmm, bool landscape, double scale)
        {
            PaperSize best = null;
            double bestArea = double.MaxValue;
            foreach (PaperSize item in PaperCatalog.All)
            {
                PaperSize oriented = item.Oriented(landscape);
                if (wmm / scale <= oriented.WidthMm * 1.005 && hmm / scale <= oriented.HeightMm * 1.005)
                {
                    double area = oriented.WidthMm * oriented.HeightMm;
                    if (area < bestArea)
                    {
                        bestArea = area;
                        best = oriented;
                    }
                }
            }

            return best;
        }

        private static bool IsPreferred(double scale)
        {
            foreach (double preferred in PreferredScales)
            {
                if (Math.Abs(preferred - scale) < 0.0001)
                    return true;
            }

            return false;
        }

        private static PaperSize FindBestPaper(double wmm, double hmm, bool landscape)
        {
            PaperSize best = null;
            double bestScore = double.MaxValue;

            foreach (PaperSize item in PaperCatalog.All)
            {
                PaperSize oriented = item.Oriented(landscape);
                if (wmm > oriented.WidthMm || hmm > oriented.HeightMm)
                    continue;
                // The score is 1 minus the fill ratio, so the lowest score is the sheet the frame
                // fills best. Sheets are compared at 1:1 with no slack.
                double fill = (wmm * hmm) / (oriented.WidthMm * oriented.HeightMm);
                double score = 1.0 - fill;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = oriented;
                }
            }

            // When the frame is larger than every sheet at full size, A0 is returned.
            if (best == null)
                best = PaperCatalog.Find("A0").Oriented(landscape);

            return best;
        }

        /// <summary>
        /// Returns the first sheet in PaperCatalog.All order that holds the frame at the fixed
        /// ratio with 0.5% slack, which is not necessarily the smallest, and A0 if none does.
        /// </summary>
        private static PaperSize FindPaperForFixedScale(double wmm, double hmm, bool landscape, double scale)
        {
            foreach (PaperSize item in PaperCatalog.All)
            {
                PaperSize oriented = item.Oriented(landscape);
                if (wmm / scale <= oriented.WidthMm * 1.005 && hmm / scale <= oriented.HeightMm * 1.005)
                    return oriented;
            }

            return PaperCatalog.Find("A0").Oriented(landscape);
        }

        /// <summary>
        /// Orientation comes from the scaled size itself, and the error is the larger relative
        /// difference of the two sides. A sheet is considered only if the frame overshoots it by at
        /// most 2%, and the best one must be within 5%. For example, a 400 by 290 mm need against
        /// 420 by 297 gives errors 0.048 and 0.024, so 0.048 is accepted.
        /// </summary>
        private static bool TryMatchPaperAtScale(double wmm, double hmm, double scale, out PaperSize paper)
        {
            paper = null;
            if (scale <= 0.0)
                return false;

            double needW = wmm / scale;
            double needH = hmm / scale;
            double bestError = double.MaxValue;
            bool landscape = needW >= needH;

            foreach (PaperSize item in PaperCatalog.All)
            {
                PaperSize oriented = item.Oriented(landscape);
                double ew = Math.Abs(needW - oriented.WidthMm) / oriented.WidthMm;
                double eh = Math.Abs(needH - oriented.HeightMm) / oriented.HeightMm;
                double error = Math.Max(ew, eh);
                if (needW <= oriented.WidthMm * 1.02 && needH <= oriented.HeightMm * 1.02 && error < bestError)
                {
                    bestError = error;
                    paper = oriented;
                }
            }

            return paper != null && bestError <= 0.05;
        }

        /// <summary>
        /// Strips a leading "1:", full-width "1：" or "1/" and parses the rest, first in the
        /// invariant culture and then in the current one. So "1:100", "1/100" and "100" all give
        /// 100. Text that fails to parse returns false with value 0.
        /// </summary>
        public static bool TryParseScale(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string s = text.Trim();
            if (s.StartsWith("1:", StringComparison.Ordinal))
                s = s.Substring(2).Trim();
            else if (s.StartsWith("1：", StringComparison.Ordinal))
                s = s.Substring(2).Trim();
            else if (s.StartsWith("1/", StringComparison.Ordinal))
                s = s.Substring(2).Trim();

            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Values within 0.0001 of a whole number print with no decimals, and others print with up
        /// to two; for example, 100.00004 prints "100" and 12.5 prints "12.5".
        /// </summary>
        private static string FormatNumber(double value)
        {
            if (Math.Abs(value - Math.Round(value)) < 0.0001)
                return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>在图纸上临时标出图框及序号，释放时删除。</summary>
    public sealed class FrameHighlightSession : IDisposable
    {
        /// <summary>
        /// Every mark goes on this layer, which EnsureLayer keeps non-plottable.
        /// </summary>
        private const string LayerName = "_HGTBX_MARK";
        private readonly Document _doc;
        /// <summary>
        /// ObjectIds of the outlines and labels added since the last erase; EraseMarks deletes
        /// exactly these.
        /// </summary>
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        private bool _disposed;

        private FrameHighlightSession(Document doc)
        {
            _doc = doc;
        }

        public static FrameHighlightSession Create(Document doc)
        {
            // A null document gives no session rather than one that would fail on first use.
            if (doc == null)
                return null;
            return new FrameHighlightSession(doc);
        }

        /// <summary>
        /// Returns null when there is nothing to show or when drawing throws; in the latter case
        /// Dispose erases whatever ids the session had recorded.
        /// </summary>
        public static FrameHighlightSession Show(Document doc, IList<FrameItem> frames)
        {
            if (doc == null || frames == null || frames.Count == 0)
                return null;

            FrameHighlightSession session = Create(doc);
            try
            {
                session.Update(frames);
                return session;
            }
            catch
            {
                session.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Every frame in the list goes into the selected set, so all are drawn in the selected
        /// colour and numbered by their position in this list. An empty list only clears the marks.
        /// </summary>
        public void UpdateOrderSelection(IList<FrameItem> orderedFrames)
        {
            if (orderedFrames == null || orderedFrames.Count == 0)
            {
                EraseMarks();
                return;
            }

            var ids = new HashSet<ObjectId>();
            foreach (FrameItem f in orderedFrames)
                ids.Add(f.EntityId);
            Update(orderedFrames, ids);
        }

        public void Update(IList<FrameItem> frames)
        {
            Update(frames, null);
        }

        /// <summary>
        /// Previous marks are erased first, so each call replaces the marks rather than adding to
        /// them. After Dispose this does nothing.
        /// </summary>
        public void Update(IList<FrameItem> frames, HashSet<ObjectId> selectedIds)
        {
            if (_disposed || _doc == null)
                return;

            EraseMarks();
            if (frames == null || frames.Count == 0)
                return;

            using (_doc.LockDocument())
            using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr);
                BlockTable bt = (BlockTable)tr.GetObject(_doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                for (int i = 0; i < frames.Count; i++)
                {
                    FrameItem item = frames[i];
                    // Padding, line width and text height scale with the frame's shorter side. For
                    // a 420 by 297 frame, size is 297, pad is 3.564, the unselected line width is
                    // 0.594 and the text height is 118.8.
                    double size = Math.Max(1.0, Math.Min(item.Width, item.Height));
                    double pad = Math.Max(0.5, size * 0.012);
                    double minX = item.MinX - pad;
                    double minY = item.MinY - pad;
                    double maxX = item.MaxX + pad;
                    double maxY = item.MaxY + pad;
                    bool selected = selectedIds != null && selectedIds.Contains(item.EntityId);
                    // ACI 3 for frames in the selected set, ACI 1 otherwise.
                    int colorIndex = selected ? 3 : 1;

                    var box = new Polyline();
                    box.AddVertexAt(0, new Point2d(minX, minY), 0.0, 0.0, 0.0);
                    box.AddVertexAt(1, new Point2d(maxX, minY), 0.0, 0.0, 0.0);
                    box.AddVertexAt(2, new Point2d(maxX, maxY), 0.0, 0.0, 0.0);
                    box.AddVertexAt(3, new Point2d(minX, maxY), 0.0, 0.0, 0.0);
                    box.Closed = true;
                    box.Layer = LayerName;
                    box.ColorIndex = colorIndex;
                    box.ConstantWidth = Math.Max(
                        0.2,
                        size * (selected ? 0.0035 : 0.002));
                    ms.AppendEntity(box);
                    tr.AddNewlyCreatedDBObject(box, true);
                    // Each id is recorded as its entity is added so EraseMarks can find it later.
                    _ids.Add(box.ObjectId);

                    var num = new MText();
                    // Labels are 1-based positions in the list.
                    num.Contents = (i + 1).ToString();
                    num.TextHeight = Math.Max(2.0, size * 0.4);
                    num.Location = new Point3d((minX + maxX) / 2.0, (minY + maxY) / 2.0, 0.0);
                    num.Attachment = AttachmentPoint.MiddleCenter;
                    num.Layer = LayerName;
                    num.ColorIndex = colorIndex;
                    // A background fill in ACI 7 behind the number keeps it readable over the
                    // drawing.
                    num.BackgroundFill = true;
                    num.UseBackgroundColor = true;
                    num.BackgroundFillColor = Color.FromColorIndex(ColorMethod.ByAci, 7);
                    num.BackgroundScaleFactor = 1.12;
                    ms.AppendEntity(num);
                    tr.AddNewlyCreatedDBObject(num, true);
                    _ids.Add(num.ObjectId);
                }

                tr.Commit();
            }

            // Failures to refresh the screen are ignored, since the marks are already committed.
            try
            {
                _doc.Editor.UpdateScreen();
            }
            catch
            {
            }
        }

        /// <summary>
        /// An existing layer is turned on, thawed and set non-plottable each time so the marks stay
        /// visible but unprinted. A missing layer is created in ACI 1 as non-plottable.
        /// </summary>
        private ObjectId EnsureLayer(Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(_doc.Database.LayerTableId, OpenMode.ForRead);
            if (lt.Has(LayerName))
            {
                ObjectId existing = lt[LayerName];
                LayerTableRecord existingLayer = (LayerTableRecord)tr.GetObject(existing, OpenMode.ForWrite);
                existingLayer.IsPlottable = false;
                existingLayer.IsOff = false;
                existingLayer.IsFrozen = false;
                return existing;
            }

            // The table is opened for read and upgraded to write only when a layer has to be
            // added.
            lt.UpgradeOpen();
            var ltr = new LayerTableRecord();
            ltr.Name = LayerName;
            ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
            ltr.IsPlottable = false;
            ObjectId lid = lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
            return lid;
        }

        /// <summary>
        /// Each id is opened without erased objects and erased. Any failure, for one entity or for
        /// the whole transaction, is swallowed. The list is cleared regardless, so later calls do
        /// not retry these ids.
        /// </summary>
        private void EraseMarks()
        {
            if (_ids.Count == 0)
                return;

            try
            {
                using (_doc.LockDocument())
                using (Transaction tr = _doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in _ids)
                    {
                        try
                        {
                            DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
                            if (obj != null)
                                obj.Erase();
                        }
                        catch
                        {
                        }
                    }

                    tr.Commit();
                }
            }
            catch
            {
            }

            _ids.Clear();
            try
            {
                _doc.Editor.UpdateScreen();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // A second call returns at once, and the _disposed flag also makes later Update calls
            // do nothing.
            if (_disposed)
                return;
            _disposed = true;
            EraseMarks();
        }
    }
}
