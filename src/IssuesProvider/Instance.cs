using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using IssuesProvider.IrsModel;

namespace IssuesProvider
{
    /// <summary>
    /// Represents the state of a change to an Instance
    /// related to archiving or saving to the ISS.
    /// Used when creating new instances to upload to ISS
    /// or to archive
    /// </summary>
    public class InstanceMoniker
    {
        /// <summary>
        /// The _instance identifier
        /// </summary>
        public string instanceId { get; set; }

        /// <summary>
        /// The name of the schema
        /// </summary>
        public string schemaName { get; set; }

        /// <summary>
        /// The name of the _class
        /// </summary>
        public string className { get; set; }
    }

    /// <summary>
    /// IRS Data Item
    /// </summary>
    public class Instance : InstanceMoniker
    {
        /// <summary>
        /// The properties
        /// </summary>
        public Dictionary<string, object> properties { get; set; }

        /// <summary>
        /// The _e tag
        /// </summary>
        public string eTag { get; set; }

        /// <summary>
        /// Determines whether this instance is attachment.
        /// </summary>
        /// <value><c>true</c> if this instance is attachment; otherwise, <c>false</c>.</value>
        [ScriptIgnore]
        public bool IsAttachment
        {
            get { return className == "Attachment"; }
        }

        /// <summary>
        /// Returns instance as Attachment
        /// </summary>
        public Attachment Attachment(Issue issue)
        {
            if (IsAttachment)
            {
                return new Attachment(issue, this);
            }

            return null;
        }

        /// <summary>
        /// Determines whether this instance is a civil issue.
        /// </summary>
        /// <value><c>true</c> if this instance is a civil issue; otherwise, <c>false</c>.</value>
        [ScriptIgnore]
        public bool IsCivilIssue
        {
            get { return className == "CivilIssue"; }
        }
        /// <summary>
        /// Is this data instance a comment
        /// </summary>
        /// <value><c>true</c> if this instance is a comment; otherwise, <c>false</c>.
        /// </value>
        [ScriptIgnore]
        public bool IsComment
        {
            get { return className == "_Comment"; }
        }

        /// <summary>
        /// Returns instance as Comment
        /// </summary>
        [ScriptIgnore]
        public Comment Comment
        {
            get
            {
                if (IsComment)
                {
                    return new Comment(this);
                }

                return null;
            }
        }

        /// <summary>
        /// Is this instance a formdefinition
        /// </summary>
        [ScriptIgnore]
        public bool IsFormDefinition
        {
            get { return className == "FormDefinition"; }
        }

        /// <summary>
        /// Get the instance as FormDefinition object.
        /// </summary>
        [ScriptIgnore]
        public FormDefinition FormDefinition
        {
            get
            {
                if (IsFormDefinition)
                {
                    return new FormDefinition(this);
                }

                return null;
            }
        }

        /// <summary>
        /// Is this instance a WorkflowDefinition
        /// </summary>
        [ScriptIgnore]
        public bool IsWorkflowDefinition
        {
            get { return className == "WorkflowDefinition"; }
        }

        /// <summary>
        /// Returns instance as Workflow
        /// </summary>
        [ScriptIgnore]
        public Workflow Workflow
        {
            get
            {
                if (IsWorkflowDefinition)
                {
                    return new Workflow(this);
                }

                return null;
            }
        }

        /// <summary>
        /// Determines whether the instance is an issue
        /// </summary>
        /// <param name="issueClassName"></param>
        /// <returns></returns>
        public bool IsIssue(string issueClassName)
        {
            return className == issueClassName;
        }

