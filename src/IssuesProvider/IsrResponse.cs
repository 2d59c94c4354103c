using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using IssuesProvider.IrsModel;
using System.Runtime.Serialization.Json;
using System.Windows.Media.Imaging;
using System.Web;
using System.Web.Script.Serialization;

namespace IssuesProvider
{
  /// <summary>Response to IRS service calls to access project IRS resources.</summary>
  public class IsrResponse
  {
    /// <summary>Status code for the request.</summary>
    public HttpStatusCode StatusCode { get; set; }

    /// <summary>JSON string result of request.</summary>
    public Task<string> ResponseString { get; set; }

    /// <summary>Get the instances described in the response.</summary>
    /// <returns>Instances list.</returns>
        public InstanceList Instances
        {
            get
            {
                JavaScriptSerializer deser = new JavaScriptSerializer ();
                return deser.Deserialize<InstanceList>(ResponseString.Result);
            }
        }

    /// <summary>Deserialize the query results held in a property of the first instance.</summary>
    /// <typeparam name="T">class in which the results are returned.</typeparam>
    /// <param name="resultPropertyName">Name of the property holding the results.</param>
    /// <returns>List of results.</returns>
		public List<T> GetQueryResults<T>( string resultPropertyName) 
            where T: class
            {
			    string resultJson = Instances.First ().properties [resultPropertyName].ToString ();
			    JavaScriptSerializer deser = new JavaScriptSerializer ();
			    return deser.Deserialize<List<T>> (resultJson);
            }

    /// <summary>Get the changed instance described in the response.</summary>
    /// <returns>Changed instance.</returns>
        public ChangedInstance ChangedInstance
        {
            get
            {
                JavaScriptSerializer deser = new JavaScriptSerializer ();
                return deser.Deserialize<ChangedInstanceWrapper>(ResponseString.Result).changedInstance;
            }
        }
        public InstancesWithRelInstancesList InstancesWithRelatedInstance
        {
            get
            {
                JavaScriptSerializer deser = new JavaScriptSerializer ();
                return deser.Deserialize<InstancesWithRelInstancesList>(ResponseString.Result);
            }
        }


    /// <summary>Skip token of the response.</summary>
    public string SkipToken { get; set; }

    /// <summary>ETag of the response.</summary>
    public string ETag { get; set; }

    /// <summary>File content of the response.</summary>
    public byte[] File { get; set; }


    /// <summary>Image content of the response.</summary>
    public BitmapImage Image { get; set; }


        /// <summary>
        /// Convert ResponseString into a ResponseError
        /// </summary>
        public ResponseError AsError
        {
            get
			{
				JavaScriptSerializer deser = new JavaScriptSerializer ();
				return deser.Deserialize<ResponseError> (ResponseString.Result);
			}
		}

    }

    /// <summary>
    /// ResponseError for IRS service calls to ISS resources.
    /// </summary>
    public class ResponseError
    {
		/// <summary>
		/// Error identifier.
		/// </summary>
		public string errorId { get; set; }

		/// <summary>
		/// Error message.
		/// </summary>
		public string errorMessage { get; set; }

		/// <summary>
		/// Error description.
		/// </summary>
		public string errorDescription { get; set; }

    }

    /// <summary>
    /// IrsClient have all related operation for data and files
    /// </summary>
    public class IrsClient
    {
        /// <summary>
        /// Forms repository identifier format
        /// </summary>
        private const string FORMS_REPOSITORY = "Bentley.Forms--{0}";
        
        /// <summary>
        /// Initialise a new instance of the <see cref="IrsClient"/> class
        /// </summary>
        /// <param name="buddyCode"></param>
        /// <param name="clientServices"></param>
        public static void Initialise (
            int? buddyCode,
            IClientServices clientServices)
        {
            Initialise(buddyCode, clientServices, null);
        }

