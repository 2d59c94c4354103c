// Stand-in for the online issue service and its discovery: a small working replacement, a console
// program that answers the requests that IrsClient sends. Form definitions, workflows, project
// members, list trees and files are read from the data folder beside it; each project's issues,
// comments, attachments, files and audit records are kept in memory while it runs.
// Start: IssueService.exe [prefix] (by default http://localhost:8085/), then point the client at it
// with ISSUES_DISCOVERY_URL=<prefix>. Every request but discovery needs "Authorization: Token <token>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace IssueService
{
    static class Program
    {
        private const string RepositoriesPath = "/sv1.2/Repositories/";
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        internal static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        private static readonly Dictionary<string, Project> Projects = new Dictionary<string, Project>();
        private static string _serviceUrl;

        static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://localhost:8085/";
            // The client appends "/sv1.2/..." to the address that discovery gives
            _serviceUrl = prefix + "ws";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Issue service stand-in listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                int status;
                try
                {
                    status = Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    status = Reply(context.Response, 500, Error("InternalError", ex.Message));
                }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.RawUrl} {status}");
                context.Response.Close();
            }
        }

        private static int Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var url = request.RawUrl.Split(new[] { '?' }, 2);
            var path = url[0];
            var query = HttpUtility.ParseQueryString(url.Length > 1 ? url[1] : "");
            if (path.EndsWith("/GetUrl", StringComparison.OrdinalIgnoreCase))
            {
                return Reply(response, 200, new Dictionary<string, object>
                {
                    ["request"] = new Dictionary<string, object>(),
                    ["inputs"] = new Dictionary<string, object>(),
                    ["result"] = new Dictionary<string, object> { ["url"] = _serviceUrl }
                });
            }
            var auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Token ") || auth.Substring(6).Trim().Length == 0)
            {
                return Reply(response, 401, Error("Unauthorized", "A token is required"));
            }
            var at = path.IndexOf(RepositoriesPath, StringComparison.Ordinal);
            // repository, schema, class[, id[, $file]]
            var parts = at < 0 ? new string[0] : path.Substring(at + RepositoriesPath.Length)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length < 3)
            {
                return NotFound(response);
            }
            Project project;
            if (!Projects.TryGetValue(parts[0], out project))
            {
                Projects[parts[0]] = project = new Project();
            }
            var isDynamic = parts[1] == "DynamicSchema";
            var cls = parts[2];
            var id = parts.Length > 3 ? parts[3] : null;
            var isFile = parts.Length > 4 && parts[4] == "$file";
            var select = query["$select"];

            switch (request.HttpMethod)
            {
                case "GET":
                    if (isFile)
                    {
                        var file = project.Get(cls, id)?.File ?? DataFile(Path.Combine(cls, id));
                        return file == null ? NotFound(response) : Reply(response, 200, file);
                    }
                    if (!isDynamic)
                    {
                        // A single instance of a data-folder class is its stored file sent byte
                        // for byte. So $select is not applied, and Reply labels it
                        // application/octet-stream. OData applies $select to a single entity as
                        // well.
                        return id == null
                            ? Reply(response, 200, List(Project.Data(cls).Where(d => project.Matches(d, query["$filter"])).Select(d => project.Out(d, select))))
                            : (DataFile(Path.Combine(cls, id + ".json")) is byte[] data ? Reply(response, 200, data) : NotFound(response));
                    }
                    if (id == null)
                    {
                        return Reply(response, 200, List(project.Query(cls, query["$filter"], query["$orderby"]).Select(s => project.Out(s, select))));
                    }
                    var one = project.Get(cls, id);
                    return one == null ? NotFound(response) : Reply(response, 200, List(new[] { project.Out(one, select) }));
                case "POST":
                    if (!isDynamic)
                    {
                        break;
                    }
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var instance = (Dictionary<string, object>)Json.Deserialize<Dictionary<string, object>>(body)["instance"];
                    if (id == null)
                    {
                        // The client takes 200 for a new comment, 201 for a new issue or attachment
                        return Reply(response, cls == "_Comment" ? 200 : 201, Changed("Created", project, project.Create(cls, instance)));
                    }
                    var updated = project.Update(cls, id, instance);
                    return updated == null ? NotFound(response) : Reply(response, 200, Changed("Modified", project, updated));
                case "PUT":
                    var target = isFile ? project.Get(cls, id) : null;
                    if (target == null)
                    {
                        break;
                    }
                    using (var bytes = new MemoryStream())
                    {
                        request.InputStream.CopyTo(bytes);
                        target.File = bytes.ToArray();
                    }
                    return Reply(response, 200, Changed("Modified", project, target));
                case "DELETE":
                    var deleted = project.Delete(id);
                    return deleted == null ? NotFound(response) : Reply(response, 200, Changed("Deleted", project, deleted));
            }
            return NotFound(response);
        }

        private static byte[] DataFile(string relativePath)
        {
            var path = Path.Combine(DataPath, relativePath);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static Dictionary<string, object> List(IEnumerable<Dictionary<string, object>> instances)
        {
            return new Dictionary<string, object> { ["instances"] = instances.ToList() };
        }

        private static Dictionary<string, object> Changed(string change, Project project, Stored instance)
        {
            return new Dictionary<string, object>
            {
                ["changedInstance"] = new Dictionary<string, object> { ["change"] = change, ["instanceAfterChange"] = project.Out(instance, "*") }
            };
        }

        private static Dictionary<string, object> Error(string id, string message)
        {
            return new Dictionary<string, object> { ["errorId"] = id, ["errorMessage"] = message, ["errorDescription"] = message };
        }

        private static int NotFound(HttpListenerResponse response)
        {
            return Reply(response, 404, Error("NotFound", "No such instance, file or route"));
        }

        private static int Reply(HttpListenerResponse response, int status, object body)
        {
            var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(body));
            response.StatusCode = status;
            response.ContentType = body is byte[] ? "application/octet-stream" : "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            return status;
        }
    }
}
