/*
 * Turns a set of selected object ids into candidate frames. Inside one read-only transaction, each
 * closed four-sided axis-parallel polyline and each block reference with attributes becomes a
 * FrameItem built from its geometric extents. For blocks, attribute tags supply paper and scale
 * hints. Rectangles that lie inside a larger found frame are then dropped. The survivors come back
 * in the order the ids were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FramePlot
{
    /// <summary>
    /// Finds frames among selected entities: closed axis-parallel rectangles, and block references
    /// that carry attributes (a title block), whose attributes may name the sheet size and scale.
    /// </summary>
    public static class FrameFinder
    {
        /// <summary>
        /// These two strings are stored in FrameItem.SourceKind, and the nesting filter compares
        /// against RectangleKind.
        /// </summary>
        public const string RectangleKind = "矩形多段线";
        public const string BlockKind = "图框块";

        public static List<FrameItem> Find(Database db, IEnumerable<ObjectId> ids)
        {
            var found = new List<FrameItem>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    // An id that is not an entity gives null, so both casts below are null and the
                    // id is skipped.
                    Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    Polyline polyline = entity as Polyline;
                    BlockReference block = entity as BlockReference;
                    if (polyline != null && IsRectangle(polyline))
                    {
                        found.Add(FromExtents(id, polyline.GeometricExtents, RectangleKind));
                    }
                    else if (block != null && block.AttributeCollection.Count > 0)
                    {
                        FrameItem item = FromExtents(id, block.GeometricExtents, BlockKind);
                        foreach (ObjectId attributeId in block.AttributeCollection)
                        {
                            AttributeReference attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                            if (attribute == null || string.IsNullOrWhiteSpace(attribute.TextString))
                                continue;
                            // Upper-casing lets tags such as "size" or "Scale" match; the Chinese
                            // markers are unaffected.
                            string tag = (attribute.Tag ?? string.Empty).ToUpperInvariant();
                            // The size test comes first, so a tag holding both markers sets only
                            // PaperHint; a later matching attribute overwrites an earlier one.
                            if (tag.Contains("图幅") || tag.Contains("SIZE"))
                                item.PaperHint = attribute.TextString.Trim();
                            else if (tag.Contains("比例") || tag.Contains("SCALE"))
                                item.ScaleHint = attribute.TextString.Trim();
                        }
                        found.Add(item);
                    }
                }
                tr.Commit();
            }

            // A rectangle inside another frame (an inner border, a title-block cell) is part of
            // that frame; the larger frames are kept first, so of two equal rectangles one stays.
            var kept = new List<FrameItem>();
            // Largest area first: a rectangle is dropped when it lies inside any frame already
            // kept, block or rectangle, while block frames are always kept. For example, an
            // 841×594 border kept first removes an 821×574 inner border drawn within it.
            foreach (FrameItem frame in found.OrderByDescending(f => f.Width * f.Height))
            {
                if (frame.SourceKind != RectangleKind || !kept.Any(k => Inside(frame, k)))
                    kept.Add(frame);
            }
            // Filtering the original list restores selection order instead of the area order used
            // above.
            return found.Where(kept.Contains).ToList();
        }

        private static FrameItem FromExtents(ObjectId id, Extents3d extents, string kind)
        {
            return new FrameItem
            {
                EntityId = id,
                MinX = extents.MinPoint.X,
                MinY = extents.MinPoint.Y,
                MaxX = extents.MaxPoint.X,
                MaxY = extents.MaxPoint.Y,
                SourceKind = kind,
            };
        }

        private static bool IsRectangle(Polyline polyline)
        {
            // Only closed polylines with exactly four vertices can qualify.
            if (!polyline.Closed || polyline.NumberOfVertices != 4)
                return false;
            const double eps = 1e-6;
            bool? previousHorizontal = null;
            for (int i = 0; i < 4; i++)
            {
                Point2d a = polyline.GetPoint2dAt(i);
                Point2d b = polyline.GetPoint2dAt((i + 1) % 4);
                // A side counts as horizontal or vertical only if it has length beyond eps, so a
                // repeated vertex fails the test.
                bool horizontal = Math.Abs(a.Y - b.Y) < eps && Math.Abs(a.X - b.X) > eps;
                bool vertical = Math.Abs(a.X - b.X) < eps && Math.Abs(a.Y - b.Y) > eps;
                // Every side is axis-parallel and turns by a right angle at each corner.
                if (!(horizontal || vertical) || previousHorizontal == horizontal)
                    return false;
                // previousHorizontal starts null, so the first side passes the alternation test;
                // with four sides, alternating h,v,h,v also makes the last side meet the first at
                // a right angle.
                previousHorizontal = horizontal;
            }
            return true;
        }

        private static bool Inside(FrameItem inner, FrameItem outer)
        {
            const double eps = 1e-6;
            // The eps slack makes two equal rectangles count as inside each other, so whichever is
            // kept first removes the other.
            return inner.MinX >= outer.MinX - eps && inner.MinY >= outer.MinY - eps &&
                inner.MaxX <= outer.MaxX + eps && inner.MaxY <= outer.MaxY + eps;
        }
    }
}
