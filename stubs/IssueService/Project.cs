// Part of the issue service stand-in: one project's instances (issues, comments, attachments, audit
// records), the relationships between them, and the $filter, $orderby and $select that the client sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SignIn;

namespace IssueService
{
    class Stored
    {
        public string ClassName;
        public string SchemaName;
        public string Id;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public byte[] File;
    }

    /// <summary>A relationship instance: Source relates forward to Target</summary>
    class Edge
    {
        public string ClassName;
        public Stored Source;
        public Stored Target;
    }

    class Project
    {
        // <property> eq '<text>' or <property> gt datetime'<iso date>'; <class>.$id names a related instance
        private static readonly Regex Term = new Regex(@"([\w.$]+)\s+(eq|gt)\s+(datetime)?'((?:[^']|'')*)'");
        private readonly Dictionary<string, Stored> _items = new Dictionary<string, Stored>();
        private readonly List<Edge> _edges = new List<Edge>();
        private int _lastNumber;

        /// <summary>The instances of a class that the data folder holds (data/&lt;class&gt;.json)</summary>
        public static IEnumerable<Stored> Data(string className)
        {
            var path = Path.Combine(Program.DataPath, className + ".json");
            if (!System.IO.File.Exists(path))
            {
                return new Stored[0];
            }
            var list = (ArrayList)Program.Json.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(path))["instances"];
            return list.Cast<Dictionary<string, object>>().Select(i =>
            {
                var props = (Dictionary<string, object>)i["properties"];
                // A form's definition is sent as a string of JSON
                if (props.ContainsKey("Definition") && !(props["Definition"] is string))
                {
                    props["Definition"] = Program.Json.Serialize(props["Definition"]);
                }
                return new Stored { ClassName = (string)i["className"], SchemaName = Text(i, "schemaName"), Id = Text(i, "instanceId"), Properties = props };
            }).ToList();
        }

        public Stored Get(string className, string id)
        {
            Stored item;
            return id != null && _items.TryGetValue(id, out item) && item.ClassName == className ? item : null;
        }

        public IEnumerable<Stored> Query(string className, string filter, string orderBy)
        {
            var result = _items.Values.Where(s => s.ClassName == className && Matches(s, filter)).ToList();
            if (!string.IsNullOrEmpty(orderBy))
            {
                // Only the first key of $orderby counts, and it is compared as ordinal text, so an
                // _IdNumber of "10" sorts before "9". OData takes several comma-separated keys and
                // orders numbers by value.
                var order = orderBy.Split(' ');
                result.Sort((a, b) => string.CompareOrdinal(Text(a.Properties, order[0]), Text(b.Properties, order[0])));
                if (order.Length > 1 && order[1] == "desc")
                {
                    result.Reverse();
                }
            }
            return result;
        }