        /// <summary>
        /// Initialise a new instance of the <see cref="IrsClient"/> class
        /// </summary>
        /// <param name="buddyCode"></param>
        /// <param name="clientServices"></param>
        /// <param name="clientAppUA"></param>
        public static void Initialise (
            int? buddyCode,
            IClientServices clientServices,
            string clientAppUA)
        {
            ProviderUtils.Initialise (buddyCode, clientServices, clientAppUA);

            MsgProvider     = clientServices;
            SessionProvider = clientServices;
            // Explicitly enable TLS 1.2 for connections to the IRS server.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Message Provider
        /// </summary>
        public static IMessageProvider MsgProvider { get; private set; }

        /// <summary>
        /// Session Provider
        /// </summary>
        public static ISessionProvider SessionProvider { get; private set; }

        /// <summary>
        /// Log Errors
        /// </summary>
        /// <param name="message"></param>
        /// <param name="severity"></param>
        /// <param name="userVisible"></param>
        /// <param name="ex"></param>
        public static void LogMessage(string message, LogSeverity severity, bool userVisible, Exception ex)
        {
            if (ProviderUtils._sessionProvider != null)
            {
                ((IMessageProvider)ProviderUtils._sessionProvider).LogMessage(message, severity, userVisible, ex);
            }
        }

        /// <summary>
        /// Gets the approved forms definitions for project.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetApprovedFormsDefinitionsForProject (IrsProject project)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest (string.Format(FORMS_REPOSITORY, project.ID), "GET", "/Forms_EC_Mapping/FormDefinition?$filter=Discipline+eq+'Issue'&definitionFormat=json", null, null, false, false);
            }
        }

