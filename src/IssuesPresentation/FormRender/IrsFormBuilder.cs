/*
 * Renders an issue form as a local HTML page in a shared "irsrender" temp folder, alongside its
 * scripts, styles, icons and images. The constructor starts two background tasks: one fetches the
 * project's users, the other rebuilds the folder from embedded resources and a downloaded renderer
 * archive. BuildFormPage and GetImagePath wait for that rebuild before writing, because the
 * rebuild deletes the folder's files. BuildFormPage fills placeholders in an embedded HTML
 * template with JSON for the workflow, form definition, issue, users and list groups, while image
 * downloads run in parallel, and returns the written page's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using IssuesProvider;
using IssuesProvider.IrsModel;
using static IssuesProvider.IrsClient;

namespace IssuesPresentation.FormRender
{
    public class IrsFormBuilder
    {
        /// <summary>
        /// JavaScript object literal for the current user, rebuilt by UpdateUsers on each
        /// BuildFormPage call.
        /// </summary>
        private string _currentUserJson;
        /// <summary>
        /// JSON of the project-member user instances, refreshed together with _currentUserJson.
        /// </summary>
        private string _allProjectUsers;
        private IrsProject _project;
        private string _rendererPath = Path.Combine(Path.GetTempPath(), "irsrender");
        /// <summary>
        /// Both locks are static, so user fetches and folder rebuilds are serialized across every
        /// builder instance, all of which share the same temp folder.
        /// </summary>
        private static readonly object _usersLock = new object();
        private static readonly object _rendererLock = new object();
        /// <summary>
        /// Both tasks are started by the constructor and awaited later by the members that need
        /// their results.
        /// </summary>
        private Task<IsrResponse> _users;
        private Task _updateRenderer;

        public IrsFormBuilder(IrsProject project)
        {
            _project = project;
            _users = Task.Factory.StartNew(() => GetUsersWithLock());
            _updateRenderer = Task.Factory.StartNew(() => UpdateFormRendererWithLock());
        }

        /// <summary>
        /// Blocks until the constructor's user fetch finishes, and an exception from that fetch
        /// surfaces here wrapped in an AggregateException.
        /// </summary>
        private IsrResponse Users => _users.Result;

        private void UpdateUsers()
        {
            var currentUser = SessionProvider.CurrentUserDisplay;
            _allProjectUsers = Users.Instances.Where(i => i.IsProjectMember).AsJson();
            // The current user is matched by display name against non-role project members; with
            // no match, only the session display name is used, and Id and UserEmail stay empty.
            var me = Users.Instances.Where(i => i.IsProjectMember).Select(i => i.ProjectMember).FirstOrDefault(pm => !pm.IsRole && pm.Name == currentUser);
            // The name is split on spaces: "Ann Lee" gives GivenName 'Ann' and SurName 'Lee', and
            // "Ann" gives an empty SurName; only the first two words are used.
            var fullname = me != null ? me.Name.Split(' ') : currentUser.Split(' ');
            // Each value is JavaScript-string-encoded before it goes inside the single-quoted
            // literal, so quotes or backslashes in a name cannot end those strings.
            _currentUserJson = string.Format("{{Id: '{0}', GivenName : '{1}', SurName : '{2}', UserEmail : '{3}', UserName : '{4}'}}", new[] { me != null ? me.UserId : "", fullname[0], (fullname.Length > 1 ? fullname[1] : ""), me != null ? me.Email : "", currentUser }.Select(HttpUtility.JavaScriptStringEncode).ToArray());
        }

        public string GetImagePath(string imageId)
        {
            // Any failure, including a file id that resolves outside the renderer folder, is
            // logged and gives a null result.
            try
            {
                // the renderer's update clears the folder first
                _updateRenderer.Wait();
                var img = GetFile(_project, imageId);
                var renderFilePath = GetRenderFilePath(imageId);
                File.WriteAllBytes(renderFilePath, img.File);
                return renderFilePath;
            }
            catch (Exception e)
            {
                MsgProvider.LogMessage("", LogSeverity.Error, false, e);
                return null;
            }
        }

        public string BuildFormPage(FormDefinition definition, Issue issue, IssueClass issClass, bool redefineStates)
        {
            // The page and the images go into the renderer's folder once its update has cleared it
            _updateRenderer.Wait();
            // Tasks are keyed by file id, so an image referenced by several Image elements is
            // downloaded once; they are awaited only after the page has been written.
            var imagePullTasks = new Dictionary<string, Task<bool>>();
            //Pull all images in background
            foreach (XmlElement elem in definition.DefinitionXml.SelectNodes(".//Image/FileId"))
            {
                var fileId = elem.InnerText;
                if (!string.IsNullOrEmpty(fileId))
                {
                    if (!imagePullTasks.ContainsKey(fileId))
                        imagePullTasks.Add(fileId, Task.Factory.StartNew(() =>
                        {
                            var renderFilePath = GetRenderFilePath(fileId);
                            var img = GetFile(_project, fileId);
                            File.WriteAllBytes(renderFilePath, img.File);
                            return true;
                        }));
                }
            }
            //Pull list groups
            var listGroupPullTasks = new Dictionary<string, Task<IsrResponse>>();
            foreach (XmlElement elem in definition.DefinitionXml.SelectNodes(".//ListItems"))
            {
                if (elem.InnerText.StartsWith("@ListGroup"))
                {
                    // Text such as "@ListGroup|abc" yields "abc"; text without a '|' makes the
                    // index throw out of this method.
                    var listId = elem.InnerText.Split('|')[1];
                    if (!listGroupPullTasks.ContainsKey(listId)) listGroupPullTasks.Add(listId, Task.Factory.StartNew(() => GetListGroups(_project, listId)));
                }
            }

            var template = "";
            // A missing template resource gives a null stream, and the StreamReader constructor
            // then throws.
            using (var stream = GetType().Assembly.GetManifestResourceStream($"IssuesPresentation.FormRender.FormTemplate.html"))
            using (StreamReader streamReader = new StreamReader(stream))
            {
                template = streamReader.ReadToEnd();
            }
            //Workflow 
            Workflow wf = _project.GetWorkflowByClass(issClass);
            // With no workflow for the class, an object with an empty instances array is inserted.
            // When redefineStates is false, null is passed below and the definition text comes
            // back unchanged.
            template = template.Replace("{workflowDefinition}", wf == null ? "{instances:[]}" : wf.AsJsonList());
            //Form definition
            string definitionJson = RedefineStatusList(definition.DefinitionString, redefineStates ? wf : null);
            var instanceJson = issue.AsJsonListForRender();
            template = template.Replace("{formDefinition}", definitionJson);
            template = template.Replace("{Instance}", instanceJson);
            //Users
            UpdateUsers();
            template = template.Replace("{ProjectUsers}", _allProjectUsers);
            template = template.Replace("{currentUser}", _currentUserJson);
            // File ids go into the array text as they are, joined by ", " and without quotes.
            template = template.Replace("{readyImageArray}", "[" + string.Join(", ", imagePullTasks.Keys.ToArray()) + "]");
            template = template.Replace("{cmdResultInProgressToken}", "'...'");
            //List groups
            {
                // Waiting here rethrows any failed list-group fetch as an AggregateException.
                Task.WaitAll(listGroupPullTasks.Values.ToArray());
                int i = 0;
                string listGroupDefinition = "";
                string listGroupDictionary = "{";
                // For ids "a" and "b" this produces "var group0=<a's response>;\nvar group1=<b's
                // response>;\n" and {"a": group0,"b": group1}, with each response text inserted
                // unchanged as script source.
                foreach (var pair in listGroupPullTasks)
                {
                    if (i != 0) listGroupDictionary += ",";
                    listGroupDefinition += $"var group{i}={pair.Value.Result.ResponseString.Result};\n";
                    listGroupDictionary += $"\"{pair.Key}\": group{i}";
                    i++;
                }
                listGroupDictionary += "}";
                template = template.Replace("{listGroupsDefinition}", listGroupDefinition);
                template = template.Replace("{listGroupsDictionary}", listGroupDictionary);
            }
            //Render
            var renderPage = Path.Combine(_rendererPath, "issueForm.html");
            // The page is written before the image tasks are awaited, so if a download failed,
            // WaitAll throws after issueForm.html already exists.
            File.WriteAllText(renderPage, template);
            Task.WaitAll(new Task[] { _updateRenderer });
            Task.WaitAll(imagePullTasks.Values.ToArray());
            return renderPage;
        }

        private string GetRenderFilePath(string fileName)
        {
            // Trailing separators are trimmed so that the prefix check below appends exactly one.
            var basePath = Path.GetFullPath(_rendererPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The prefix check ignores case. "../x.png" resolves to the temp folder itself and is
            // rejected, and so is a rooted name, because Path.Combine then discards basePath.
            if (!fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"File '{fileName}' lies outside the renderer folder.");
            return fullPath;
        }

        private const string DummyHttpPrefix = "http://srv";

        internal static string EncodeURL(string relativeUrl)
        {
            // The single-argument Uri constructor needs an absolute URI, so a throwaway host
            // prefix lets Uri normalize the relative text, and the prefix is stripped from the
            // result afterwards.
            return new Uri(DummyHttpPrefix + relativeUrl)
                .ToString()
                .Replace(DummyHttpPrefix, "");
        }

        const long BUFFER_SIZE = 4096;
        void CopyResource(string toFolder, string resourceFileName)
        {
            // File.Create overwrites an existing file. A resource missing from the assembly yields
            // a null source stream, and the copy then throws.
            var destFilePath = Path.Combine(toFolder, resourceFileName);
            using (Stream source = GetType().Assembly.GetManifestResourceStream($"IssuesPresentation.FormRender.{resourceFileName}"))
            using (FileStream dest = File.Create(destFilePath))
            {
                source.CopyTo(dest);
            }
        }

        private void UpdateFormRenderer()
        {
            var path = _rendererPath;
            Directory.CreateDirectory(path);
            // Only top-level files are deleted, so files an earlier archive extracted into
            // subfolders remain; ExtractToDirectory throws on an existing file, which sends
            // control to the embedded fallback.
            foreach (var file in Directory.GetFiles(path)) File.Delete(file);
            CopyResource(path, "jquery-3.3.1.min.js");
            CopyResource(path, "style.css");
            CopyResource(path, "jquery-ui.min.css");
            CopyResource(path, "jquery-ui.min.js");
            var imgDir = Path.Combine(path, "images");
            Directory.CreateDirectory(imgDir);
            foreach (var file in Directory.GetFiles(imgDir)) File.Delete(file);
            CopyResource(imgDir, "ui-icons_444444_256x240.png");
            CopyResource(imgDir, "ui-icons_555555_256x240.png");
            CopyResource(imgDir, "ui-icons_777620_256x240.png");
            CopyResource(imgDir, "ui-icons_777777_256x240.png");
            CopyResource(imgDir, "ui-icons_cc0000_256x240.png");
            CopyResource(imgDir, "ui-icons_ffffff_256x240.png");
            // The archive is saved inside the renderer folder itself and stays there after
            // extraction.
            var rendererPath = Path.Combine(path, "renderer.zip");
            try
            {
                File.WriteAllBytes(rendererPath, GetRenderer(_project).File);
                ZipFile.ExtractToDirectory(rendererPath, path);
            }
            catch (Exception)
            {
               // Any failure, whether the download or an extraction clash, falls back to the
               // embedded renderer script and stylesheet, overwriting any partly extracted files
               // of the same names.
               CopyResource(path, "formRenderer.min.css");
                CopyResource(path, "formRenderer.min.js");
            }
        }

        public void UpdateFormRendererWithLock()
        {
            // Two builders constructed at the same time therefore cannot clear and refill the
            // shared folder concurrently.
            lock (_rendererLock)
            {
                UpdateFormRenderer();
            }
        }

        private IsrResponse GetUsersWithLock()
        {
            lock (_usersLock)
            {
                return GetUsersByProject(_project);
            }
        }

        private string RedefineStatusList(string jsFormDef, Workflow wf)
        {
            if (wf == null) return jsFormDef;
            // For states Open and Closed this gives "Open","Closed".
            var statusListItems = string.Join(",", wf.States.Select(s => $"\"{s.Name}\""));
            var js = new JavaScriptSerializer();
            // JSON objects come back as Dictionary<string, object>, which FindStatusLists walks
            // and whose entries are edited in place before reserializing.
            var dict = js.Deserialize<Dictionary<string, object>>(jsFormDef);
            var statusLists = FindStatusLists(dict);
            foreach (var sl in statusLists)
            {
                if (sl == null) continue;
                // ListItems becomes the string "[\"Open\",\"Closed\"]", so after serialization it
                // is a JSON string holding the array text, not an array.
                sl["ListItems"] = $"[{statusListItems}]";
            }
            return js.Serialize(dict);
        }

        private List<Dictionary<string, object>> FindStatusLists(Dictionary<string, object> dict)
        {
            var ret = new List<Dictionary<string, object>>();
            // Only the values of dict are tested, never dict itself, so a recursive call on a
            // child examines the child's nested objects rather than the child.
            foreach (var elem in dict.Values)
            {
                var elemDict = elem as Dictionary<string, object>;
                if (elemDict != null)
                {
                    // A match needs both Binding "Status" and Type "SelectList", and it is
                    // collected without searching further. Objects bound to anything else are
                    // skipped with everything under them. Unbound objects, and Status objects of
                    // another type, are searched through the first of Children, Controls or
                    // Control that is present.
                    if (elemDict.ContainsKey("Binding") && (elemDict["Binding"] as string) == "Status" &&
                        elemDict.ContainsKey("Type") && (elemDict["Type"] as string) == "SelectList")
                    {
                        ret.Add(elemDict);
                    }
                    else if (!elemDict.ContainsKey("Binding") || (elemDict["Binding"] as string) == "Status" ||
                                                               string.IsNullOrEmpty(elemDict["Binding"] as string))
                    {
                        object child;
                        if (elemDict.ContainsKey("Children")) child = elemDict["Children"];
                        else if (elemDict.ContainsKey("Controls")) child = elemDict["Controls"];
                        else if (elemDict.ContainsKey("Control")) child = elemDict["Control"];
                        else continue;
                        // Each array element is cast to a dictionary, so an element of another
                        // type throws InvalidCastException.
                        if (child is Dictionary<string, object>)
                            ret.AddRange(FindStatusLists(child as Dictionary<string, object>));
                        else if (child is System.Collections.ArrayList)
                            foreach (Dictionary<string, object> childDict in child as System.Collections.ArrayList)
                                ret.AddRange(FindStatusLists(childDict));
                    }
                }
            }
            return ret;
        }
    }
}
