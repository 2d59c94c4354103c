/*
 * Builds issue-model objects from JSON that JavaScriptSerializer turns into Instance objects, then
 * checks what each model reads from or writes to the instance's property bag. The models covered
 * are workflow states and transitions, form definitions, the JSON sent for new issues, comments
 * and attachments, the clean-up done before saving, grid rows, bounding boxes and audit records.
 * Single quotes in the test JSON are swapped for double quotes before parsing. An issue's workflow
 * is put in place by reflection through its private _workflowDef field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using IssuesProvider;
using IssuesProvider.IrsModel;
using Xunit;

namespace Tests.IssuesProvider
{
    public class ModelTests
    {
        /// <summary>
        /// Every single quote becomes a double quote, so test JSON can be written inside C# strings
        /// without escaping, but a literal apostrophe can't appear in it.
        /// </summary>
        internal static Instance Parse(string json) => new JavaScriptSerializer().Deserialize<Instance>(json.Replace('\'', '"'));

        /// <summary>
        /// Wraps the given properties JSON in an instance of class WorkflowDefinition.
        /// </summary>
        static Workflow MakeWorkflow(string props) => new Workflow(Parse("{'className':'WorkflowDefinition','properties':" + props + "}"));

        [Fact]
        public void WorkflowReadsStatesTransitionsAndStartTransitions()
        {
            // Notes given as the number 3 read as Required, and a state without EditableProperties
            // keeps null rather than an empty list.
            var wf = MakeWorkflow(@"{'StartStates':['Open'],
                'States':[{'Id':'1','Name':'Open','Closed':'false','EditableProperties':['_Subject','Priority']},{'Id':'2','Name':'Done','Closed':'true'}],
                'Transitions':[{'Start':'Open','End':['Done'],'SubmitDisplay':'Close','Notes':3}],
                'StartingTransitions':[{'End':['Open'],'SubmitDisplay':'Submit'}],
                'UninitializedState':{'Name':'New','EditableProperties':['_Subject']}}");

            Assert.Equal(new[] { "Open", "Done" }, wf.States.Select(s => s.Name));
            Assert.Equal(new[] { "_Subject", "Priority" }, wf.States[0].EditableProperties);
            Assert.Null(wf.States[1].EditableProperties);
            Assert.Equal("New", wf.UninitializedState.Name);
            var close = wf.Transitions.Single();
            Assert.Equal("Open", close.Start);
            Assert.Equal(new[] { "Done" }, close.End);
            Assert.Equal(TransitionNotesEnum.Required, close.Note);
            Assert.Equal("Submit", wf.StartTransitions.Single().SubmitDisplay);
        }

        [Fact]
        public void WorkflowWithoutStartTransitionsPredefinesOneToTheFirstStartState()
        {
            // A missing StartingTransitions key and an empty list both lead to one made-up
            // transition into the first start state, titled "Create as " plus its name, so "Draft"
            // gives "Create as Draft".
            foreach (var starting in new[] { "", ",'StartingTransitions':[]" })
            {
                var start = MakeWorkflow("{'StartStates':['Draft','Open']" + starting + "}").StartTransitions.Single();
                Assert.Equal("Create as Draft", start.SubmitDisplay);
                Assert.Equal(new[] { "Draft" }, start.End);
            }
            // With no StartStates nothing is made up; missing lists read as empty, while a missing
            // UninitializedState stays null.
            Assert.Empty(MakeWorkflow("{}").StartTransitions);
            Assert.Empty(MakeWorkflow("{}").States);
            Assert.Null(MakeWorkflow("{}").UninitializedState);
        }

        [Fact]
        public void TransitionReadsNotesAndValidPropertyAssignmentsOnly()
        {
            // Of the four assignment entries only Priority survives: the one whose Value is the
            // number 3, the one without Property and the bare string are all dropped.
            var t = MakeWorkflow(@"{'Transitions':[{'Start':'A','End':['B'],'Notes':2,'PropertyAssignments':[
                {'Property':'Priority','Value':'High'},{'Property':'Count','Value':3},{'Value':'x'},'text']},
                {'Start':'B','End':['A'],'Notes':'2'}]}").Transitions;

            // The number 2 reads as Optional, but the string "2" reads as None, and a transition
            // without assignments gets an empty list, not null.
            Assert.Equal(TransitionNotesEnum.Optional, t[0].Note);
            Assert.Equal(new[] { new KeyValuePair<string, string>("Priority", "High") }, t[0].PropAssigns);
            Assert.Equal(TransitionNotesEnum.None, t[1].Note);
            Assert.Empty(t[1].PropAssigns);
        }

        /// <summary>
        /// The definition JSON is stored as a string property, and its quotes become \' so that,
        /// after Parse swaps quote marks, they end up as escaped double quotes inside that string.
        /// </summary>
        static FormDefinition MakeForm(string definition = "{'Form':{'Width':640,'Height':480,'Name':'Main'}}") =>
            new FormDefinition(Parse("{'className':'FormDefinition','properties':{'Name':'Site issue','FormId':'form-1','ClassName':'CivilIssue','Classification':'Site','Discipline':'Issue','Status':'Approved','Definition':'" + definition.Replace("'", "\\'") + "'}}"));

        [Fact]
        public void FormDefinitionReadsItsJsonDefinitionAsXmlAndItsSize()
        {
            // Status "Approved" makes IsApproved true, and the definition is turned into XML under
            // a root element, with each JSON key as a child element and numbers written as text.
            var form = MakeForm();
            Assert.True(form.IsApproved);
            Assert.Equal(640, form.Form.Width);
            Assert.Equal(480, form.Form.Height);
            Assert.Equal("Main", form.DefinitionXml.SelectSingleNode("/root/Form/Name").InnerText);
            Assert.Equal("640", form.DefinitionXml.SelectSingleNode("/root/Form/Width").InnerText);
            // Non-ASCII text in the definition survives the JSON-to-XML conversion.
            Assert.Equal("Défaut", MakeForm("{'Form':{'Name':'Défaut'}}").DefinitionXml.SelectSingleNode("/root/Form/Name").InnerText);
        }

        [Fact]
        public void NewIssueJsonCarriesItsFieldsAndFormRelation()
        {
            // AsJson wraps the new issue under an "instance" key, which is read back here as plain
            // dictionaries.
            var issue = new Issue("CivilIssue", MakeForm(), "Crack", "model.dwg", null);
            var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(issue.AsJson());
            var inst = (Dictionary<string, object>)json["instance"];
            var props = (Dictionary<string, object>)inst["properties"];

            // A new issue is sent with changeState "new", the subject and container as _Subject
            // and _ContainerId, and the form's classification copied into _Classification.
            Assert.Equal("new", inst["changeState"]);
            Assert.Equal("CivilIssue", inst["className"]);
            Assert.Equal("Crack", props["_Subject"]);
            Assert.Equal("model.dwg", props["_ContainerId"]);
            Assert.Equal("Site", props["_Classification"]);
            // The only relationship is a forward FormData link to the form, named by its FormId,
            // as class Form of schema Forms_EC_Mapping.
            var rel = (Dictionary<string, object>)((object[])inst["relationshipInstances"]).Single();
            Assert.Equal("FormData", rel["className"]);
            Assert.Equal("forward", rel["direction"]);
            var form = (Dictionary<string, object>)rel["relatedInstance"];
            Assert.Equal("form-1", form["instanceId"]);
            Assert.Equal("Form", form["className"]);
            Assert.Equal("Forms_EC_Mapping", form["schemaName"]);
        }

        /// <summary>
        /// Gives every issue the id 7; when workflow JSON is given it is written straight into the
        /// private _workflowDef field, so renaming that field breaks these tests.
        /// </summary>
        static Issue MakeIssue(Dictionary<string, object> props, string workflow = null)
        {
            var issue = new Issue(new Instance { className = "CivilIssue", schemaName = "DynamicSchema", instanceId = "7", properties = props }, null);
            if (workflow != null)
                typeof(Issue).GetField("_workflowDef", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(issue, MakeWorkflow(workflow));
            return issue;
        }

        /// <summary>
        /// Holds one value of each kind the save step treats differently: a UTC date, lists under
        /// keys ending in _multi and starting with multi_, an empty string and a plain string.
        /// </summary>
        static Dictionary<string, object> SaveProps() => new Dictionary<string, object>
        {
            ["Due"] = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc),
            ["tags_multi"] = new ArrayList { "a", "b", 3 },
            ["multi_zones"] = new ArrayList { "z" },
            ["Note"] = "",
            ["_Subject"] = "Crack",
        };

        [Fact]
        public void SavingAnExistingIssueConvertsValuesAndKeepsNulls()
        {
            // An existing issue (false) is not limited by the uninitialized state's editable list,
            // so all five keys stay.
            var issue = MakeIssue(SaveProps(), "{'UninitializedState':{'EditableProperties':['_Subject']}}");
            issue.PreparePropValuesToSaveRequest(false);
            var p = issue.Instance.properties;

            // Dates become round-trip ISO 8601 text with seven fraction digits and a Z, multi
            // lists are joined with commas item by item as text, and an empty string turns into
            // null but keeps its key.
            Assert.Equal("2026-03-04T05:06:07.0000000Z", p["Due"]);
            Assert.Equal("a,b,3", p["tags_multi"]);
            Assert.Equal("z", p["multi_zones"]);
            Assert.True(p.ContainsKey("Note"));
            Assert.Null(p["Note"]);
            Assert.Equal(5, p.Count);
        }

        [Fact]
        public void SavingANewIssueDropsEmptyValuesAndWhatItsStateDoesNotAllow()
        {
            // Without a workflow, a new issue keeps every value except the empty Note.
            var noWorkflow = MakeIssue(SaveProps());
            noWorkflow.PreparePropValuesToSaveRequest(true);
            Assert.Equal(new[] { "Due", "tags_multi", "multi_zones", "_Subject" }, noWorkflow.Instance.properties.Keys);

            // A new issue that has no state yet is limited to the uninitialized state's
            // EditableProperties; after SetState it is limited to that state's list.
            var workflow = "{'States':[{'Name':'Open','EditableProperties':['Status','Due']}],'UninitializedState':{'EditableProperties':['_Subject','tags_multi']}}";
            var uninitialized = MakeIssue(SaveProps(), workflow);
            uninitialized.PreparePropValuesToSaveRequest(true);
            Assert.Equal(new[] { "tags_multi", "_Subject" }, uninitialized.Instance.properties.Keys);

            var open = MakeIssue(SaveProps(), workflow);
            open.SetState("Open");
            open.PreparePropValuesToSaveRequest(true);
            // Status is not in SaveProps, yet it is kept once the state is set, and the Open
            // state's list allows it.
            Assert.Equal(new[] { "Due", "Status" }, open.Instance.properties.Keys);

            // An uninitialized state without an EditableProperties list restricts nothing, so only
            // the empty Note is dropped and four keys are left.
            var noEditable = MakeIssue(SaveProps(), "{'UninitializedState':{'Name':'New'}}");
            noEditable.PreparePropValuesToSaveRequest(true);
            Assert.Equal(4, noEditable.Instance.properties.Count);
        }

        [Fact]
        public void GridItemsAreTheRowsOfListPropertiesThatAreNotMultiValues()
        {
            // Only Defects supplies rows: x__multi, multi_y and z_multi are treated as multi
            // values, and _AssignedUsers is passed over too.
            var issue = MakeIssue(Parse(@"{'properties':{'_Subject':'s','Defects':[{'id':'r1','Size':2},{'id':'r2'}],
                'x__multi':[{'id':'m'}],'multi_y':['a'],'z_multi':['b','c'],'_AssignedUsers':[{'id':'u'}]}}").properties);

            // Each row takes its id as instanceId and the list's key as className, and
            // GridItemsClass gives that key.
            var rows = issue.GetGridItems();
            Assert.Equal(new[] { "r1", "r2" }, rows.Select(r => r.instanceId));
            Assert.All(rows, r => Assert.Equal("Defects", r.className));
            Assert.Equal("Defects", issue.GridItemsClass);
            // The render list holds the issue's own instance first (id 7), then its rows in list
            // order.
            var list = (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(issue.AsJsonListForRender()))["instances"];
            Assert.Equal(new[] { "7", "r1", "r2" }, list.Select(i => ((Dictionary<string, object>)i)["instanceId"]));
            // An issue without any grid list has a null GridItemsClass.
            Assert.Null(MakeIssue(new Dictionary<string, object>()).GridItemsClass);
        }

        [Fact]
        public void AssignedUsersTakeOnlyListValues()
        {
            var issue = MakeIssue(new Dictionary<string, object>());
            // A lowercased key is still treated as _AssignedUsers, so the match ignores case, and
            // that property accepts only lists or arrays; other properties accept plain strings.
            Assert.False(issue.ValidatePropValueType("_assignedusers", "Ann"));
            Assert.True(issue.ValidatePropValueType("_AssignedUsers", new ArrayList { "Ann" }));
            Assert.True(issue.ValidatePropValueType("_AssignedUsers", new[] { "Ann" }));
            Assert.True(issue.ValidatePropValueType("Priority", "High"));
        }

        [Fact]
        public void IssueClassesAreEqualByClassNameAndClassification()
        {
            // DisplayName takes no part in equality or hashing, so a class with another display
            // name still finds the dictionary entry, while a different ClassName or Classification
            // does not match.
            var site = new IssueClass { ClassName = "CivilIssue", Classification = "Site", DisplayName = "Site" };
            var categories = new Dictionary<IssueClass, int> { [site] = 1 };
            Assert.True(categories.ContainsKey(new IssueClass { ClassName = "CivilIssue", Classification = "Site", DisplayName = "Site" }));
            Assert.True(categories.ContainsKey(new IssueClass { ClassName = "CivilIssue", Classification = "Site", DisplayName = "Site issue" }));
            Assert.False(site.Equals(new IssueClass { ClassName = "CivilIssue", Classification = "Office", DisplayName = "Site" }));
            Assert.False(site.Equals(new IssueClass { ClassName = "Other", Classification = "Site", DisplayName = "Site" }));
        }

        [Fact]
        public void BoundingBoxPointsAreNotSetUntilWrittenAndRoundTrip()
        {
            var issue = MakeIssue(new Dictionary<string, object>());
            // A point that was never written reads as Point3D.NotSet, both through MinPoint and
            // through the Cube.
            Assert.Equal(Point3D.NotSet, issue.MinPoint);
            Assert.Equal(Point3D.NotSet, issue.Cube.Max);

            // Setting Cube writes both corners into the properties, and after a JSON round trip a
            // fresh issue reads the same points back.
            issue.Cube = new Cube { Min = new Point3D { X = 1, Y = 2, Z = 3 }, Max = new Point3D { X = 4, Y = 5, Z = 6 } };
            var reread = MakeIssue(Parse(new JavaScriptSerializer().Serialize(issue.Instance)).properties);
            Assert.Equal(new Point3D { X = 1, Y = 2, Z = 3 }, reread.MinPoint);
            Assert.Equal(new Point3D { X = 4, Y = 5, Z = 6 }, reread.MaxPoint);
        }

        [Fact]
        public void AuditRecordReadsItsChangesAndDate()
        {
            // Each entry in Values becomes one change, and the RecordDate text without a time zone
            // is read with its date and time unchanged.
            var inst = Parse(@"{'className':'AuditRecord','properties':{'RecordBy':'Ann','Action':'Update','RecordDate':'2026-01-02T03:04:05',
                'Values':[{'Property':'Status','OldValue':'Open','NewValue':'Closed'}]}}");
            var record = inst.AuditRecord;
            var change = record.Changes.Single();
            Assert.Equal(("Status", "Open", "Closed"), (change.Property, change.OldValue, change.NewValue));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), record.RecordDate);
            Assert.Equal("Update", record.Action);
            // A custom action name replaces Action, while an empty one leaves the recorded Action
            // in place.
            Assert.Equal("Created", new CustomActionAuditRecord(inst, "Created").Action);
            Assert.Equal("Update", new CustomActionAuditRecord(inst, "").Action);

            // Values that is not a list gives no changes, and a missing RecordDate reads as
            // DateTime.MinValue.
            var empty = new AuditRecord(Parse("{'properties':{'Values':5}}"));
            Assert.Empty(empty.Changes);
            Assert.Equal(DateTime.MinValue, empty.RecordDate);
        }

        /// <summary>
        /// Serializes the adapter and returns the dictionary under its "instance" key.
        /// </summary>
        static Dictionary<string, object> JsonInstance(BaseInstanceAdapter adapter) =>
            (Dictionary<string, object>)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(adapter.AsJson()))["instance"];

        [Fact]
        public void NewCommentAndAttachmentPointBackToTheirIssue()
        {
            var issue = MakeIssue(new Dictionary<string, object>());

            // A comment is a _Comment holding its Text, linked forward through _InstanceComments
            // to the issue with id 7.
            var comment = JsonInstance(new Comment(issue, "Looks fine"));
            Assert.Equal("_Comment", comment["className"]);
            Assert.Equal("Looks fine", ((Dictionary<string, object>)comment["properties"])["Text"]);
            var crel = (Dictionary<string, object>)((object[])comment["relationshipInstances"]).Single();
            Assert.Equal(("_InstanceComments", "forward"), (crel["className"], crel["direction"]));
            Assert.Equal("7", ((Dictionary<string, object>)crel["relatedInstance"])["instanceId"]);

            // An attachment instead links backward through BaseAttachment to the issue.
            var attachment = JsonInstance(new Attachment(issue, "photo.png", "North wall", "photo1"));
            var aprops = (Dictionary<string, object>)attachment["properties"];
            Assert.Equal(("Attachment", "photo.png", "North wall", "photo1"), (attachment["className"], aprops["Name"], aprops["Caption"], aprops["Binding"]));
            var arel = (Dictionary<string, object>)((object[])attachment["relationshipInstances"]).Single();
            Assert.Equal(("BaseAttachment", "backward"), (arel["className"], arel["direction"]));
            Assert.Equal("CivilIssue", ((Dictionary<string, object>)arel["relatedInstance"])["className"]);
            // The Binding key is written only when a binding is given.
            Assert.False(((Dictionary<string, object>)JsonInstance(new Attachment(issue, "a.txt"))["properties"]).ContainsKey("Binding"));
        }
    }
}
