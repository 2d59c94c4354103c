/*
 * Caches one project's data from the issue service as background tasks: form definitions grouped
 * into issue classes, a workflow per class, issues per class (all, and from a given date) and
 * project members. The constructor starts every load without waiting, and the getters block on the
 * matching task's Result when read. The issue and workflow loads get their class list from
 * GetIssueClasses, which reads the form-definition task, so RequestFormDefinitions must have run
 * before them. Each Request* call replaces its task field, so later reads see the newest load.
 * Most load failures set FailedToLoad or leave a null or missing entry rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;

namespace IssuesProvider.IrsModel
{
    public class IrsProject
    {
        /// <summary>
        /// Starts the form definitions first, because the workflow and issue loads started next
        /// take their class list from that task.
        /// </summary>
        public IrsProject(string id)
        {
            _id = id;
            RequestFormDefinitions(true);
            RequestWorkflows(true);
            RequestIssues(true);
            
            
            DateTime date = DateTime.Now;
            date = date.ToUniversalTime();
            // The dated load covers the last 90 days in UTC. For example, at 12:00 UTC it requests
            // issues by 12:00 UTC 90 days earlier. That is far enough from now that
            // RequestIssuesByDate takes its dated path instead of falling back to RequestIssues.
            RequestIssuesByDate(date.AddDays(-90), true);

            // Users has no synchronous option, and reading Users blocks on this task. The lambda
            // has no catch, so a failed fetch surfaces from Users as an AggregateException.
            RequestUsers();

        }

        public List<IssueClass> IssueClasses { get; set; }

        /// <summary>
        /// Set from background tasks when a load fails. This class never resets it to false, so one
        /// failed load marks the whole project.
        /// </summary>
        public bool FailedToLoad { get; private set; }
        

        public void RequestFormDefinitions(bool asyncTask = true)
        {
            // Builds a map from each issue class to that class's forms, keyed by FormId. retVal is
            // declared outside the try, so a failure part way still returns the partial map and
            // sets FailedToLoad.
            _getFormDefinitions = Task.Factory.StartNew(() =>
                {

                    var retVal = new Dictionary<IssueClass, Dictionary<string, FormDefinition>>();

                    try
                    {
                        List<Instance> rawFormInstances = IrsClient.GetApprovedFormsDefinitionsForProject(this).Instances.instances;
                        List<FormDefinition> formDefs = rawFormInstances.Select((i) => i.FormDefinition).ToList<FormDefinition>();

                        foreach (var item in formDefs)
                        {

                            // A new IssueClass is built for each form, so grouping forms under one
                            // key relies on IssueClass's equality and hash code.
                            IssueClass currentCls = new IssueClass { ClassName = item.ClassName, Classification = item.Classification, DisplayName = item.ClassDisplayLabel };

                            Dictionary<string, FormDefinition> formWithClassification;
                            if (!retVal.TryGetValue(currentCls, out formWithClassification))
                            {
                                formWithClassification = new Dictionary<string, FormDefinition>();
                                retVal.Add(currentCls, formWithClassification);
                            }

                            // Forms that share a FormId within one class overwrite each other, and
                            // the last one wins.
                            formWithClassification[item.FormId] = item;

                        }
                    }
                    catch (Exception)
                    {
                        FailedToLoad = true;
                    }
                    return retVal;
                });



            // With asyncTask false the caller blocks here until the map is ready; otherwise
            // readers block later through Result.
            if (!asyncTask)
            {
                Task.WaitAll(_getFormDefinitions);
            }
        }

        /// <summary>
        /// Fetches one form definition synchronously and bypasses the cached map. Returns null
        /// unless the response is 200 OK with exactly one instance whose FormId equals formId. Sets
        /// FailedToLoad if the call throws.
        /// </summary>
        public Instance RequestFormDefinitionInst(string formId)
        {
            try
            {
                IsrResponse tmpResp = IrsClient.GetFormDefinition(this, formId);
                if (tmpResp.StatusCode == System.Net.HttpStatusCode.OK && tmpResp.Instances.Count() == 1)
                {
                    return tmpResp.Instances.FirstOrDefault((i) => i.FormDefinition.FormId == formId);
                }
            }
            catch (Exception)
            {
                FailedToLoad = true;
            }
            return null;
        }
        


        public string ID { get { return _id; } }

        /// <summary>
        /// Returns the cached issues for one class and loads them synchronously if no load has been
        /// started. Returns null when the class is absent from the map (its request was not OK) or
        /// when the whole load failed and left a null map.
        /// </summary>
        public IEnumerable<Issue> AllIssues(IssueClass issueClass)
        {
            try
            {
                if (_getAllIssues == null)
                {
                    RequestIssues(false);
                }

                return _getAllIssues.Result[issueClass];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public IEnumerable<Issue> AllIssuesByDate(IssueClass issueClass, DateTime preDate)
        {
            try
            {
                // The cached dated set is reused only while the requested date is within one whole
                // day of the cached date. For example, with a cache from 90 days ago, a request
                // for 89.5 days ago differs by 0.5 days, Days is 0, and nothing reloads.
                if (_getAllIssuesByDate == null || Math.Abs((preDate - _issuesByDateSince).Days) >= 1)
                {
                    RequestIssuesByDate(preDate, false);
                }

                return _getAllIssuesByDate.Result[issueClass];
            }
            catch (Exception)
            {
                // Any failure falls back to the full issue list. This includes a null map, a
                // missing class, or a preDate near now that RequestIssuesByDate sent to
                // RequestIssues without creating a dated task.
                return AllIssues(issueClass);
            }
        }

        public void RequestIssues(bool asyncTask = true)
        {
            _getAllIssues = Task.Factory.StartNew(() =>
            {

                try
                {
                    // One request per class runs in parallel, and all of them are awaited before
                    // any result is read, so one slow class delays the whole map.
                    List<IssueClass> issueClasses = GetIssueClasses();
                    Dictionary<IssueClass, Task<IsrResponse>> getIssueTasks = new Dictionary<IssueClass, Task<IsrResponse>>();

                    foreach (var cls in issueClasses)
                    {
                        getIssueTasks.Add(cls, Task.Factory.StartNew(() => 
                        {
                            return IrsClient.GetIssuesByProject(this, cls);
                        }));

                    }
                    Task[] tasksArr = getIssueTasks.Values.ToArray<Task<IsrResponse>>();
                    Task.WaitAll(tasksArr);

                    Dictionary<IssueClass, List<Issue>> retVal = new Dictionary<IssueClass, List<Issue>>();
                    foreach (var task in getIssueTasks)
                    {
                        // A class whose response is not 200 OK is logged as user-visible and left
                        // out of the map. Errors from the cast or the logging are swallowed, so
                        // one class cannot abort the others.
                        if (task.Value.Result.StatusCode != HttpStatusCode.OK)
                        {
                            try
                            {
                                ((IMessageProvider)ProviderUtils._sessionProvider).LogMessage(string.Format(LocalizedStrings.FailedToLoadIssuesForCategory_, task.Key.DisplayName, task.Value.Result.StatusCode), LogSeverity.Error, true);
                            }
                            catch
                            { }

                            continue;
                        }

                        // Keeps only instances that are issues of this class name and whose
                        // _Classification equals the class's Classification, then wraps each one
                        // as an Issue bound to this project.
                        retVal.Add(task.Key, task.Value.Result.InstancesWithRelatedInstance.Where((inst) => {
                            return inst.IsIssue(task.Key.ClassName) && string.Equals(inst.GetProp("_Classification").ToString(), task.Key.Classification);
                        }).Select((inst) =>
                        {
                            return inst.AsIssue(this);
                        }).ToList<Issue>() );
                    }

                    return retVal;
                }
                catch
                {
                    // Any other exception discards every class: the task yields null and
                    // FailedToLoad is set.
                    FailedToLoad = true;
                }
                return null;
            });
            if (!asyncTask)
            {
                Task.WaitAll(_getAllIssues);
            }
        }


        public void RequestIssuesByDate(DateTime preDate, bool asyncTask = true)
        {
            // When preDate is less than one whole day from now (TimeSpan.Days truncates), the
            // unfiltered load is used instead, and neither the dated task nor _issuesByDateSince
            // changes. For example, a preDate six hours ago gives Days 0.
            if (Math.Abs((preDate - DateTime.Now).Days) < 1)
            {
                RequestIssues(asyncTask);
                return;
            }

            // Recorded before the task starts, so AllIssuesByDate compares later requests against
            // the date of the load in flight.
            _issuesByDateSince = preDate;
            _getAllIssuesByDate = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Follows RequestIssues step for step, except that each per-class request
                    // carries preDate.
                    List<IssueClass> issueClasses = GetIssueClasses();
                    Dictionary<IssueClass, Task<IsrResponse>> getIssueTasks = new Dictionary<IssueClass, Task<IsrResponse>>();

                    foreach (var cls in issueClasses)
                    {
                        getIssueTasks.Add(cls, Task.Factory.StartNew(() =>
                        {
                            return IrsClient.GetIssuesByProjectAndDateTime(this, cls, preDate);
                        }));

                    }
                    Task[] tasksArr = getIssueTasks.Values.ToArray<Task<IsrResponse>>();
                    Task.WaitAll(tasksArr);

                    Dictionary<IssueClass, List<Issue>> retVal = new Dictionary<IssueClass, List<Issue>>();
                    foreach (var task in getIssueTasks)
                    {
                        if (task.Value.Result.StatusCode != HttpStatusCode.OK)
                        {
                            try
                            {
                                ((IMessageProvider)ProviderUtils._sessionProvider).LogMessage(string.Format(LocalizedStrings.FailedToLoadIssuesForCategory_, task.Key.DisplayName, task.Value.Result.StatusCode), LogSeverity.Error, true);
                            }
                            catch 
                            { }

                            continue;
                        }
                        retVal.Add(task.Key, task.Value.Result.InstancesWithRelatedInstance.Where((inst) => {
                            return inst.IsIssue(task.Key.ClassName) && string.Equals(inst.GetProp("_Classification").ToString(), task.Key.Classification);
                        }).Select((inst) =>
                        {
                            return inst.AsIssue(this);
                        }).ToList<Issue>());
                    }

                    return retVal;
                }
                catch
                {
                    FailedToLoad = true;
                }
                return null;
            });
            if (!asyncTask)
            {
                Task.WaitAll(_getAllIssuesByDate);
            }
        }


        private void RequestUsers()
        {
            _getUsers = Task.Factory.StartNew(() =>
            {
                List<Instance> rawUserInstances = IrsClient.GetUsersByProject(this).Instances.instances;
                List<ProjectMember> projectMembers = rawUserInstances.Select((i) => i.ProjectMember).ToList<ProjectMember>();
                return projectMembers;
            });
        }

        public void RequestWorkflows(bool asyncTask = true)
        {
            // Unlike the issue loads, a failure here yields an empty map and does not set
            // FailedToLoad, so GetWorkflowByClass returns null for the class instead of throwing.
            _getWorkflows = Task.Factory.StartNew(() =>
            {
                try
                {
                    List<IssueClass> issueClasses = GetIssueClasses();
                    Dictionary<IssueClass, Task<IsrResponse>> getWorkflowTasks = new Dictionary<IssueClass, Task<IsrResponse>>();

                    foreach (var cls in issueClasses)
                    {
                        getWorkflowTasks.Add(cls, Task.Factory.StartNew(() =>
                        {
                            return IrsClient.GetIssueWorkflow(this, cls);
                        }));

                    }
                    Task[] tasksArr = getWorkflowTasks.Values.ToArray<Task<IsrResponse>>();
                    Task.WaitAll(tasksArr);

                    Dictionary<IssueClass, Workflow> retVal = new Dictionary<IssueClass, Workflow>();
                    foreach (var task in getWorkflowTasks)
                    {
                        if (task.Value.Result.StatusCode != HttpStatusCode.OK)
                        {
                            try
                            {
                                ((IMessageProvider)ProviderUtils._sessionProvider).LogMessage("Failed to load workflow for category " + task.Key.DisplayName, LogSeverity.Error, true);
                            }
                            catch
                            { }

                            continue;
                        }
                        // Only the first instance of each response is used, and only when it is a
                        // workflow definition; classes without one are absent from the map.
                        if (task.Value.Result.Instances.Any() && task.Value.Result.Instances.instances[0].IsWorkflowDefinition)
                        {
                            retVal.Add(task.Key, task.Value.Result.Instances.instances[0].Workflow);
                        }
                    }

                    return retVal;
                }
                catch
                {
                    // no workflow is known for any class
                    return new Dictionary<IssueClass, Workflow>();
                }
            });
            if (!asyncTask)
            {
                Task.WaitAll(_getWorkflows);
            }

        }


        public List<IssueClass> GetIssueClasses()
        {
            // Result blocks until the form task finishes whatever its status. A null
            // _getFormDefinitions, meaning RequestFormDefinitions was never called, throws here.
            if (_getFormDefinitions.Status == TaskStatus.Running)
            {
                Task.WaitAll(_getFormDefinitions);
            }

            

            return _getFormDefinitions.Result.Select(x => { return x.Key; }).ToList<IssueClass>();
        }


        public Workflow GetWorkflowByClass(IssueClass issClass)
        {
            if (issClass == null)
            {
                return null;
            }
            Workflow retVal;
            // Blocks on the workflow task. A class with no loaded workflow gives null.
            if (_getWorkflows.Result.TryGetValue(issClass, out retVal))
            {
                return retVal;
            }
            return null;
        }


        public List<FormDefinition> GetFormDefinitionByClass(IssueClass issueClass)
        {
            if (issueClass == null)
            {
                return null;
            }
            // Flattens the forms of every class and filters on Classification alone, so forms from
            // other class names with the same Classification are included.
            var formsList = _getFormDefinitions.Result.Values.SelectMany(d => d.Values).Where(fd => fd.Classification == issueClass.Classification).ToList<FormDefinition>();

            // An empty result is reported as null rather than as an empty list.
            if (formsList.Count() == 0)
            {
                return null;
            }

            return formsList;
        }

        public List<ProjectMember> Users { get { return _getUsers.Result; } }

        public Issue CreateIssue(Issue newIssue)
        {
            // Prepares the issue's property values before sending it.
            newIssue.PreparePropValuesToSaveRequest(true);

            IsrResponse resp = IrsClient.CreateIssue(newIssue);

            // Only 201 Created counts as success. Any other status is logged without being
            // user-visible and yields null, and an exception from the logging itself is swallowed.
            if (resp.StatusCode != HttpStatusCode.Created)
            {
                try
                {
                    ((IMessageProvider)ProviderUtils._sessionProvider).LogMessage("Failed to create issue: " + resp.AsError.errorMessage, LogSeverity.Error, false);
                }
                catch (Exception ex)
                { ex.ToString(); }
                return null;
            }

            Instance createdInstance = resp.ChangedInstance.instanceAfterChange;
            // A created instance that is not an issue of the new issue's class name also yields
            // null.
            if (createdInstance.IsIssue(newIssue.Instance.className))
            {
                return createdInstance.AsIssue(this);
            }
            return null;
        }
        public Issue CreateIssue(string className, FormDefinition formDef, string subject, string model)
        {
            // Builds the Issue from the given values. Unlike the other overload, it skips the
            // prepare step and does no logging, and it returns null unless the status is 201
            // Created and the result is an issue of className.
            IsrResponse resp = IrsClient.CreateIssue(new Issue(className, formDef, subject, model, this));

            if (resp.StatusCode != HttpStatusCode.Created)
            {
                return null;
            }
            
            Instance createdInstance = resp.ChangedInstance.instanceAfterChange;
            if (createdInstance.IsIssue(className))
            {
                return createdInstance.AsIssue(this);
            }
            return null;
        }

        public bool DeleteIssue(Issue issue)
        {
            IsrResponse resp = IrsClient.DeleteIssue(issue);
            // True only for 200 OK; any other status, including other 2xx codes, counts as
            // failure.
            return (resp.StatusCode == HttpStatusCode.OK);
        }


        readonly string _id;


        /// <summary>
        /// Each task field is replaced by its Request* method, and readers block on whichever task
        /// is current.
        /// </summary>
        Task<Dictionary<IssueClass, List<Issue>>> _getAllIssues;
        Task<Dictionary<IssueClass, List<Issue>>> _getAllIssuesByDate;
        /// <summary>
        /// Date of the current dated load, set only on the dated path of RequestIssuesByDate.
        /// </summary>
        DateTime _issuesByDateSince;
        Task<Dictionary<IssueClass, Dictionary<string, FormDefinition>>> _getFormDefinitions;
        Task<List<ProjectMember>> _getUsers;
        Task<Dictionary<IssueClass, Workflow>> _getWorkflows;
    }

}
