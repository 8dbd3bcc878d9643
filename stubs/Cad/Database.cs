// Stand-in for the CAD host API (nanoCAD Teigha.DatabaseServices / AutoCAD Autodesk.AutoCAD.DatabaseServices), not the real host:
// an in-memory drawing database with ids, transactions, symbol tables and dictionaries.
using System.Collections;
#if NANOCAD
namespace Teigha.DatabaseServices
#else
namespace Autodesk.AutoCAD.DatabaseServices
#endif
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject obj) { Obj = obj; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsValid => Obj != null && Obj.Db != null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Database Database => Obj?.Db;
        public bool Equals(ObjectId other) => ReferenceEquals(Obj, other.Obj);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Obj == null ? 0 : Obj.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (Obj?.Handle ?? 0) + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        readonly List<ObjectId> items = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { items.AddRange(ids); }
        public int Count => items.Count;
        public ObjectId this[int index] => items[index];
        public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
        public bool Contains(ObjectId id) => items.Contains(id);
        public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public abstract class DBObject : Drawable
    {
        internal Database Db;
        internal DBObject Owner;
        internal long Handle;
        internal bool Write = true;
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public Database Database => Db;
        public bool IsErased { get; internal set; }
        public bool IsWriteEnabled => Write;
        public void Erase() { CheckWrite(); IsErased = true; }
        public void UpgradeOpen() { if (Write) throw new RX.Exception(RX.ErrorStatus.WasOpenedForWrite); Write = true; }
        public void DowngradeOpen() { if (Db != null) Write = false; }
        internal void CheckWrite() { if (!Write) throw new RX.Exception(RX.ErrorStatus.NotOpenForWrite); }
        internal virtual void RemoveChild(DBObject child) { }
    }

    public sealed class Database
    {
        long nextHandle = 1;
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            var bt = new BlockTable(); Add(bt, null); BlockTableId = bt.ObjectId;
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var lt = new LayerTable(); Add(lt, null); LayerTableId = lt.ObjectId;
            lt.Add(new LayerTableRecord { Name = "0" });
            var nod = new DBDictionary(); Add(nod, null); NamedObjectsDictionaryId = nod.ObjectId;
            GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
            foreach (var o in new DBObject[] { bt, lt, nod, nod.Get("ACAD_GROUP"), bt.Get(BlockTableRecord.ModelSpace), bt.Get(BlockTableRecord.PaperSpace), lt.Get("0") }) o.Write = false;
        }
        public string Filename { get; set; } = "";
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        internal BlockTableRecord ModelSpace => (BlockTableRecord)((BlockTable)BlockTableId.Obj).Get(BlockTableRecord.ModelSpace);

        internal ObjectId Add(DBObject obj, DBObject owner)
        {
            if (obj.Db == null) { obj.Db = this; obj.Handle = nextHandle++; TransactionManager.TopTransaction?.Added.Add(obj); }
            obj.Owner = owner;
            return obj.ObjectId;
        }
    }

    public sealed class TransactionManager
    {
        internal readonly List<Transaction> Stack = new List<Transaction>();
        internal TransactionManager() { }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[Stack.Count - 1];
        public Transaction StartTransaction() { var t = new Transaction(this); Stack.Add(t); return t; }
        internal void End(Transaction t)
        {
            Stack.Remove(t);
            foreach (var o in t.Opened)
                if (!Stack.Any(s => s.Opened.Contains(o))) o.Write = false;
        }
    }

    public class Transaction : RX.DisposableWrapper
    {
        readonly TransactionManager manager;
        bool ended;
        internal readonly HashSet<DBObject> Opened = new HashSet<DBObject>();
        internal readonly List<DBObject> Added = new List<DBObject>();
        internal Transaction(TransactionManager manager) { this.manager = manager; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new RX.Exception(RX.ErrorStatus.NullObjectId);
            var o = id.Obj;
            if (o.IsErased && !openErased) throw new RX.Exception(RX.ErrorStatus.WasErased);
            if (Opened.Add(o) && !manager.Stack.Any(s => s != this && s.Opened.Contains(o))) o.Write = false;
            if (mode == OpenMode.ForWrite) o.Write = true;
            return o;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            Opened.Add(obj);
            if (!add) Drop(obj);
        }
        public void Commit() { if (ended) return; ended = true; manager.End(this); }
        public void Abort()
        {
            if (ended) return;
            ended = true;
            foreach (var o in Added) Drop(o);
            manager.End(this);
        }
        static void Drop(DBObject o) { o.Owner?.RemoveChild(o); o.Owner = null; o.Db = null; o.IsErased = true; }
        public override void Dispose() { Abort(); base.Dispose(); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();
        internal SymbolTableRecord Get(string name) => records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Get(name) != null;
        public ObjectId this[string name] => Get(name)?.ObjectId ?? throw new RX.Exception(RX.ErrorStatus.KeyNotFound);
        public ObjectId Add(SymbolTableRecord record)
        {
            CheckWrite();
            if (Has(record.Name)) throw new RX.Exception(RX.ErrorStatus.DuplicateKey);
            records.Add(record);
            return Db.Add(record, this);
        }
        internal override void RemoveChild(DBObject child) => records.Remove((SymbolTableRecord)child);
        public IEnumerator<ObjectId> GetEnumerator() => records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<Entity> Entities = new List<Entity>();
        DrawOrderTable drawOrder;
        public ObjectId AppendEntity(Entity entity)
        {
            CheckWrite();
            Entities.Add(entity);
            return Db.Add(entity, this);
        }
        public ObjectId DrawOrderTableId { get { if (drawOrder?.Db == null) Db.Add(drawOrder = new DrawOrderTable(this) { Write = false }, this); return drawOrder.ObjectId; } }
        internal override void RemoveChild(DBObject child) => Entities.Remove(child as Entity);
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The order of the owning block's entity list is the draw order: last drawn is on top.</summary>
    public sealed class DrawOrderTable : DBObject
    {
        readonly BlockTableRecord block;
        internal DrawOrderTable(BlockTableRecord block) { this.block = block; }
        public void MoveToTop(ObjectIdCollection ids)
        {
            CheckWrite();
            var moved = block.Entities.Where(e => ids.Contains(e.ObjectId)).ToList();
            block.Entities.RemoveAll(moved.Contains);
            block.Entities.AddRange(moved);
        }
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly List<KeyValuePair<string, DBObject>> entries = new List<KeyValuePair<string, DBObject>>();
        int Find(string key) => entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased);
        internal DBObject Get(string key) { int i = Find(key); return i < 0 ? null : entries[i].Value; }
        public int Count => entries.Count(e => !e.Value.IsErased);
        public bool Contains(string key) => Find(key) >= 0;
        public ObjectId GetAt(string key) => Get(key)?.ObjectId ?? throw new RX.Exception(RX.ErrorStatus.KeyNotFound);
        public ObjectId SetAt(string key, DBObject value)
        {
            CheckWrite();
            int i = Find(key);
            if (i >= 0) { entries[i].Value.Owner = null; entries[i].Value.IsErased = true; entries.RemoveAt(i); }
            entries.Add(new KeyValuePair<string, DBObject>(key, value));
            return Db.Add(value, this);
        }
        internal override void RemoveChild(DBObject child) => entries.RemoveAll(e => e.Value == child);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Group : DBObject
    {
        readonly List<ObjectId> ids = new List<ObjectId>();
        public Group(string description, bool selectable) { }
        public int NumEntities => ids.Count(i => !i.IsErased);
        public ObjectId[] GetAllEntityIds() => ids.Where(i => !i.IsErased).ToArray();
        public void Append(ObjectId id) { CheckWrite(); if (!ids.Contains(id)) ids.Add(id); }
    }

    public enum DxfCode { Text = 1, XTextString = 3, Real = 40, Int16 = 70, Int32 = 90, SoftPointerId = 330, HardPointerId = 340 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBufferEnumerator : IEnumerator
    {
        readonly TypedValue[] values;
        int index = -1;
        internal ResultBufferEnumerator(TypedValue[] values) { this.values = values; }
        public TypedValue Current => values[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < values.Length;
        public void Reset() => index = -1;
    }

    public sealed class ResultBuffer : RX.DisposableWrapper, IEnumerable
    {
        readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public TypedValue[] AsArray() => values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(values.ToArray());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        TypedValue[] data;
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data);
            set { CheckWrite(); data = value?.AsArray(); }
        }
    }
}
