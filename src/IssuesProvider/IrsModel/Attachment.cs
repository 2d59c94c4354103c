/*
 * Wraps an attachment record stored in an Instance property bag and builds new attachment records
 * for upload. Name and Caption are read and written by key. The upload constructor creates a
 * NewInstanceWithRelations in the owning issue's schema, linked to the issue through a backward
 * "BaseAttachment" relation. The short constructor delegates to it with no caption and no binding.
 * Image fetches the file through IrsClient on every read, passing both the owning issue and this
 * attachment.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace IssuesProvider.IrsModel
{
    public class Attachment:BaseInstanceAdapter
    {
        /// <summary>
        /// Owning issue. Image passes it to IrsClient together with this attachment.
        /// </summary>
        Issue _issue;

        public Attachment(Issue issue, Instance instance)
        {
            _instance = instance;
            _issue = issue;
        }

        public string Name
        {
            get
            {
                // TryGetValue leaves tempObj null when the key is missing, so the getter returns
                // null instead of throwing. A value that is not a string also gives null.
                _instance.properties.TryGetValue("Name", out object tempObj);
                return tempObj as string;
            }
            set
            {
                // The indexer adds the key when it is absent and overwrites it when present.
                _instance.properties["Name"] = value;
            }
        }

        public string Caption
        {
            get
            {
                _instance.properties.TryGetValue("Caption", out object tempObj);
                return tempObj as string;
            }
            set
            {
                _instance.properties["Caption"] = value;
            }
        }

        #region operations

        //Создание нового аттачмента для ишью (upload)
        public Attachment(Issue issue, string fileName, string caption, string binding)
        {
            _issue = issue;
            // The schema and the related moniker both come from issue.Instance, so the issue must
            // already wrap an instance.
            _instance = new NewInstanceWithRelations()
            {
                className = "Attachment",
                changeState = "new",
                schemaName = issue.Instance.schemaName,
                properties = new Dictionary<string, object>
                        {
                            {"Caption", caption},
                            {"Name", fileName}
                        },
                relationshipInstances = new List<Relation>
                {
                    new Relation
                    {
                        className="BaseAttachment",
                        schemaName = issue.Instance.schemaName,
                        direction = "backward",  //neccessary string "backward"
                        relatedInstance = issue.InstanceMoniker
                    }
                }
            };

            // Binding is added only when non-empty, so a null or empty binding leaves the key
            // absent rather than storing a null. Add cannot hit a duplicate here because the
            // dictionary was just built without that key.
            if (!String.IsNullOrEmpty(binding))
            {
                _instance.properties.Add("Binding", binding);
            }
        }

        public Attachment(Issue issue, string fileName) : this(issue, fileName, null, null)
        {
        }
        public BitmapImage Image
        {
            get
            {
                // Nothing is cached here: each read of Image makes a new IrsClient call.
                return IrsClient.GetAttachmentFile(_issue, this, true).Image;
            }
        }
        #endregion


    }
}
