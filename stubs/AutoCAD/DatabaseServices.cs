// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices): the members the
// plug-in calls, with plain state, so that the plug-in compiles and its code can run.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        public ObjectId(Handle handle) { Handle = handle; IsNull = false; }
        public static readonly ObjectId Null = new ObjectId { IsNull = true };
        public Handle Handle { get; private set; }
        public bool IsNull { get; private set; }
    }

    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public class DBObject
    {
    }

    public class DBDictionary : DBObject
    {
        public Dictionary<string, ObjectId> Entries { get; } = new Dictionary<string, ObjectId>();
        public bool Contains(string name) => Entries.ContainsKey(name);
        public ObjectId GetAt(string name) => Entries[name];
    }

    public class Database
    {
        public string Filename { get; set; }

        /// <summary>The objects of the drawing by handle value</summary>
        public Dictionary<long, DBObject> Objects { get; } = new Dictionary<long, DBObject>();

        public ObjectId LayoutDictionaryId { get; set; }

        public TransactionManager TransactionManager => new TransactionManager(this);

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            Objects.ContainsKey(objHandle.Value) ? new ObjectId(objHandle) : ObjectId.Null;
    }

    public class TransactionManager
    {
        private readonly Database _database;
        public TransactionManager(Database database) { _database = database; }
        public Transaction StartTransaction() => new Transaction(_database);
    }

    public class Transaction : IDisposable
    {
        private readonly Database _database;
        public Transaction(Database database) { _database = database; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => _database.Objects[id.Handle.Value];
        public void Dispose() { }
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        /// <summary>Layout ids by name</summary>
        public Dictionary<string, ObjectId> Layouts { get; } = new Dictionary<string, ObjectId>();

        public string CurrentLayout { get; set; } = "Model";

        public ObjectId GetLayoutId(string name) => Layouts.TryGetValue(name, out var id) ? id : ObjectId.Null;

        public void SetCurrentLayoutId(ObjectId layoutId)
        {
            foreach (var layout in Layouts)
                if (layout.Value.Handle.Value == layoutId.Handle.Value)
                {
                    CurrentLayout = layout.Key;
                    return;
                }
            throw new ArgumentException("No such layout");
        }
    }
}