        public bool Matches(Stored item, string filter)
        {
            // Only eq and gt terms are read, and whatever joins them is skipped, so every term
            // must hold and an "or" acts as an "and". OData's $filter also has ne, lt, not and a
            // working or. For example, Status eq 'Open' or Status eq 'Closed' matches nothing,
            // since no issue has both values.
            foreach (Match term in Term.Matches(filter ?? ""))
            {
                var name = term.Groups[1].Value;
                var value = term.Groups[4].Value.Replace("''", "'");
                bool match;
                if (name.EndsWith(".$id"))
                {
                    match = Related(item, name.Substring(0, name.Length - 4)).Any(r => r.Item2.Id == value);
                }
                else if (term.Groups[2].Value == "eq")
                {
                    match = Text(item.Properties, name) == value;
                }
                else
                {
                    DateTime date;
                    // A gt term is met only by a property that parses as a date. The term's own
                    // value must parse too, or DateTime.Parse throws and Program answers 500.
                    // OData's gt also compares numbers and text.
                    match = DateTime.TryParse(Text(item.Properties, name), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date)
                        && date > DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                }
                if (!match)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The instance as the client reads it, with the related instances of each "[schema.]class.*" of the $select</summary>
        public Dictionary<string, object> Out(Stored item, string select)
        {
            // Only the "*" and "class.*" entries of $select have an effect. Without "*" the
            // properties come back empty, rather than holding the named properties as OData's
            // $select would give. The schema part of "schema.class.*" is dropped.
            var parts = (select ?? "*").Split(',');
            var relations = parts.Where(p => p.EndsWith(".*"))
                .SelectMany(p => Related(item, p.Substring(0, p.Length - 2).Split('.').Last()))
                .Select(r => new Dictionary<string, object>
                {
                    ["className"] = r.Item1.ClassName,
                    ["schemaName"] = r.Item2.SchemaName,
                    ["direction"] = r.Item1.Source == item ? "forward" : "backward",
                    ["relatedInstance"] = Out(r.Item2, "*")
                }).ToList();
            return new Dictionary<string, object>
            {
                ["className"] = item.ClassName,
                ["schemaName"] = item.SchemaName,
                ["instanceId"] = item.Id,
                ["properties"] = parts.Contains("*") ? item.Properties : new Dictionary<string, object>(),
                ["relationshipInstances"] = relations
            };
        }

        public Stored Create(string className, Dictionary<string, object> instance)
        {
            var item = new Stored
            {
                ClassName = className,
                SchemaName = Text(instance, "schemaName"),
                Id = Guid.NewGuid().ToString(),
                Properties = instance["properties"] as Dictionary<string, object> ?? new Dictionary<string, object>()
            };
            _items[item.Id] = item;
            Relate(item, instance);
            var props = item.Properties;
            var now = Now();
            if (className == "_Comment")
            {
                props["Author"] = SignInService.UserDisplayName;
                props["ModifiedDate"] = now;
            }
            else if (className != "Attachment")
            {
                // An issue: a state's editable properties may leave out what its form gives
                var form = Related(item, "Form").Select(r => Data("FormDefinition").FirstOrDefault(f => Text(f.Properties, "FormId") == r.Item2.Id)).FirstOrDefault();
                foreach (var key in form == null ? new string[0] : new[] { "_Classification", "_Discipline" }.Where(k => !props.ContainsKey(k)))
                {
                    props[key] = form.Properties[key.Substring(1)];
                }
                var workflow = Workflow(item);
                if (string.IsNullOrEmpty(Text(props, "Status")) && workflow != null)
                {
                    props["Status"] = ((ArrayList)workflow["StartStates"])[0];
                }
                SetClosed(item, workflow);
                Audit(item, "Create", new Dictionary<string, object>());
                props["_IdNumber"] = (++_lastNumber).ToString();
                props["_CreatedDate"] = now;
                props["_ModifiedDate"] = now;
                props["_CreatedBy"] = SignInService.UserDisplayName;
            }
            return item;
        }

        public Stored Update(string className, string id, Dictionary<string, object> instance)
        {
            var item = Get(className, id);
            if (item == null)
            {
                return null;
            }
            var before = new Dictionary<string, object>(item.Properties);
            foreach (var pv in (Dictionary<string, object>)instance["properties"])
            {
                item.Properties[pv.Key] = pv.Value;
            }
            item.Properties["_ModifiedDate"] = Now();
            SetClosed(item, Workflow(item));
            Audit(item, "Update", before);
            // e.g. the note of a workflow transition, sent as a new related _Comment
            Relate(item, instance);
            return item;
        }

        /// <summary>
        /// Only the id is looked up, so the class and schema of the path are ignored. Any instance
        /// with that id, whether an audit record, a comment or an issue, is removed along with all
        /// its relationships. In OData the key is looked up within the entity set that the URL
        /// names.
        /// </summary>
        public Stored Delete(string id)
        {
            Stored item;
            if (id == null || !_items.TryGetValue(id, out item))
            {
                return null;
            }
            _items.Remove(id);
            _edges.RemoveAll(e => e.Source == item || e.Target == item);
            return item;
        }

        /// <summary>The relationships of the item with instances of the class, and those instances</summary>
        private IEnumerable<Tuple<Edge, Stored>> Related(Stored item, string className)
        {
            return _edges.Where(e => e.Source == item && e.Target.ClassName == className).Select(e => Tuple.Create(e, e.Target))
                .Concat(_edges.Where(e => e.Target == item && e.Source.ClassName == className).Select(e => Tuple.Create(e, e.Source)));
        }

        /// <summary>Stores the relationship instances that the client sent; a related instance whose changeState is "new" is created</summary>
        private void Relate(Stored item, Dictionary<string, object> instance)
        {
            object relations;
            if (!instance.TryGetValue("relationshipInstances", out relations) || !(relations is ArrayList))
            {
                return;
            }
            foreach (Dictionary<string, object> relation in (ArrayList)relations)
            {
                var related = (Dictionary<string, object>)relation["relatedInstance"];
                Stored other;
                if (Text(related, "changeState") == "new")
                {
                    other = Create(Text(related, "className"), related);
                }
                else if (!_items.TryGetValue(Text(related, "instanceId"), out other))
                {
                    // An instance kept elsewhere, such as the issue's form
                    other = new Stored { ClassName = Text(related, "className"), SchemaName = Text(related, "schemaName"), Id = Text(related, "instanceId") };
                }
                var forward = Text(relation, "direction") != "backward";
                var edge = new Edge { ClassName = Text(relation, "className"), Source = forward ? item : other, Target = forward ? other : item };
                if (!_edges.Any(e => e.ClassName == edge.ClassName && e.Source.Id == edge.Source.Id && e.Target.Id == edge.Target.Id))
                {
                    _edges.Add(edge);
                }
            }
        }

        /// <summary>The properties of the workflow of the issue's classification</summary>
        private static Dictionary<string, object> Workflow(Stored issue)
        {
            return Data("WorkflowDefinition").Select(w => w.Properties).FirstOrDefault(w =>
                Text(w, "Classification") == Text(issue.Properties, "_Classification") && Text(w, "Discipline") == Text(issue.Properties, "_Discipline"));
        }

        /// <summary>Closed follows the issue's state</summary>
        private static void SetClosed(Stored issue, Dictionary<string, object> workflow)
        {
            var state = workflow == null ? null : ((ArrayList)workflow["States"]).Cast<Dictionary<string, object>>()
                .FirstOrDefault(s => Text(s, "Name") == Text(issue.Properties, "Status"));
            if (state != null)
            {
                issue.Properties["Closed"] = Text(state, "Closed") == "true";
            }
        }

        /// <summary>Records what changed in the issue's properties: each property, each grid row and each grid cell</summary>
        private void Audit(Stored issue, string action, Dictionary<string, object> before)
        {
            var values = new ArrayList();
            foreach (var key in before.Keys.Union(issue.Properties.Keys).Where(k => k != "_ModifiedDate"))
            {
                object oldValue, newValue;
                before.TryGetValue(key, out oldValue);
                issue.Properties.TryGetValue(key, out newValue);
                if ((oldValue is ArrayList || newValue is ArrayList) && IsGrid(oldValue) && IsGrid(newValue))
                {
                    var oldRows = Rows(oldValue);
                    var newRows = Rows(newValue);
                    foreach (var row in oldRows.Keys.Union(newRows.Keys))
                    {
                        Dictionary<string, object> oldRow, newRow;
                        oldRows.TryGetValue(row, out oldRow);
                        newRows.TryGetValue(row, out newRow);
                        if (oldRow == null || newRow == null)
                        {
                            values.Add(Change($"{key}[{row}]", Text(oldRow), Text(newRow)));
                            continue;
                        }
                        foreach (var column in oldRow.Keys.Union(newRow.Keys).Where(c => c != "id" && Text(oldRow, c) != Text(newRow, c)))
                        {
                            values.Add(Change($"{key}[{row}]{column}", Text(oldRow, column), Text(newRow, column)));
                        }
                    }
                }
                else if (Text(oldValue) != Text(newValue))
                {
                    values.Add(Change(key, Text(oldValue), Text(newValue)));
                }
            }
            var record = new Stored { ClassName = "AuditRecord", SchemaName = issue.SchemaName, Id = Guid.NewGuid().ToString() };
            record.Properties["RecordBy"] = SignInService.UserDisplayName;
            record.Properties["RecordById"] = SignInService.UserName;
            record.Properties["RecordDate"] = Now();
            record.Properties["Action"] = action;
            record.Properties["Values"] = values;
            _items[record.Id] = record;
            _edges.Add(new Edge { ClassName = "AuditRecords", Source = issue, Target = record });
        }

        /// <summary>No value, or a list of rows that each have an id</summary>
        private static bool IsGrid(object value)
        {
            return value == null || value is ArrayList && ((ArrayList)value).Cast<object>().All(r => r is Dictionary<string, object> && ((Dictionary<string, object>)r).ContainsKey("id"));
        }

        private static Dictionary<string, Dictionary<string, object>> Rows(object grid)
        {
            var rows = new Dictionary<string, Dictionary<string, object>>();
            foreach (Dictionary<string, object> row in grid as ArrayList ?? new ArrayList())
            {
                rows[Text(row, "id")] = row;
            }
            return rows;
        }

        private static Dictionary<string, object> Change(string property, string oldValue, string newValue)
        {
            return new Dictionary<string, object> { ["Property"] = property, ["OldValue"] = oldValue, ["NewValue"] = newValue };
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) ? Text(value) : "";
        }

        /// <summary>A value as text: "" for none, true/false for a bool, JSON for the rest</summary>
        private static string Text(object value)
        {
            if (value == null || value is string)
            {
                return (string)value ?? "";
            }
            return value is bool ? ((bool)value ? "true" : "false") : Program.Json.Serialize(value);
        }
    }
}
