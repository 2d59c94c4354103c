/*
 * Wraps comment instances. The constructors either adopt an existing Instance or build a new
 * "_Comment" instance in the issue's schema, linked to the issue by a forward "_InstanceComments"
 * relation. Text, Author and DateModified read and write the property bag, and the date is stored
 * as a round-trip string. WorkflowComment builds a comment with no relation that carries the from
 * and to state names and a flag marking it as a workflow note.
 */
using System;
using System.Collections.Generic;


namespace IssuesProvider.IrsModel
{
    public class Comment : BaseInstanceAdapter
    {
        /// <summary>
        /// Lets derived types such as WorkflowComment assign _instance themselves.
        /// </summary>
        protected Comment()
        { }

        public Comment(Instance instance)
        {
            _instance = instance;
        }

        //Создание нового комменатария для ишью
        public Comment(Issue issue, string text)
        {
            // Both the schema and the related moniker come from issue.Instance, so the issue must
            // already wrap an instance.
            _instance = new NewInstanceWithRelations()
            {
                className = "_Comment",
                changeState = "new",
                schemaName = issue.Instance.schemaName,
                properties = new Dictionary<string, object>
                {
                    {"Text", text}
                },
                relationshipInstances = new List<Relation>
                {
                    new Relation
                    {
                        className="_InstanceComments",
                        schemaName = issue.Instance.schemaName,
                        direction = "forward",  //neccessary string "forward"
                        relatedInstance = issue.InstanceMoniker
                    }
                }
            };
        }

        public string Text
        {
            get
            {
                _instance.properties.TryGetValue("Text", out var tempObj);
                return tempObj as string;
            }
            set 
            {
                _instance.properties["Text"] = value;
            }
        }

        public string Author
        {
            get
            {
                _instance.properties.TryGetValue("Author", out var tempObj);
                return tempObj as string;
            }
            set
            {
                _instance.properties["Author"] = value;
            }
        }

        public DateTime DateModified
        {
            get
            {
                // Reads the "ModifiedDate" key. A missing or non-string value gives
                // DateTime.MinValue, and an unparsable string throws from DateTime.Parse.
                _instance.properties.TryGetValue("ModifiedDate", out var tempObj);
                var str = tempObj as string;
                return str != null ? DateTime.Parse(str) : DateTime.MinValue;
            }
            set
            {
                // The "o" round-trip pattern keeps the full precision and offset information,
                // which DateTime.Parse in the getter reads back.
                _instance.properties["ModifiedDate"] = value.ToString("o");
            }
        }
    }

    public class WorkflowComment : Comment
    {
        public WorkflowComment(string stateFrom, string stateTo, string text, string schema)
        {
            // Uses NewInstance rather than NewInstanceWithRelations, so no relation to an issue is
            // attached, and the schema is passed in directly.
            _instance = new NewInstance()
            {
                className = "_Comment",
                changeState = "new",
                schemaName = schema,
                properties = new Dictionary<string, object>
                {
                        {"Text", text},
                        { "FromStateName", stateFrom},
                        { "ToStateName", stateTo},
                        { "IsWorkflowNote", true}
                }
            };
        }
    }
}
