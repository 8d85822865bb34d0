using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

// AutoCAD stand-in (not AutoCAD): an in-memory drawing with only the members the plug-in calls.
// Objects live in their Database from the moment they are added; a transaction hands them back
// and takes new ones, and keeps no undo.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2
    }

    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6
    }

    public enum AttachmentPoint
    {
        MiddleCenter = 5
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = handle;
        }

        public static readonly ObjectId Null = new ObjectId();

        public Database Database { get; }
        internal long Handle { get; }
        public bool IsNull { get { return Handle == 0; } }

        public bool Equals(ObjectId other)
        {
            return Handle == other.Handle && ReferenceEquals(Database, other.Database);
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && Equals((ObjectId)obj);
        }

        public override int GetHashCode()
        {
            return Handle.GetHashCode();
        }

        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY)
        {
            MinPoint = new Point2d(minX, minY);
            MaxPoint = new Point2d(maxX, maxY);
        }

        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public bool IsErased { get; private set; }

        public void Erase()
        {
            IsErased = true;
        }

        public void UpgradeOpen()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public int ColorIndex { get; set; } = 256;
        public abstract Extents3d GeometricExtents { get; }
    }

    public class Polyline : Entity
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();

        public bool Closed { get; set; }
        public double ConstantWidth { get; set; }
        public int NumberOfVertices { get { return _vertices.Count; } }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            // The bulge and widths are dropped, unlike AutoCAD, which stores them per vertex.
            _vertices.Insert(index, pt);
        }

        public Point2d GetPoint2dAt(int index)
        {
            return _vertices[index];
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (_vertices.Count == 0) throw new InvalidOperationException("eNullExtents");
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (Point2d p in _vertices)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
                return new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0));
            }
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; }
        public double TextHeight { get; set; }
        public Point3d Location { get; set; }
        public AttachmentPoint Attachment { get; set; }
        public bool BackgroundFill { get; set; }
        public bool UseBackgroundColor { get; set; }
        public Color BackgroundFillColor { get; set; }
        public double BackgroundScaleFactor { get; set; }

        public override Extents3d GeometricExtents
        {
            // The extents are the insertion point alone, unlike AutoCAD, which gives the box the
            // text covers.
            get { return new Extents3d(Location, Location); }
        }
    }

    public class AttributeReference : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
        public Point3d Position { get; set; }

        public override Extents3d GeometricExtents
        {
            get { return new Extents3d(Position, Position); }
        }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner)
        {
            _owner = owner;
        }

        public int Count { get { return _ids.Count; } }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            ObjectId id = _owner.ObjectId.Database.Add(attribute);
            _ids.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            return _ids.GetEnumerator();
        }
    }

    /// <summary>A block insert at scale 1 and no rotation: its extents are its definition's, moved to Position.</summary>
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public AttributeCollection AttributeCollection { get; }

        public override Extents3d GeometricExtents
        {
            get
            {
                var definition = (BlockTableRecord)BlockTableRecord.Database.Get(BlockTableRecord);
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (ObjectId id in definition)
                {
                    Extents3d e = ((Entity)id.Database.Get(id)).GeometricExtents;
                    minX = Math.Min(minX, e.MinPoint.X); minY = Math.Min(minY, e.MinPoint.Y);
                    maxX = Math.Max(maxX, e.MaxPoint.X); maxY = Math.Max(maxY, e.MaxPoint.Y);
                }
                if (minX > maxX) throw new InvalidOperationException("eNullExtents");
                return new Extents3d(new Point3d(minX + Position.X, minY + Position.Y, 0),
                    new Point3d(maxX + Position.X, maxY + Position.Y, 0));
            }
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        /// <summary>
        /// This is the block record's own id, unlike AutoCAD, where LayoutId is the id of a
        /// separate Layout object.
        /// </summary>
        public ObjectId LayoutId { get { return ObjectId; } }

        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = ObjectId.Database.Add(entity);
            _entities.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            return _entities.FindAll(id => !id.Database.Get(id).IsErased).GetEnumerator();
        }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public abstract class SymbolTable : DBObject
    {
        private readonly Dictionary<string, ObjectId> _records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name)
        {
            return _records.ContainsKey(name);
        }

        public ObjectId this[string name]
        {
            get { return _records[name]; }
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            ObjectId id = ObjectId.Database.Add(record);
            _records.Add(record.Name, id);
            return id;
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;

        /// <summary>
        /// Both arguments are ignored and the default tables are always built, unlike AutoCAD,
        /// where false for buildDefaultDrawing gives an empty database.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            var blocks = new BlockTable();
            BlockTableId = Add(blocks);
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var layers = new LayerTable();
            LayerTableId = Add(layers);
            layers.Add(new LayerTableRecord { Name = "0" });
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public TransactionManager TransactionManager { get; }

        internal ObjectId Add(DBObject obj)
        {
            if (!obj.ObjectId.IsNull) throw new InvalidOperationException("eAlreadyInDb");
            obj.ObjectId = new ObjectId(this, _nextHandle++);
            _objects.Add(obj.ObjectId.Handle, obj);
            return obj.ObjectId;
        }

        internal DBObject Get(ObjectId id)
        {
            DBObject obj;
            if (id.Database != this || !_objects.TryGetValue(id.Handle, out obj))
                throw new InvalidOperationException("eInvalidObjectId");
            return obj;
        }
    }

    public sealed class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public sealed class Transaction : IDisposable
    {
        internal Transaction()
        {
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new InvalidOperationException("eNullObjectId");
            DBObject obj = id.Database.Get(id);
            if (obj.IsErased && !openErased) throw new InvalidOperationException("eWasErased");
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
        }

        public void Commit()
        {
        }

        /// <summary>
        /// Disposing without Commit keeps every change here, unlike AutoCAD, where a transaction
        /// disposed uncommitted is aborted and its changes undone.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
