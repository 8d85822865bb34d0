/*
 * Holds the data passed between finding, calculating, sorting and plotting. FrameItem carries a
 * frame's extents in drawing units, its title-block hints, the user's paper and scale modes, and
 * the computed sheet, scale and file names. PaperCatalog gives the A4–A0 sheets in portrait as
 * copies, plus the mode strings the dialog offers. SortModeCatalog holds the sort-mode names that
 * FrameSorter and AppSettings match by string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace FramePlot
{
    /// <summary>One frame found in the drawing, with what FrameCalculator.Apply worked out for it.</summary>
    public class FrameItem
    {
        public ObjectId EntityId { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        /// <summary>
        /// Width and Height are in drawing units; FrameFinder and PickInOrder use their product as
        /// the frame's area.
        /// </summary>
        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }
        public string SourceKind { get; set; }
        // From the title block's attributes; empty for a plain rectangle.
        public string PaperHint { get; set; }
        public string ScaleHint { get; set; }
        /// <summary>
        /// Both mode defaults are the first entry of PaperCatalog.PaperModes and ScaleModes.
        /// </summary>
        public string PaperMode { get; set; } = "自动";
        public string ScaleMode { get; set; } = "自动";
        public string PaperName { get; set; }
        /// <summary>
        /// FindMedia matches these sizes against the PDF device's sheets within 1 mm, width against
        /// width, so they must already be in the frame's orientation.
        /// </summary>
        public double PaperWidthMm { get; set; }
        public double PaperHeightMm { get; set; }
        /// <summary>
        /// BuildJob treats a denominator of zero or less as fit-to-paper; 100 means 1:100.
        /// </summary>
        public double ScaleDenominator { get; set; }
        public string ScaleText { get; set; }
        public string DrawingSizeText { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Only Selected frames are counted for progress and plotted.
        /// </summary>
        public bool Selected { get; set; } = true;
        public string BaseName { get; set; }
        /// <summary>
        /// PlotService joins FileName to OutputDir; FrameSorter.ApplyNameRule sets it to BaseName
        /// plus ".pdf".
        /// </summary>
        public string FileName { get; set; }
    }

    public class PaperSize
    {
        public PaperSize(string name, double widthMm, double heightMm)
        {
            Name = name;
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public string Name { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }

        /// <summary>A new copy turned landscape (width the longer side) or portrait.</summary>
        public PaperSize Oriented(bool landscape)
        {
            // Example: A4 (210×297) turned landscape gives 297×210, while portrait keeps 210×297.
            double longSide = Math.Max(WidthMm, HeightMm);
            double shortSide = Math.Min(WidthMm, HeightMm);
            return landscape
                ? new PaperSize(Name, longSide, shortSide)
                : new PaperSize(Name, shortSide, longSide);
        }
    }

    public static class PaperCatalog
    {
        // Smallest first, so the first sheet that holds a frame is also the smallest one.
        private static readonly PaperSize[] Sizes =
        {
            new PaperSize("A4", 210.0, 297.0),
            new PaperSize("A3", 297.0, 420.0),
            new PaperSize("A2", 420.0, 594.0),
            new PaperSize("A1", 594.0, 841.0),
            new PaperSize("A0", 841.0, 1189.0),
        };

        /// <summary>
        /// These are scale denominators: 100.0 stands for 1:100.
        /// </summary>
        public static readonly double[] StandardScales =
        {
            1.0, 2.0, 5.0, 10.0, 20.0, 25.0, 50.0, 100.0, 150.0, 200.0, 250.0, 300.0, 400.0, 500.0, 1000.0, 2000.0,
        };

        public static IEnumerable<PaperSize> All
        {
            get
            {
                // Yields fresh copies, so a caller can reorient or change a size without touching
                // the table.
                foreach (PaperSize size in Sizes)
                    yield return new PaperSize(size.Name, size.WidthMm, size.HeightMm);
            }
        }

        /// <summary>
        /// Lists the sheets largest first, unlike Sizes, after the automatic entry.
        /// </summary>
        public static readonly string[] PaperModes = { "自动", "A0", "A1", "A2", "A3", "A4" };

        public static readonly string[] ScaleModes = BuildScaleModes();

        /// <summary>A fresh copy of the named sheet; null for "自动", null or an unknown name.</summary>
        public static PaperSize Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            foreach (PaperSize size in Sizes)
            {
                // The name is trimmed and compared without case, so " a3" finds A3.
                if (string.Equals(size.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return new PaperSize(size.Name, size.WidthMm, size.HeightMm);
            }

            return null;
        }

        private static string[] BuildScaleModes()
        {
            // Two named modes come first, then one "1:n" entry per standard scale.
            var modes = new List<string> { "自动", "适合图纸" };
            foreach (double scale in StandardScales)
                modes.Add("1:" + scale.ToString("0", CultureInfo.InvariantCulture));
            return modes.ToArray();
        }
    }

    /// <summary>
    /// FrameSorter.SortByMode uses the index in this list: 0–7 pick a geometric order and "按选择的顺序"
    /// at 8 keeps the list as it is.
    /// </summary>
    public static class SortModeCatalog
    {
        // The order is SortForm's: its pictures are drawn by index.
        public static readonly string[] All =
        {
            "从左到右，从上到下",
            "从右到左，从上到下",
            "从左到右，从下到上",
            "从右到左，从下到上",
            "从上到下，从左到右",
            "从上到下，从右到左",
            "从下到上，从左到右",
            "从下到上，从右到左",
            "按选择的顺序",
        };
    }
}
