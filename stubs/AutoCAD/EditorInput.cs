using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

// AutoCAD stand-in (not AutoCAD): the command line. Prompts and messages go to standard output and
// each answer is a line of standard input: a point as x,y; a selection as two corner points (a
// window: what lies wholly inside it) or ALL; an empty line is Enter.
namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Error = -5001,
        Cancel = -5002
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptEntityOptions
    {
        public PromptEntityOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public bool AllowNone { get; set; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public ObjectId[] GetObjectIds()
        {
            return (ObjectId[])_ids.Clone();
        }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public sealed class PromptEntityResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId, Point3d pickedPoint)
        {
            Status = status;
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public PromptStatus Status { get; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class Editor
    {
        private readonly Document _document;

        internal Editor(Document document)
        {
            _document = document;
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        }

        public void UpdateScreen()
        {
        }

        public PromptSelectionResult SelectAll()
        {
            return Selection(ModelSpace());
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            WriteMessage(options.MessageForAdding ?? "\n选择对象：");
            string first = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(first))
                return new PromptSelectionResult(first == null ? PromptStatus.Cancel : PromptStatus.Error, null);
            if (string.Equals(first.Trim(), "ALL", StringComparison.OrdinalIgnoreCase))
                return SelectAll();
            WriteMessage("\n指定对角点：");
            string second = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(second))
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            Point2d a = DocumentCollection.ParsePoint(first.Trim()), b = DocumentCollection.ParsePoint(second.Trim());
            var inside = new List<Entity>();
            foreach (Entity entity in ModelSpace())
            {
                Extents3d e = entity.GeometricExtents;
                if (e.MinPoint.X >= Math.Min(a.X, b.X) && e.MaxPoint.X <= Math.Max(a.X, b.X) &&
                    e.MinPoint.Y >= Math.Min(a.Y, b.Y) && e.MaxPoint.Y <= Math.Max(a.Y, b.Y))
                    inside.Add(entity);
            }
            return Selection(inside);
        }

        /// <summary>Picks the smallest entity whose extents hold the point; asks again when none does.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                WriteMessage(options.Message);
                string line = Console.ReadLine();
                if (line == null)
                    return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, new Point3d());
                if (line.Trim().Length == 0 && options.AllowNone)
                    return new PromptEntityResult(PromptStatus.None, ObjectId.Null, new Point3d());
                Point2d p = DocumentCollection.ParsePoint(line.Trim());
                Entity best = null;
                double bestArea = double.MaxValue;
                foreach (Entity entity in ModelSpace())
                {
                    Extents3d e = entity.GeometricExtents;
                    double area = (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y);
                    // Any point inside an entity's extents box counts as a hit here, unlike
                    // AutoCAD, which picks by the geometry under the pick box.
                    if (p.X >= e.MinPoint.X && p.X <= e.MaxPoint.X && p.Y >= e.MinPoint.Y && p.Y <= e.MaxPoint.Y && area < bestArea)
                    {
                        best = entity;
                        bestArea = area;
                    }
                }
                if (best != null)
                    return new PromptEntityResult(PromptStatus.OK, best.ObjectId, new Point3d(p.X, p.Y, 0));
                WriteMessage("\n未选择对象。");
            }
        }

        private List<Entity> ModelSpace()
        {
            Database db = _document.Database;
            var entities = new List<Entity>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    entities.Add((Entity)tr.GetObject(id, OpenMode.ForRead));
            }
            return entities;
        }

        private static PromptSelectionResult Selection(List<Entity> entities)
        {
            if (entities.Count == 0)
                return new PromptSelectionResult(PromptStatus.Error, null);
            return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(entities.ConvertAll(e => e.ObjectId).ToArray()));
        }
    }
}
