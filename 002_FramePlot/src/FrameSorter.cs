using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace FramePlot
{
    /// <summary>Orders frames by the sort modes of SortModeCatalog and numbers their file names.</summary>
    public static class FrameSorter
    {
        /// <summary>
        /// The first four modes read rows (frames that overlap vertically), the next four read
        /// columns (frames that overlap horizontally); Y grows upwards in a drawing. Other modes,
        /// the pick order among them, keep the order.
        /// </summary>
        public static void SortByMode(List<FrameItem> items, string mode)
        {
            int index = Array.IndexOf(SortModeCatalog.All, mode);
            if (items == null || index < 0 || index > 7)
                return;

            bool byColumns = index >= 4;
            bool rightToLeft = index == 1 || index == 3 || index == 5 || index == 7;
            bool bottomUp = index == 2 || index == 3 || index == 6 || index == 7;

            // A group is a row for row modes and a column for column modes; "low" and "high" are
            // the group band's edges, "lead" orders the groups and "along" orders a group's frames.
            Func<FrameItem, double> low = f => byColumns ? f.MinX : f.MinY;
            Func<FrameItem, double> high = f => byColumns ? f.MaxX : f.MaxY;
            Func<FrameItem, double> lead = byColumns
                ? (rightToLeft ? (Func<FrameItem, double>)(f => -f.MaxX) : f => f.MinX)
                : (bottomUp ? (Func<FrameItem, double>)(f => f.MinY) : f => -f.MaxY);
            Func<FrameItem, double> along = byColumns
                ? (bottomUp ? (Func<FrameItem, double>)(f => f.MinY + f.MaxY) : f => -(f.MinY + f.MaxY))
                : (rightToLeft ? (Func<FrameItem, double>)(f => -(f.MinX + f.MaxX)) : f => f.MinX + f.MaxX);

            var groups = new List<List<FrameItem>>();
            double bandLow = 0.0, bandHigh = 0.0;
            foreach (FrameItem item in items.OrderBy(lead).ToList())
            {
                if (groups.Count > 0 && low(item) < bandHigh && high(item) > bandLow)
                {
                    groups[groups.Count - 1].Add(item);
                    bandLow = Math.Min(bandLow, low(item));
                    bandHigh = Math.Max(bandHigh, high(item));
                    continue;
                }
                groups.Add(new List<FrameItem> { item });
                bandLow = low(item);
                bandHigh = high(item);
            }

            items.Clear();
            foreach (List<FrameItem> group in groups)
                items.AddRange(group.OrderBy(along));
        }

        /// <summary>BaseName = prefix + the number from 1 in list order, zero-padded + suffix.</summary>
        public static void ApplyNameRule(List<FrameItem> items, string prefix, int numberLength, string suffix)
        {
            if (items == null)
                return;
            for (int i = 0; i < items.Count; i++)
            {
                string number = (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, numberLength), '0');
                items[i].BaseName = (prefix ?? string.Empty) + number + (suffix ?? string.Empty);
                items[i].FileName = items[i].BaseName + ".pdf";
            }
        }
    }

    public static class NameHelper
    {
        // The characters Windows refuses in a file name; control characters are refused too.
        private const string InvalidChars = "\\/:*?\"<>|";

        public static string SanitizeFileName(string name, string fallback)
        {
            if (string.IsNullOrWhiteSpace(name))
                return fallback;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(c < ' ' || InvalidChars.IndexOf(c) >= 0 ? '_' : c);
            return sb.ToString();
        }
    }

    public static class UnitsHelper
    {
        /// <summary>Millimetres in one drawing unit, from INSUNITS; a unitless drawing counts as mm.</summary>
        public static double MillimetersPerUnit(Database db)
        {
            switch (db.Insunits)
            {
                case UnitsValue.Centimeters:
                    return 10.0;
                case UnitsValue.Meters:
                    return 1000.0;
                case UnitsValue.Inches:
                    return 25.4;
                case UnitsValue.Feet:
                    return 304.8;
                default:
                    return 1.0;
            }
        }
    }
}
