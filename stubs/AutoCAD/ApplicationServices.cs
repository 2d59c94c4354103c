// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices): the members the
// plug-in calls, with plain state, so that the plug-in compiles and its code can run.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Window
    {
        public IntPtr Handle { get; set; }
    }

    public class Document
    {
        public Document(string name)
        {
            Name = name;
            Database = new Database { Filename = name };
            Editor = new Editor();
            Window = new Window();
        }

        public string Name { get; set; }
        public bool IsNamedDrawing { get; set; } = true;
        public bool IsActive { get; set; }
        public Database Database { get; }
        public Editor Editor { get; }
        public Window Window { get; }

        /// <summary>The image CapturePreviewImage hands back</summary>
        public System.Drawing.Bitmap Preview { get; set; }

        public event CommandEventHandler CommandWillStart;

        public DocumentLock LockDocument() => new DocumentLock();

        public System.Drawing.Bitmap CapturePreviewImage(uint width, uint height) => Preview;

        public void StartCommand(string globalCommandName) => CommandWillStart?.Invoke(this, new CommandEventArgs(globalCommandName));
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        private Document _current;

        public Document MdiActiveDocument => _current;

        public Document CurrentDocument
        {
            get { return _current; }
            set
            {
                if (_current != null) _current.IsActive = false;
                _current = value;
                if (value != null) value.IsActive = true;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentDestroyed;

        public Document Add(string name)
        {
            var doc = new Document(name);
            _documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            CurrentDocument = doc;
            return doc;
        }

        public void Close(Document doc)
        {
            _documents.Remove(doc);
            if (_current == doc) _current = null;
            DocumentDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
        }

        public IEnumerator GetEnumerator() => _documents.GetEnumerator();
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static Window MainWindow { get; } = new Window();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