        /// <summary>
        /// Get the property of the instance
        /// </summary>
        /// <param name="Property"></param>
        /// <returns></returns>
        public object GetProp(string Property)
        {
            object Obj;
            properties.TryGetValue(Property, out Obj);
            if (Obj != null)
            {
                return Obj;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Determines whether this instance is a project member.
        /// </summary>
        /// <value><c>true</c> if this instance is a project member; otherwise, <c>false</c>.</value>
        [ScriptIgnore]
        public bool IsProjectMember
        {
            get { return className == "ProjectMember"; }
        }

        /// <summary>
        /// Get project member.
        /// </summary>
        [ScriptIgnore]
        public ProjectMember ProjectMember
        {
            get
            {
                if (IsProjectMember)
                {
                    return new ProjectMember(this);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns instance as a IRS Issue object.
        /// </summary>
        /// <returns></returns>
        public Issue AsIssue(IrsProject project)
        {
            return new Issue(this, project);
        }

        /// <summary>
        /// Determines whether this instance is an audit record.
        /// </summary>
        /// <value><c>true</c> if this instance is an audit record; otherwise, <c>false</c>.</value>
        [ScriptIgnore]
        public bool IsAuditRecord
        {
            get { return className == "AuditRecord"; }
        }

        /// <summary>
        /// Gets the AuditRecord.
        /// </summary>
        [ScriptIgnore]
        public AuditRecord AuditRecord
        {
            get
            {
                if (IsAuditRecord)
                {
                    return new AuditRecord(this);
                }

                return null;
            }
        }

        /// <summary>
        /// Returns a JSON serialisation of this instance tagged
        /// with the JSON "instance" property.
        /// </summary>
        /// <returns></returns>
        public string AsJson()
        {
            var deser    = new JavaScriptSerializer ();
            var instWrap = new InstanceWrapper ();
            instWrap.instance = this;
            return deser.Serialize(instWrap);
        }

        /// <summary>
        /// Return a minimal Instance defined with className, schemaName and properties including a non-empty id value.
        /// </summary>
        /// <param name="className"></param>
        /// <param name="schemaName"></param>
        /// <param name="props">A dictionary that must include a value for "id".</param>
        /// <returns></returns>
        public static Instance FromPropertiesWithId (string className, string schemaName, Dictionary<string, object> props)
        {
            return new Instance {
                className   = className,
                schemaName  = schemaName,
                properties  = props,
                instanceId  = props ["id"].ToString ()
            };
        }
    }

    /// <summary>
    /// ISS instance change
    /// </summary>
    public class NewInstance : Instance
    {
        /// <summary>
        /// The change state
        /// </summary>
        public string changeState { get; set; }
    }

    /// <summary>
    /// ISS instance change with relations
    /// </summary>
    /// <seealso cref="IssuesProvider.NewInstance" />
    public class NewInstanceWithRelations : NewInstance
    {
        /// <summary>
        /// Gets or sets the relationship instances.
        /// </summary>
        /// <value>The relationship instances.</value>
        public List<Relation> relationshipInstances { get; set; }
    }

    /// <summary>
    /// Instance with relations
    /// </summary>
    /// <seealso cref="IssuesProvider.Instance" />
    public class InstanceWithRelations : Instance
    {
        /// <summary>
        /// Gets the relationship instances.
        /// </summary>
        /// <value>The relationship instances.</value>
        public List<Relation> relationshipInstances { get; private set; }

        /// <summary>
        /// Creates and empty, initialised InstanceWitRelations object from an Instance,
        /// copying className, schemaName, properties, instanceId attributes.
        /// </summary>
        /// <param name="inst"></param>
        /// <returns></returns>
        public static InstanceWithRelations FromInstance (Instance inst)
        {
            return new InstanceWithRelations {
                    className       = inst.className,
                    schemaName      = inst.schemaName,
                    properties      = inst.properties,
                    instanceId      = inst.instanceId,
                    relationshipInstances = new List<Relation>()
            };
        }
    }

    /// <summary>
    /// Instance with related instance
    /// </summary>
    /// <seealso cref="IssuesProvider.Instance" />
    public class InstanceWithRelatedInstance : Instance
    {
        /// <summary>
        /// Gets or sets the relationship instances.
        /// </summary>
        /// <value>The relationship instances.</value>
        public List<RelatedInstance> relationshipInstances { get; set; }
    }

    /// <summary>
    /// IRS list instance container
    /// </summary>
    /// <seealso cref="System.Collections.Generic.IEnumerable{IssuesProvider.Instance}" />
    public class InstanceList : IEnumerable<Instance>
    {
        /// <summary>
        /// The instances
        /// </summary>
        public List<Instance> instances { get; set; }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>IEnumerator&lt;IrsInstance&gt;.</returns>
        public IEnumerator<Instance> GetEnumerator ()
        {
            return instances.GetEnumerator ();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return instances.GetEnumerator ();
        }
    }

    /// <summary>
    /// IRS list instance container
    /// </summary>
    /// <seealso cref="System.Collections.Generic.IEnumerable{IssuesProvider.Instance}" />
    public class InstancesWithRelInstancesList : IEnumerable<InstanceWithRelatedInstance>
    {
        /// <summary>
        /// The instances
        /// </summary>
        public List<InstanceWithRelatedInstance> instances { get; set; }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>IEnumerator&lt;IrsInstance&gt;.</returns>
        public IEnumerator<InstanceWithRelatedInstance> GetEnumerator ()
        {
            return instances.GetEnumerator ();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return instances.GetEnumerator ();
        }
    }

    /// <summary>
    /// IRS instance container
    /// </summary>
    public class InstanceWrapper
    {
        /// <summary>
        /// Gets or sets the _instance.
        /// </summary>
        /// <value>The _instance.</value>
        public Instance instance { get; set; }
    }

    /// <summary>
    /// IRS list instance container
    /// </summary>
    public class InstanceListWrapper
    {
        /// <summary>
        /// The instances
        /// </summary>
        public InstanceList instances { get; set; }
    }

    /// <summary>
    /// IRS instance list container
    /// </summary>
    /// <seealso cref="System.Collections.Generic.IEnumerable{IssuesProvider.InstanceWrapper}" />
    public class InstanceWrapperList : IEnumerable<InstanceWrapper>
    {
        /// <summary>
        /// The instances
        /// </summary>
        public List<InstanceWrapper> instances { get; set; }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>IEnumerator&lt;IrsInstance&gt;.</returns>
        public IEnumerator<InstanceWrapper> GetEnumerator ()
        {
            return instances.GetEnumerator ();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return instances.GetEnumerator ();
        }
    }

    /// <summary>
    /// IRS changed instance container
    /// </summary>
    public class ChangedInstanceWrapper
    {
        /// <summary>
        /// Gets or sets the changed instance.
        /// </summary>
        /// <value>The changed instance.</value>
        public ChangedInstance changedInstance { get; set; }
    }

    /// <summary>
    /// The changed instance
    /// </summary>
    public class ChangedInstance
    {
        /// <summary>
        /// Gets or sets the change.
        /// </summary>
        /// <value>The change.</value>
        public string change { get; set; }

        /// <summary>
        /// Gets or sets the _instance after change.
        /// </summary>
        /// <value>The _instance after change.</value>
        public Instance instanceAfterChange { get; set; }
    }

    /// <summary>
    /// IRS relationship object container
    /// </summary>
    public class Relation
    {
        /// <summary>
        /// The name of the _relationship _schema
        /// </summary>
        public string schemaName { get; set; }

        /// <summary>
        /// The name of the _relationship _class
        /// </summary>
        public string className { get; set; }

        /// <summary>
        /// The direction of the relationship :
        /// "Forward" if this _instance is the "source" of the relationship,
        /// "Backward" otherwise.
        /// </summary>
        public string direction { get; set; }

        /// <summary>
        /// The _instance related via the relationship
        /// </summary>
        public InstanceMoniker relatedInstance { get; set; }
    }

    /// <summary>
    /// IRS related instance containter.
    /// </summary>
    public class RelatedInstance
    {
        /// <summary>
        /// Gets or sets the name of the _relationship _schema.
        /// </summary>
        /// <value>The name of the _relationship _schema.</value>
        public string schemaName { get; set; }

        /// <summary>
        /// Gets or sets the name of the _relationship _class.
        /// </summary>
        /// <value>The name of the _relationship _class.</value>
        public string className { get; set; }

        /// <summary>
        /// The direction of the relationship :
        /// "Forward" if this _instance is the "source" of the relationship,
        /// "Backward" otherwise.
        /// </summary>
        public string direction { get; set; }

        /// <summary>
        /// Gets or sets the related _instance.
        /// </summary>
        /// <value>The related _instance.</value>
        public Instance relatedInstance { get; set; }
    }

    /// <summary>
    /// IRS Service response
    /// </summary>
    public class ServiceResponse
    {
        /// <summary>
        /// Gets or sets the request.
        /// </summary>
        /// <value>The request.</value>
        public Dictionary<string, object> request { get; set; }

        /// <summary>
        /// Gets or sets the inputs.
        /// </summary>
        /// <value>The inputs.</value>
        public Dictionary<string, object> inputs { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>The result.</value>
        public Dictionary<string, object> result { get; set; }
    }
}
