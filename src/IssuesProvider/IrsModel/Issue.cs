/*
 * Wraps one server-side issue record (a property dictionary plus relationships) and brings in its
 * attachments, comments, audit trail, form definition and workflow through IrsClient and the
 * owning project. Attachments, comments, form definition and workflow are fetched on first read
 * and cached, and the comment cache is reset to null after each comment change so the next read
 * goes back to the server. Before a save, PreparePropValuesToSaveRequest rewrites the property
 * dictionary: dates and multi-value lists become strings, empty strings become nulls, and for new
 * issues properties the workflow state does not allow are dropped. Array-valued properties that
 * are not multi-value or assigned-user fields are treated as grid rows and serialized after the
 * issue itself for rendering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using static IssuesProvider.ProviderUtils;

namespace IssuesProvider.IrsModel
{
	public class Issue : BaseInstanceAdapter
	{
		private readonly IrsProject _project;
		/// <summary>
		/// Id of the related Form instance; used by FormDefinition to pick a form when the issue
		/// class has more than one.
		/// </summary>
		private readonly string _formId;
		/// <summary>
		/// Null means not yet loaded; the getter fetches from the server on the next read.
		/// </summary>
		private List<Attachment> _attachments;
		private List<Comment> _comments;
		private FormDefinition _formDefinition;
		private Workflow _workflowDef;

		public Issue(Instance instance, IrsProject project)
		{
			_instance = instance;
			_project = project;
			// Only the first relationship is used; with no relationships _formId stays null.
			if (instance is InstanceWithRelatedInstance instanceWithRelations && instanceWithRelations.relationshipInstances.Any())
				_formId = instanceWithRelations.relationshipInstances.First().relatedInstance.instanceId;
		}

		public Issue(string className, FormDefinition formdef, string subject, string model, IrsProject project)
		{
			_project = project;
			_formId = formdef.FormId;
			// The forward FormData relation to the Form moniker links the new issue to the chosen
			// form on creation.
			_instance = new NewInstanceWithRelations
			{
				className = className,
				schemaName = "DynamicSchema",
				changeState = "new",
				
				properties = new Dictionary<string, dynamic>
				{
					{"_Classification", formdef.Classification},
					{"_Discipline", formdef.Discipline },
					{"_ContainerId", model},
					{"_Subject", subject },
				},
				relationshipInstances = new List<Relation>
				{
				   new Relation
				   {
					   className = "FormData",
					   schemaName = "DynamicSchema",
					   direction = "forward",
					   relatedInstance = new InstanceMoniker
					   {
						   className = "Form",
						   instanceId = formdef.FormId,
						   schemaName = "Forms_EC_Mapping",
					   }
				   }
				}
			};
		}

		public IrsProject Project => _project;

		public IEnumerable<Attachment> Attachments
		{
			get
			{
				if (_attachments == null)
				{
					// Only instances flagged as attachments are kept; the result is cached for
					// later reads.
					var atts = IrsClient.GetAttachmentByIssue(this);
					_attachments = atts.Instances
						.Where(at => at.IsAttachment)
						.Select((Instance at) => at.Attachment(this))
						.ToList();
				}
				return _attachments;
			}
		}

		public IEnumerable<Comment> Comments
		{
			get
			{
				if (_comments == null)
				{
					var comments = IrsClient.GetCommentByIssue(this);
					// Comments are the related instances of the first returned instance's
					// relationships that are flagged as comments.
					_comments = comments.InstancesWithRelatedInstance.instances.First().relationshipInstances
						.Where(at => at.relatedInstance.IsComment)
						.Select(at => at.relatedInstance.Comment)
						.ToList();
				}

				return _comments;
			}
		}

		public IEnumerable<AuditRecord> AuditRecords
		{
			get
			{
				// Not cached: every read makes a new request.
				var response = IrsClient.GetAuditTrail(this);
				// A null or empty instance list gives an empty list rather than an error.
				if (response.InstancesWithRelatedInstance.instances==null||!response.InstancesWithRelatedInstance.instances.Any())
					return new List<AuditRecord>();

				var record = response.InstancesWithRelatedInstance.instances.First();
				return record.relationshipInstances.Where(at => at.relatedInstance.IsAuditRecord)
					.Select(at => at.relatedInstance.AuditRecord)
					.ToList();
			}
			
		}

		public bool AddComment(string text)
		{
			var comment = new Comment(this, text);
			var response = IrsClient.CreateComment(this, comment);
			// The cache is cleared even when the request fails, so the next read reflects the
			// server state.
			_comments = null;
			return response.StatusCode == HttpStatusCode.OK;
		}

		public bool AddWorkflowComment(string text, Transition stTrans)
		{
			if (stTrans == null)
				return false;

			// Uses the transition's start state and its first end state.
			var comment = new WorkflowComment(stTrans.Start, stTrans.End[0], text, _instance.schemaName);
			// Only the local instance is changed here; nothing is sent to the server and the
			// method returns true without one.
			var instance = InstanceWithRelations.FromInstance(_instance);
			instance.relationshipInstances.Add(new Relation
			{
				className = "_InstanceComments",
				schemaName = _instance.schemaName,
				direction = "backward",
				relatedInstance = comment.Instance
			});
			_instance = instance;

			_comments = null;
			return true;
		}

		public Attachment AddAttachment(string name, string caption, byte[] attachmentData, string binding)
		{
			var newAttachment = new Attachment(this, name, caption, binding);

			var response = IrsClient.CreateAttachment(this, newAttachment);
			// Any status other than Created counts as failure; the server's errorMessage value is
			// logged and a message box is shown, both on the application dispatcher thread.
			if (response.StatusCode != HttpStatusCode.Created)
			{
				Dictionary<string, string> responseRes = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(response.ResponseString.Result);

				CurrentApp.Dispatcher.Invoke(() =>
				{
					_sessionProvider.LogMessage(LocalizedStrings.FailedToCreateAttachmentMessage + responseRes["errorMessage"], LogSeverity.Error);
					IrsClient.MsgProvider.MsgBox(LocalizedStrings.FailedToCreateAttachmentMessage, LocalizedStrings.FileUpload_Upload_Attachment, MessageBoxButton.OK, MessageBoxImage.Error);
				});

				return null;
			}


			// Creation returns the new record; the file bytes are uploaded afterwards in a
			// separate call against that record.
			var changedInstance = response.ChangedInstance;
			if (changedInstance.instanceAfterChange.IsAttachment)
			{
				var updatedAttachment = new Attachment(this, changedInstance.instanceAfterChange);

				IrsClient.UpdateAttachmentFile(this, updatedAttachment, attachmentData);

				// If the attachment list was never loaded, nothing is added here; the later lazy
				// load fetches it from the server.
				_attachments?.Add(updatedAttachment);
				return updatedAttachment;
			}

			return null;
		}

		public Attachment AddAttachment(string name, string caption, byte[] attachmentData)
		{
			// Passes a null binding.
			return AddAttachment(name, caption, attachmentData, null);
		}

		public bool RemoveAttachment(Attachment attachment)
		{
			var response = IrsClient.DeleteAttachment(this, attachment);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				// The cached list is only changed when the server confirms the delete.
				_attachments?.Remove(attachment);
			}

			return response.StatusCode == HttpStatusCode.OK;
		}

		public bool RemoveComment(Comment comment)
		{
			var response = IrsClient.DeleteComment(this, comment);
			// Cleared regardless of outcome so the next read refetches.
			_comments = null;
			return response.StatusCode == HttpStatusCode.OK;
		}

		public FormDefinition FormDefinition
		{
			get
			{
				if (_formDefinition == null)
				{
					// The issue class is found by matching the _Classification property, not the
					// class name.
					var issueClass = _project.GetIssueClasses()
						.FirstOrDefault(c => string.Equals(_instance.GetProp("_Classification").ToString(), c.Classification));
					var allFormDefs = _project.GetFormDefinitionByClass(issueClass);
					// With exactly one form definition it is used whatever _formId is; otherwise
					// the one matching _formId is chosen.
					_formDefinition = allFormDefs.Count == 1 ? allFormDefs.First() : allFormDefs.FirstOrDefault((FormDefinition fd) => fd.FormId == _formId);
					if (_formDefinition == null)
					{
						// Fallback order: first approved definition, then first of any kind, and a
						// warning is logged. Example: three definitions, none matching _formId,
						// the second approved, so the second is used. If all are missing the field
						// stays null and the next read tries again.
						_formDefinition = allFormDefs.FirstOrDefault((FormDefinition fd) => fd.IsApproved);
						if (_formDefinition == null)
						{
							_formDefinition = allFormDefs.FirstOrDefault();
						}
						CurrentApp.Dispatcher.Invoke(() =>
						{
							_sessionProvider.LogMessage(string.Format(LocalizedStrings.FailedToGetNativeFormForIssue_0_, _instance.properties["_IdNumber"],
								issueClass.DisplayName), LogSeverity.Warning, true);
						});
					}
				}

				return _formDefinition;
			}
		}

		public Workflow WorkflowDefinition
		{
			get
			{
				// Cached only once non-null; a null lookup is repeated on every read.
				if (_workflowDef != null)
					return _workflowDef;

				// Matches the issue class by class name, unlike FormDefinition, which matches by
				// classification.
				var issueClass = _project.GetIssueClasses().FirstOrDefault(c => c.ClassName == _instance.className);
				_workflowDef = _project.GetWorkflowByClass(issueClass);
				return _workflowDef;
			}
		}

		public void SetState(string stateName)
		{
			// Changes only the local property; it reaches the server with a later save.
			_instance.properties["Status"] = stateName;
		}

		public string Subject
		{
			get
			{
				// A missing key or a non-string value yields null.
				_instance.properties.TryGetValue("_Subject", out object subject);
				return subject as string;
			}
			set
			{
				_instance.properties["_Subject"] = value;
			}
		}

		public string ModelName
		{
			get
			{
				_instance.properties.TryGetValue("_ContainerId", out object model);
				return model as string;
			}
			set
			{
				_instance.properties["_ContainerId"] = value;
			}
		}

		public bool ValidatePropValueType(string propName, object propValue)
		{
			// Only _AssignedUsers is checked (case-insensitively) and must be an array or
			// ArrayList; every other property passes.
			if (propName.Equals("_AssignedUsers", StringComparison.OrdinalIgnoreCase))
			{
				return (propValue is Array || propValue is ArrayList);
			}

			return true;
		}

		internal void PreparePropValuesToSaveRequest(bool isNew)
		{
			// Order matters: conversions run before empty strings become nulls, and the editable
			// filter runs last. The filter reads the _workflowDef field, so it only acts if
			// WorkflowDefinition was read earlier.
			ConvertDatesToString();
			ConvertMultToString();
			EmptyStringsToNulls(isNew);

			ValidateEditableProps(isNew);
		}

		private void ConvertDatesToString()
		{
			// Iterates over a copy so entries can be replaced during the loop.
			foreach (KeyValuePair<string, dynamic> prop in Instance.properties.ToList())
			{
				if (prop.Value is DateTime)
				{
					// The "o" format is the round-trip ISO 8601 form.
					Instance.properties[prop.Key] = ((DateTime)(prop.Value)).ToString("o");
				}
			}
		}

		/// <summary>
		/// Multiple-value fields must be passed as a single comma-separated string
		/// </summary>
		private void ConvertMultToString()
		{
			foreach (KeyValuePair<string, dynamic> prop in Instance.properties.ToList())
			{
				// Example: an ArrayList holding "a", "b", "c" becomes "a,b,c"; an empty list
				// becomes an empty string, which the next step turns into null.
				if (prop.Key.EndsWith("_multi") || prop.Key.StartsWith("multi_"))
				{
					if (prop.Value is ArrayList)
					{
						string val = "";
						bool first = true;
						foreach (var element in prop.Value as ArrayList)
						{
							if (!first)
								val += ",";
							val += element.ToString();
							first = false;
						}

						Instance.properties[prop.Key] = val;
					}
				}
			}
		}

		/// <summary>
		/// Savvion returns "" for null fields, but requires null for editing, so we convert "" -> null
		/// </summary>
		private void EmptyStringsToNulls(bool isNew)
		{
			foreach (KeyValuePair<String, dynamic> prop in Instance.properties.ToList())
			{
				if (prop.Value as string == string.Empty)
				{
					Instance.properties[prop.Key] = null;
				}

				// For new issues null values are removed entirely; for existing issues they stay
				// as explicit nulls.
				if (isNew && Instance.properties[prop.Key] == null)
				{
					Instance.properties.Remove(prop.Key);
				}
			}
		}

		private void ValidateEditableProps(bool isNew)
		{
			// Only applies when creating an issue.
			if (isNew && _workflowDef != null)
			{
				// A missing Status is looked up as an empty name; an unmatched name falls back to
				// the uninitialized state.
				string currentState = _instance.properties.ContainsKey("Status") ? _instance.properties["Status"] as string : string.Empty;
				var state = _workflowDef.States.FirstOrDefault(s => s.Name == currentState) ?? _workflowDef.UninitializedState;
				if (state == null || state.EditableProperties == null || !state.EditableProperties.Any())
				{
					return; //If we can't parse current state editable props, then better to send something than nothing
				}
				
				//It is necessary to remove all non-editable properties, as Savvion just ignore them while Selrolio wants to set default values for them causing error in create issue, if we pass some non-editable props with default value(e.g. Priority field)
				foreach (KeyValuePair<String, dynamic> prop in Instance.properties.ToList())
				{
					if (!state.EditableProperties.Contains(prop.Key))
					{
						Instance.properties.Remove(prop.Key);
					}
				}
			}
		}

		public bool UpdateServerCopy()
		{
			// Prepared as an existing issue, so nulls are kept and no editable filtering happens.
			PreparePropValuesToSaveRequest(false);
			var response = IrsClient.UpdateIssue(this);
			if(response.StatusCode != HttpStatusCode.OK)
			{
				// An exception while reading the error body is caught, so the method still returns
				// false.
				try
				{
					_sessionProvider.LogMessage("Failed to update issue: " + response.AsError.errorMessage, LogSeverity.Error);
				}
				catch(Exception ex)
				{
					ex.ToString();
				}
			}
			return response.StatusCode == HttpStatusCode.OK;
		}

		public bool Reload()
		{
			var response = IrsClient.GetIssue(this);
			// Requires exactly one returned instance; cached attachments, comments and definitions
			// are not cleared.
			if (response.StatusCode == HttpStatusCode.OK && response.Instances.Count() == 1)
			{
				_instance = response.Instances.First();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Expects x, y and z keys; a missing key throws.
		/// </summary>
		private Point3D ToPoint(Dictionary<string, dynamic> point)
		{
			return new Point3D
			{
				X = Convert.ToDouble(point["x"]),
				Y = Convert.ToDouble(point["y"]),
				Z = Convert.ToDouble(point["z"])
			};
		}

		private Dictionary<string, dynamic> FromPoint(Point3D point)
		{
			return new Dictionary<string, dynamic>
			{
				["x"] = point.X,
				["y"] = point.Y,
				["z"] = point.Z
			};
		}

		public Point3D MinPoint
		{
			get
			{
				// A missing bounding-box property gives Point3D.NotSet.
				if (!_instance.properties.ContainsKey("BBoxLowElement"))
					return Point3D.NotSet;
				return ToPoint(_instance.properties["BBoxLowElement"] as Dictionary<string, dynamic>);
			}
			set
			{
				_instance.properties["BBoxLowElement"] = FromPoint(value);
			}
		}

		public Point3D MaxPoint
		{
			get
			{
				if (!_instance.properties.ContainsKey("BBoxHighElement"))
					return Point3D.NotSet;
				return ToPoint(_instance.properties["BBoxHighElement"] as Dictionary<string, dynamic>);
			}
			set
			{
				_instance.properties["BBoxHighElement"] = FromPoint(value);
			}
		}

		/// <summary>
		/// The getter builds a new Cube from both points on each read; the setter writes both
		/// properties.
		/// </summary>
		public Cube Cube
		{
			get
			{
				return new Cube()
				{
					Min = MinPoint,
					Max = MaxPoint
				};
			}
			set
			{
				MinPoint = value.Min;
				MaxPoint = value.Max;
			}
		}

		public string GridItemsClass
		{
			get
			{
				// Class of the first grid row, or null when the issue has none.
				Instance gridIssue = GetGridItems().FirstOrDefault();
				if(gridIssue != null)
				{
					return gridIssue.className;
				}

				return null;
			}
		}

		public List<Instance> GetGridItems()
		{
			var result = new List<Instance>();
			// Each element of a qualifying ArrayList property becomes an instance whose class name
			// is the property key. Example: a property "Rooms" holding two dictionaries yields two
			// "Rooms" instances.
			foreach (var prop in _instance.properties.Where((KeyValuePair<string, dynamic> p) => p.Value is ArrayList))
			{
				foreach (var val in prop.Value as ArrayList)
				{
					if (!prop.Key.EndsWith("_multi") &&
						!prop.Key.StartsWith("multi_") &&
						!prop.Key.StartsWith("_AssignedUsers", StringComparison.OrdinalIgnoreCase))
					{
						var valDictionary = val as Dictionary<string, dynamic>;
						var instance = Instance.FromPropertiesWithId(prop.Key, Instance.schemaName, valDictionary);
						result.Add(instance);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The Selrolio API expects a serialized list of instances: First the main instance (this instance)
		/// and then the _MapToGridItem instances.
		/// </summary>
		/// <returns>A JSON string representing a list of instances</returns>
		public string AsJsonListForRender()
		{
			var jsSerializer = new JavaScriptSerializer();
			// The main instance must come first, followed by the grid rows.
			var instances = new List<Instance> { _instance };
			instances.AddRange(GetGridItems());

			return jsSerializer.Serialize(new InstanceListWrapper
			{
				instances = new InstanceList
				{
					instances = instances
				}
			});
		}
	}
}
