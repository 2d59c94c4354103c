// Stand-in for the CAD host's API (Autodesk.AutoCAD.EditorInput): the members the plug-in
// calls, with plain state, so that the plug-in compiles and its code can run.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error, None }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;
        public SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => _ids;
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status { get; set; }
        public SelectionSet Value { get; set; }
    }

    public class PromptResult
    {
        public PromptStatus Status { get; set; }
        public string StringResult { get; set; }
    }

    public class Editor
    {
        /// <summary>What the user has selected in the drawing</summary>
        public List<ObjectId> Selection { get; } = new List<ObjectId>();

        /// <summary>What the user answers to the next prompt; null cancels it</summary>
        public string NextAnswer { get; set; }

        public PromptSelectionResult GetSelection() => Selection.Count == 0
            ? new PromptSelectionResult { Status = PromptStatus.Error }
            : new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(Selection.ToArray()) };

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            Selection.Clear();
            Selection.AddRange(selectedObjects);
        }

        public PromptResult GetString(string message) => NextAnswer == null
            ? new PromptResult { Status = PromptStatus.Cancel }
            : new PromptResult { Status = PromptStatus.OK, StringResult = NextAnswer };

        public void WriteMessage(string message) { }
    }
}
