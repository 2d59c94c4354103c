/*
 * Stores and reads issue indicators, strings of the form Type?key=value&key=value, in an issue's
 * property bag, builds one from the current drawing selection, and later uses one to find the open
 * drawing, switch to its layout and zoom to its entities. GetIndicator picks the
 * ACADIssueIndicator or ModelIssueIndicator subclass by prefix. Both Zoom methods locate and
 * activate the drawing, then hand over to ZoomToEntities, which reads the indicator again and
 * turns its hex handle strings into object ids. IssueIndicatorBase owns the parsing and
 * HTML-encoded serialization, and the subclasses only add typed accessors over its Params
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IssuesProvider.IrsModel;
using LocalizedStrings = IssuesPresentation.LocalizedStrings;
using ODMAManagedArx;
using System.Windows;
using System.IO;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using System.Web;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IssuesResolution
{
    internal static class IssueExtensions
    {
        /// <summary>
        /// Serializes through IssueIndicatorBase.ToString and stores the text under _ItemId, the
        /// key GetIndicator checks first; any earlier value under that key is replaced.
        /// </summary>
        public static void SetIndicator(this Issue issue, IssueIndicatorBase indicator)
        {
            issue.Instance.properties["_ItemId"] = indicator.ToString();
        }

        public static IssueIndicatorBase GetIndicator(this Issue issue)
        {
            object identifier = null;
            // The _ItemId value counts as an ACAD indicator only if it is a non-empty string
            // starting with /ACAD?. Otherwise _ElementId is tried for a /iModel? string. Null is
            // returned when neither matches, including when a key is absent or holds a non-string.
            issue.Instance.properties.TryGetValue("_ItemId", out identifier);
            string strIdentifier = identifier as string;
            if (!string.IsNullOrEmpty(strIdentifier) &&ACADIssueIndicator.Is(strIdentifier))
            {
                return new ACADIssueIndicator(strIdentifier);
            }
            issue.Instance.properties.TryGetValue("_ElementId", out identifier);
            strIdentifier = identifier as string;
            if (!string.IsNullOrEmpty(strIdentifier) && ModelIssueIndicator.Is(strIdentifier))
            {
                return new ModelIssueIndicator(strIdentifier);
            }
            return null;
        }

        /// <summary>
        /// Returns the current layout's handle as text, which ZoomEntitiesByACADIndicator later
        /// parses as hexadecimal. When the layout manager gives a null id for the layout name, the
        /// drawing's layout dictionary is searched by that name inside a transaction; if that also
        /// fails, the null id's handle text is returned.
        /// </summary>
        private static string GetCurrentLayoutID()
        {
            string currLayout = LayoutManager.Current.CurrentLayout;
            ObjectId objId = LayoutManager.Current.GetLayoutId(currLayout);
            if (objId.IsNull)
            {
                using (Transaction trans = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Database.TransactionManager.StartTransaction())
                {
                    DBDictionary layoutDict = trans.GetObject(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Database.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (null != layoutDict && layoutDict.Contains((currLayout)))
                    {
                        objId = layoutDict.GetAt(currLayout);
                    }
                }
            }
            return objId.Handle.ToString();
        }

        /// <summary>
        /// Starts the indicator with the document's name and, when the ODMA lookup for that local
        /// path succeeds, sets its ODMA id as Location. Layout and element ids are filled only when
        /// the user completes the selection prompt; on cancel or error the indicator keeps just
        /// these file fields.
        /// </summary>
        public static ACADIssueIndicator GetSelectionAsIndicator(this Document doc, ref Cube cube)
        {
            ACADIssueIndicator indicator = new ACADIssueIndicator();
            indicator.FileName = doc.Name;
            StringBuilder odmaId = new StringBuilder(255);
            if (odmaClient.GetOdmaIdByLocalPath(doc.Name, odmaId))
            {
                indicator.Location = odmaId.ToString();
            }
            PromptSelectionResult selectedEntity = doc.Editor.GetSelection();

            if (PromptStatus.OK == selectedEntity.Status)
            {
                indicator.LayoutId = GetCurrentLayoutID();
                // Each selected object is recorded by its handle text, and the ElementId setter
                // joins them with ';', so handles 1A and 2F are stored as 1A;2F.
                indicator.ElementId = selectedEntity.Value.GetObjectIds().Select(objId => objId.Handle.ToString()).ToList();
            }
            return indicator;
        }

        public static void ZoomEntitiesByModelIndicator(this Issue issue)
        {
            ModelIssueIndicator indicator = issue.GetIndicator() as ModelIssueIndicator;
            if (indicator == null)
            {
                return;
            }
            Document docContainingEntity = null;
            string filename = indicator.FileName;
            // Going through Uri.LocalPath decodes escapes such as %20 before the name is taken.
            if (filename.StartsWith("file://"))
            {
                filename = new Uri(filename).LocalPath;
            }
            filename = System.IO.Path.GetFileName(filename);
            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (IntPtr.Zero != doc.Window.Handle &&
                    string.Equals(filename,
                                  System.IO.Path.GetFileName(doc.Name),
                                  StringComparison.OrdinalIgnoreCase))
                {
                    docContainingEntity = doc;
                    break;
                }
            }
            //DMS is not allowed to open the drawing. If drawing is not open, we show a message 
            if (null == docContainingEntity)
            {
                MessageBox.Show(
                    string.Format(LocalizedStrings.DocumentNotOpenError, filename),
                    LocalizedStrings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            if (!docContainingEntity.IsActive)
            {
                // Activate the document and wait for it to become active
                Autodesk.AutoCAD.Internal.Utils.ActivateDocument(docContainingEntity.Window.Handle);
                // DoEvents pumps the message queue so the pending activation can be processed; the
                // loop does not end until IsActive becomes true.
                while (!docContainingEntity.IsActive)
                {
                    System.Windows.Forms.Application.DoEvents();
                }

                // Set the current document 
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument = docContainingEntity;
            }

            ZoomToEntities(issue, docContainingEntity);
        }

        /// <summary>
        /// Unlike the model path, the drawing is identified by its full path: Location, an ODMA id,
        /// is resolved to a local path and compared against open document names. An indicator with
        /// no element ids returns silently; every later failure shows a message box and returns
        /// before anything is zoomed.
        /// </summary>
        public static void ZoomEntitiesByACADIndicator(this Issue issue)
        {
            ACADIssueIndicator indicator = issue.GetIndicator() as ACADIssueIndicator;
            if (indicator == null)
            {
                return;
            }
            if (indicator.ElementId.Count == 0)
            {
                return;
            }
            if (string.IsNullOrEmpty(indicator.Location))
            {
                MessageBox.Show(
                    string.Format(LocalizedStrings.DocumentLocationNotDefinedError, Path.GetFileName(indicator.FileName)),
                    LocalizedStrings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            StringBuilder documentPath = new StringBuilder(255);

            // The ODMA call signals success with 0; any other result is reported as the document
            // not being found.
            if (0 != odmaClient.getDocumentPathByOdmaId(indicator.Location, documentPath, 255))
            {
                MessageBox.Show(
                    string.Format(LocalizedStrings.DocumentNotFoundError, Path.GetFileName(indicator.FileName)),
                    LocalizedStrings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            // Both sides are lower-cased before the comparison, so C:\Plans\A.dwg and
            // c:\plans\a.dwg match.
            string filePath = documentPath.ToString().ToLower();
            Autodesk.AutoCAD.ApplicationServices.Document docContainingEntity = null;
            foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (IntPtr.Zero != doc.Window.Handle &&
                    string.Equals(doc.Name.ToLower(), filePath))
                {
                    docContainingEntity = doc;
                    break;
                }
            }

            if (null == docContainingEntity)
            {
                MessageBox.Show(
                    string.Format(LocalizedStrings.DocumentNotOpenError, Path.GetFileName(filePath)),
                    LocalizedStrings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            if (!docContainingEntity.IsActive)
            {
                // Activate the document and wait for it to become active
                Autodesk.AutoCAD.Internal.Utils.ActivateDocument(docContainingEntity.Window.Handle);
                while (!docContainingEntity.IsActive)
                {
                    System.Windows.Forms.Application.DoEvents();
                }

                // Set the current document 
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument = docContainingEntity;
            }

            // LayoutId is hex handle text as written by GetCurrentLayoutID, so 1F parses to 31.
            // Any exception from parsing or lookup, including a missing LayoutId, leaves layoutId
            // null, which the check below reports.
            ObjectId layoutId = ObjectId.Null;
            try
            {
                System.Int64 layoutHandle = long.Parse(indicator.LayoutId, System.Globalization.NumberStyles.HexNumber);
                Handle hLayout = new Handle(layoutHandle);
                layoutId = docContainingEntity.Database.GetObjectId(false, hLayout, 0);
            }
            catch (System.Exception)
            {//the Layout Handle from the indicator is invalid; layoutId stays null
            }
            if (layoutId.IsNull)
            {
                MessageBox.Show(
                    LocalizedStrings.MissingLayoutError,
                    LocalizedStrings.Error,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            // The layout switch changes the document, so it is done under a document lock, and
            // that lock is disposed before ZoomToEntities runs.
            using (DocumentLock docLock = docContainingEntity.LockDocument())
            {
                try
                {
                    //make the indicator's layout current before obtaining indicator elements      
                    LayoutManager.Current.SetCurrentLayoutId(layoutId);
                }
                catch (System.Exception)
                {
                    MessageBox.Show(
                        LocalizedStrings.CannotSwitchLayoutError,
                       LocalizedStrings.Error,
                       MessageBoxButton.OK,
                       MessageBoxImage.Hand);
                    return;
                }
            }
            ZoomToEntities(issue, docContainingEntity);
        }

        /// <summary>
        /// Shared final step of both Zoom methods. It reads the indicator again from the issue, so
        /// the element id list follows the subclass's own format: ';' for ACAD, ' ' for model. Each
        /// id is parsed as a hex handle, 2F giving 47, and looked up without creating a new id. Ids
        /// that throw while parsing or resolving are logged and skipped, and a null result is
        /// dropped silently. Nothing is selected or zoomed when no id resolves.
        /// </summary>
        static void ZoomToEntities(this Issue issue, Document foundDoc)
        {
            IssueIndicatorBase indicator = issue.GetIndicator();
            if (indicator == null)
            {
                return;
            }
            if (indicator.ElementId.Count == 0)
            {
                return;
            }
            List<ObjectId> objlist = new List<ObjectId>();
            foreach (string strElementId in indicator.ElementId)
            {
                try
                {
                    Handle h = new Handle(Convert.ToInt64(strElementId, 16));
                    ObjectId objid = foundDoc.Database.GetObjectId(false, h, 0);
                    if (!objid.IsNull)
                    {
                        objlist.Add(objid);
                    }
                }
                catch (System.Exception)
                {
                    odmaClient.writeLogMessage(odmaClient.LOGGER_SEVERITY.LOG_ERROR, "Entity with ID " + strElementId + " not found");
                }
            }
            if (objlist.Count != 0)
            {
                foundDoc.Editor.SetImpliedSelection(objlist.ToArray());
                Autodesk.AutoCAD.Internal.Utils.ZoomObjects(false);
            }
        }
    }

    /// <summary>
    /// Holds an indicator as a Type plus a string dictionary. ToString writes
    /// Type?key=value&amp;... and the string constructor reverses it, so an indicator round-trips
    /// through the issue property.
    /// </summary>
    class IssueIndicatorBase
    {
        protected IssueIndicatorBase()
        {
            Params = new Dictionary<string, string>();
        }

        public IssueIndicatorBase(string indicator)
        {
            // Only the text before the first '?' (the type) and the text after it up to any second
            // '?' (the pairs) are used. A string with no '?' throws when elements[1] is read.
            string[] elements = indicator.Split('?');
            Type = elements[0];
            Params = new Dictionary<string, string>();
            // '&' separates the pairs; the '&' that starts an encoded character belongs to its value
            string[] pairs = Regex.Split(elements[1], @"&(?!#?\w+;)");
            // For /ACAD?FileName=R&amp;D.dwg&ElementId=1A;2F the split yields FileName=R&amp;D.dwg
            // and ElementId=1A;2F, because the '&' in &amp; is followed by amp; and is not treated
            // as a separator.
            foreach (string p in pairs)
            {
                // Splitting on the first '=' only keeps any '=' inside a value. A pair with no '='
                // makes param[1] throw, and a repeated key makes Add throw. HtmlDecode undoes
                // ToString's encoding, turning R&amp;D into R&D.
                string[] param = p.Split(new[] { '=' }, 2);
                Params.Add(param[0], HttpUtility.HtmlDecode(param[1]));
            }
        }

        public string Type { get; set; }

        public Dictionary<string, string> Params { get; set; }

        /// <summary>
        /// Pairs are written in dictionary enumeration order with keys as they are and each value
        /// HTML-encoded, so an '&amp;' in a value becomes &amp;amp; and cannot be read back as a
        /// separator.
        /// </summary>
        override public string ToString()
        {
            return Type
                + "?"
                + string.Join("&", Params.Select(p => p.Key + "=" + HttpUtility.HtmlEncode(p.Value)));
        }

        /// <summary>
        /// The getter returns null when the key is absent; the setter adds or replaces the entry.
        /// </summary>
        public string FileName
        {
            get
            {
                string value;
                Params.TryGetValue("FileName", out value);
                return value;
            }
            set
            {
                Params["FileName"] = value;
            }
        }

        /// <summary>
        /// Stored as one ';'-joined string. An absent key gives a new empty list, while an empty
        /// stored string gives a list holding one empty string. The list is built anew on every
        /// read, so changing it does not change Params; assign the property to store.
        /// </summary>
        public virtual List<string> ElementId
        {
            get
            {
                if (Params.ContainsKey("ElementId"))
                {
                    return Params["ElementId"].Split(';').ToList<string>();
                }
                return new List<string>();
            }
            set
            {
                Params["ElementId"] = string.Join(";", value);
            }
        }
    }

    /// <summary>
    /// Indicator for a drawing selection. The parameterless constructor sets only Type, and
    /// GetSelectionAsIndicator fills in the rest.
    /// </summary>
    class ACADIssueIndicator : IssueIndicatorBase
    {
        public ACADIssueIndicator()
        {
            Type = "/ACAD";
        }

        public ACADIssueIndicator(string indicator) : base(indicator)
        {}

        /// <summary>
        /// Matches the serialized prefix including '?', so a bare /ACAD without parameters does not
        /// match.
        /// </summary>
        public static bool Is(string str)
        {
            return str.StartsWith("/ACAD?");
        }

        /// <summary>
        /// Layout handle as text, parsed as hexadecimal by ZoomEntitiesByACADIndicator.
        /// </summary>
        public string LayoutId
        {
            get
            {
                string value;
                Params.TryGetValue("LayoutId", out value);
                return value;
            }
            set
            {
                Params["LayoutId"] = value;
            }
        }

        /// <summary>
        /// ODMA id of the drawing, resolved to a local path before zooming; when it is null or
        /// empty, the zoom stops with a message.
        /// </summary>
        public string Location
        {
            get
            {
                string value;
                Params.TryGetValue("Location", out value);
                return value;
            }
            set
            {
                Params["Location"] = value;
            }
        }
    }

    /// <summary>
    /// Indicator read from _ElementId, built only from a /iModel? string and used by
    /// ZoomEntitiesByModelIndicator.
    /// </summary>
    class ModelIssueIndicator : IssueIndicatorBase
    {
        public ModelIssueIndicator(string indicator) : base(indicator)
        { }

        public static bool Is(string str)
        {
            return str.StartsWith("/iModel?");
        }

        /// <summary>
        /// Overrides the base with the key ElementIds and space-separated ids, so ZoomToEntities
        /// reads model ids stored as 1A 2F rather than 1A;2F.
        /// </summary>
        public override List<string> ElementId
        {
            get
            {
                if (Params.ContainsKey("ElementIds"))
                {
                    return Params["ElementIds"].Split(' ').ToList<string>();
                }
                return new List<string>();
            }
            set
            {
                Params["ElementIds"] = string.Join(" ", value);
            }
        }

        public string BridgeType
        {
            get
            {
                string value;
                Params.TryGetValue("BridgeType", out value);
                return value;
            }
            set
            {
                Params["BridgeType"] = value;
            }
        }

        /// <summary>
        /// The keys modelId and modelName are lower camel case, and dictionary lookups are
        /// case-sensitive, so the same key with other casing is not found.
        /// </summary>
        public string ModelId
        {
            get
            {
                string value;
                Params.TryGetValue("modelId", out value);
                return value;
            }
            set
            {
                Params["modelId"] = value;
            }
        }

        public string ModelName
        {
            get
            {
                string value;
                Params.TryGetValue("modelName", out value);
                return value;
            }
            set
            {
                Params["modelName"] = value;
            }
        }
    }
}