        /// <summary>
        /// Gets the form definition.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="formId">The form name.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetFormDefinition (IrsProject project, string formId)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", "/Forms_EC_Mapping/FormDefinition?$filter=FormId+eq+'" + HttpUtility.UrlEncode(formId?.Replace("'", "''")) + "'&definitionFormat=json", null, null, false, false);
            }
        }

        /// <summary>
        /// Sends a post request to the IRS server.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse CreateIssue (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "POST", string.Format("/DynamicSchema/{0}", issue.Instance.className), issue.AsJson(), null, false, false);
            }
        }

        /// <summary>
        /// Deletes the issue from IRS server.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse DeleteIssue (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "DELETE", string.Format("/DynamicSchema/{0}/{1}", issue.Instance.className, issue.Instance.instanceId), null, null, false, false);
            }
        }

        /// <summary>
        /// Gets the specified IRS Issue.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetIssue (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "GET", string.Format("/DynamicSchema/{0}/{1}", issue.Instance.className, issue.Instance.instanceId), null, null, false, false);
            }
        }

        /// <summary>
        /// Gets all the Issues for the specified project.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="issueClass">The IRS issue class.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetIssuesByProject (IrsProject project, IssueClass issueClass)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", string.Format("/DynamicSchema/{0}?$select=*,Forms_EC_Mapping.Form.*&$filter=_Discipline+eq+'Issue'", issueClass.ClassName), null, null, false, false);
            }
        }

        /// <summary>
        /// Gets the Issues for the specified project created after the given date.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="issueClass">The IRS issue class.</param>
        /// <param name="preDate"></param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetIssuesByProjectAndDateTime(IrsProject project, IssueClass issueClass, DateTime preDate)
        {
            if (Math.Abs((preDate - DateTime.Now).Days) < 1)
            {
                return GetIssuesByProject(project, issueClass);
            }
            using (new ScopesLogger())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", string.Format("/DynamicSchema/{0}?$select=*,Forms_EC_Mapping.Form.*&$filter=(_Discipline+eq+%27Issue%27)%20and%20(_CreatedDate%20gt%20datetime%27{1}%27)%20&$orderby=_CreatedDate+desc", issueClass.ClassName, preDate.ToString("o").Remove(23, 4)), null, null, false, false);
            }
        }

        /// <summary>
        /// Gets all the ISR Issue Workflows for a specified project
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="issueClass">The IRS issue class.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetIssueWorkflow (IrsProject project, IssueClass issueClass)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", string.Format("/Workflow/WorkflowDefinition?$filter=Classification+eq+%27{0}%27+and+Discipline+eq+%27Issue%27", HttpUtility.UrlPathEncode(issueClass.Classification)), null, null, false, false);
            }
        }

        /// <summary>
        /// Sends a post request to the IRS server.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse UpdateIssue (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequestWithString(string.Format(FORMS_REPOSITORY, issue.Project.ID), "POST", string.Format("/DynamicSchema/{0}/{1}", issue.Instance.className, issue.Instance.instanceId), issue.AsJson(), null, false, false);
            }
        }

        /// <summary>
        /// Sends the create comment.
        /// </summary>
        /// <param name="issue">.</param>
        /// <param name="comment">.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse CreateComment (Issue issue, Comment comment)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequestWithString(string.Format(FORMS_REPOSITORY, issue.Project.ID), "POST", "/DynamicSchema/_Comment", comment.AsJson(), null, false, false);
            }
        }

        /// <summary>
        /// Gets the comment.
        /// </summary>
        /// <param name="issue">The issue.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetCommentByIssue (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "GET", string.Format("/DynamicSchema/{0}/{1}?$select=_Comment.*", issue.Instance.className, issue.Instance.instanceId), null, null, false, false);
            }
        }

        /// <summary>
        /// Deletes the comment.
        /// </summary>
        /// <param name="issue">.</param>
        /// <param name="comment">The instance.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse DeleteComment (Issue issue, Comment comment)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "DELETE", "/Markup/Comment/" + comment.Instance.instanceId, null, null, false, false);
            }
        }

        /// <summary>
        /// Creates an attachment.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <param name="attachment">Attachment file.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse CreateAttachment (Issue issue, Attachment attachment)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequestWithString(string.Format(FORMS_REPOSITORY, issue.Project.ID), "POST", "/DynamicSchema/Attachment", attachment.AsJson(), null, false, false);
            }
        }

        /// <summary>
        /// Updates the attachment file.
        /// </summary>
        /// <param name="issue">.</param>
        /// <param name="attachment">.</param>
        /// <param name="fileContent">Content of the file.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse UpdateAttachmentFile (Issue issue, Attachment attachment, byte[] fileContent)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.PutRequestWithFile(string.Format(FORMS_REPOSITORY, issue.Project.ID), string.Format("/DynamicSchema/Attachment/{0}/$file", attachment.Instance.instanceId), attachment.Name, fileContent);
            }
        }

        /// <summary>
        /// Gets identity of a renderer that may be used to render a digital asset.
        /// </summary>
        /// <param name="project">Selected IRS Project.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetRenderer (IrsProject project)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", "/Connect/Renderer/1/$file", null, null, true, false);
            }
        }

        /// <summary>
        /// Gets the attachment file.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <param name="attachment">The attachment.</param>
        /// <param name="asImage"></param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetAttachmentFile (Issue issue, Attachment attachment, bool asImage = true)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "GET", string.Format("/DynamicSchema/Attachment/{0}/$file?", attachment.Instance.instanceId), null, null, true, asImage);
            }
        }

        /// <summary>
        /// Gets all attachments associated with issue.
        /// </summary>
        /// <param name="issue">IRS Issue</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetAttachmentByIssue (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "GET", string.Format("/DynamicSchema/Attachment?$filter={0}.$id+eq+'{1}'", issue.Instance.className, issue.Instance.instanceId), null, null, false, false);
            }
        }

        /// <summary>
        /// Deletes the attachment.
        /// </summary>
        /// <param name="issue">.</param>
        /// <param name="attachment">The attachment.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse  DeleteAttachment (Issue issue, Attachment attachment)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "DELETE", string.Format("/DynamicSchema/Attachment/{0}", attachment.Instance.instanceId), null, null, false, false);
            }
        }

        /// <summary>
        /// Gets the audit trail.
        /// </summary>
        /// <param name="issue">.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse  GetAuditTrail (Issue issue)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, issue.Project.ID), "GET", string.Format("/DynamicSchema/{0}/{1}?$select=*,AuditRecord.*", issue.Instance.className, issue.Instance.instanceId), null, null, false, false);
            }
        }

        /// <summary>
        /// Gets all Users associate with project.
        /// </summary>
        /// <param name="project">.</param>
        /// <returns>IsrResponse.</returns>
        public static IsrResponse GetUsersByProject(IrsProject project)
        {
            using (new ScopesLogger())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", "/Connect/ProjectMember", null, null, false, false);
            }
        }

        /// <summary>
        /// Sends request to get group list
        /// </summary>
        /// <param name="project"></param>
        /// <param name="groupId">Group ID want to get all child list from IRS</param>
        /// <returns>IsrResponse object</returns>
        public static IsrResponse  GetListGroups (IrsProject project, string groupId)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", "/Lists/ListTree/" + groupId, null, null, false, false);
            }
        }

        /// <summary>
        /// Sends request to get file from IRS to show
        /// </summary>
        /// <param name="project"></param>
        /// <param name="fileId">The File's ID want to get from IRS</param>
        /// <returns>IsrResponse object</returns>
        public static IsrResponse  GetFile (IrsProject project, string fileId)
        {
            using (new ScopesLogger ())
            {
                return ProviderUtils.SendRequest(string.Format(FORMS_REPOSITORY, project.ID), "GET", "/DynamicSchema/File/" + fileId + "/$file", null, null, true, false);
            }
        }
    }
}
