/*
 * Checks the indicator classes and the extension methods that read and write an issue's indicator,
 * then runs the drawing command observer against a drawing opened from a temporary DMS repository.
 * GetIndicator chooses its text from _ItemId or _ElementId, and SetIndicator writes _ItemId. For
 * the create command, InitialiseParameter fills a new issue's indicator from the drawing's path,
 * current selection and Model layout.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using IssuesPresentation;
using IssuesPresentation.Utils;
using IssuesProvider;
using IssuesProvider.IrsModel;
using IssuesResolution;
using Xunit;
using AcadIndicator = IssuesResolution.ACADIssueIndicator;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ModelIndicator = IssuesResolution.ModelIssueIndicator;

namespace Tests.IssuesResolution
{
    /// <summary>
    /// Joins the DMS collection, so these tests never run at the same time as other tests that set
    /// the process-wide DMS variables.
    /// </summary>
    [Collection("DMS")]
    public class IssueExtensionsTests
    {
        /// <summary>An issue's row without the list, whose context menu needs the panel</summary>
        internal class IssueRow : IssueViewModel
        {
            public IssueRow(Issue issue) : base(issue, null) { }
            /// <summary>
            /// Does nothing, so the row never builds a context menu.
            /// </summary>
            protected override void UpdateContextMenu() { }
        }

        static Issue MakeIssue(Dictionary<string, object> props) =>
            new Issue(new Instance { className = "CivilIssue", schemaName = "DynamicSchema", properties = props }, null);

        [Fact]
        public void AcadIndicatorParsesAndWritesItsText()
        {
            // ToString gives back the parsed text unchanged, with the parameters in their original
            // order.
            var acad = new AcadIndicator("/ACAD?FileName=plan.dwg&Location=L1&LayoutId=2F&ElementId=1A;2B");
            Assert.Equal(("/ACAD", "plan.dwg", "L1", "2F"), (acad.Type, acad.FileName, acad.Location, acad.LayoutId));
            Assert.Equal(new[] { "1A", "2B" }, acad.ElementId);
            Assert.Equal("/ACAD?FileName=plan.dwg&Location=L1&LayoutId=2F&ElementId=1A;2B", acad.ToString());

            // '<' and '>' in the file name are written as entities, and the unset Location is left
            // out.
            var made = new AcadIndicator { FileName = "a<b>.dwg", LayoutId = "22", ElementId = new List<string> { "3" } };
            Assert.Equal("/ACAD?FileName=a&lt;b&gt;.dwg&LayoutId=22&ElementId=3", made.ToString());
            Assert.Empty(new AcadIndicator("/ACAD?FileName=f").ElementId);
            Assert.Null(new AcadIndicator("/ACAD?FileName=f").Location);
        }

        [Fact]
        public void ModelIndicatorReadsSpaceSeparatedElementIds()
        {
            // The ids come from ElementIds, split on spaces; the 9 in the ElementId parameter is
            // not read.
            var model = new ModelIndicator("/iModel?ElementIds=0x1 0x2&ElementId=9&modelId=m&modelName=Site&BridgeType=Civil");
            Assert.Equal(new[] { "0x1", "0x2" }, model.ElementId);
            Assert.Equal(("m", "Site", "Civil"), (model.ModelId, model.ModelName, model.BridgeType));
            model.ElementId = new List<string> { "a", "b" };
            Assert.Equal("a b", model.Params["ElementIds"]);
            // Is looks only at the kind before '?', so "/iModel" counts whatever parameters
            // follow.
            Assert.True(ModelIndicator.Is("/iModel?x=1"));
            Assert.False(ModelIndicator.Is("/ACAD?x=1"));
            Assert.False(AcadIndicator.Is("/iModel?x=1"));
        }

        [Fact]
        public void GetIndicatorPrefersTheItemIdAndFallsBackToTheElementId()
        {
            // When both properties are set, _ItemId decides, and its ACAD text gives an ACAD
            // indicator.
            var both = MakeIssue(new Dictionary<string, object> { ["_ItemId"] = "/ACAD?FileName=a.dwg", ["_ElementId"] = "/iModel?ElementIds=1" });
            Assert.IsType<AcadIndicator>(both.GetIndicator());

            // A Revit _ItemId is not taken; the _ElementId text gives a model indicator with both
            // ids.
            var model = MakeIssue(new Dictionary<string, object> { ["_ItemId"] = "/Revit?ElementId=1", ["_ElementId"] = "/iModel?ElementIds=1 2" });
            Assert.Equal(new[] { "1", "2" }, Assert.IsType<ModelIndicator>(model.GetIndicator()).ElementId);

            // An empty _ItemId gives null without trying _ElementId, even when that holds an ACAD
            // text; an issue with no properties also gives null.
            Assert.Null(MakeIssue(new Dictionary<string, object> { ["_ItemId"] = "", ["_ElementId"] = "/ACAD?FileName=a" }).GetIndicator());
            Assert.Null(MakeIssue(new Dictionary<string, object>()).GetIndicator());
        }

        [Fact]
        public void SetIndicatorRoundTrips()
        {
            var issue = MakeIssue(new Dictionary<string, object>());
            // SetIndicator stores the indicator's text in _ItemId, and GetIndicator parses it back
            // with every field intact.
            issue.SetIndicator(new AcadIndicator { FileName = "plan.dwg", LayoutId = "1F", Location = "id", ElementId = new List<string> { "4", "5" } });
            Assert.Equal("/ACAD?FileName=plan.dwg&LayoutId=1F&Location=id&ElementId=4;5", issue.Instance.properties["_ItemId"]);
            var back = Assert.IsType<AcadIndicator>(issue.GetIndicator());
            Assert.Equal(("plan.dwg", "1F", "id"), (back.FileName, back.LayoutId, back.Location));
            Assert.Equal(new[] { "4", "5" }, back.ElementId);

            // A path with '\', '&', '=', '<' and '>', and a location containing "&#", must survive
            // escaping and parsing unchanged.
            issue.SetIndicator(new AcadIndicator { FileName = @"C:\R&D\a=b <1>.dwg", Location = "id&#1", LayoutId = "1F" });
            back = Assert.IsType<AcadIndicator>(issue.GetIndicator());
            Assert.Equal((@"C:\R&D\a=b <1>.dwg", "id&#1", "1F"), (back.FileName, back.Location, back.LayoutId));
        }

        [Fact]
        public void NewIssueTakesTheDrawingSelectionAsItsIndicator()
        {
            // The repository sets the DMS variables for the document opened below, then clears
            // them and removes its folder when the block ends.
            using (var dms = new DmsRepository())
            {
                var path = dms.AddFile("plan.dwg");
                var documents = CoreApplication.DocumentManager;
                var document = documents.Add(path);
                try
                {
                    // Handles 0x1A and 0x2B and the Model layout's 0x22 are the values the
                    // indicator should record, written as hexadecimal text.
                    document.Editor.Selection.AddRange(new[] { new ObjectId(new Handle(0x1A)), new ObjectId(new Handle(0x2B)) });
                    LayoutManager.Current.Layouts["Model"] = new ObjectId(new Handle(0x22));
                    var issue = MakeIssue(new Dictionary<string, object>());
                    var create = new ObservableCommand(p => true, p => { }, null, CommandIds.CreateIssue);

                    Assert.True(new DrawingCommandObserver().InitialiseParameter(create, issue));

                    var indicator = Assert.IsType<AcadIndicator>(issue.GetIndicator());
                    Assert.Equal(path, indicator.FileName);
                    // Location is OdmaPrefix followed by "plan.dwg", the name the file was added
                    // under in the repository.
                    Assert.Equal(global::ODMAManagedArx.odmaClient.OdmaPrefix + "plan.dwg", indicator.Location);
                    Assert.Equal("22", indicator.LayoutId);
                    Assert.Equal(new[] { "1A", "2B" }, indicator.ElementId);

                    var other = MakeIssue(new Dictionary<string, object>());
                    // For the Edit command InitialiseParameter still returns true but writes no
                    // _ItemId.
                    Assert.True(new DrawingCommandObserver().InitialiseParameter(new ObservableCommand(p => true, p => { }, null, CommandIds.Edit), other));
                    Assert.False(other.Instance.properties.ContainsKey("_ItemId"));

                    var locate = new ObservableCommand(p => true, p => { }, null, CommandIds.LocateInApplication);
                    // Locating is allowed for the issue with an ACAD indicator and refused for the
                    // one without; for the create command CanExecute gives null instead of true or
                    // false.
                    Assert.True(new DrawingCommandObserver().CanExecute(locate, new IssueRow(issue)));
                    Assert.False(new DrawingCommandObserver().CanExecute(locate, new IssueRow(other)));
                    Assert.Null(new DrawingCommandObserver().CanExecute(create, new IssueRow(issue)));
                }
                finally
                {
                    // Closes the document even when an assertion fails, and before the repository
                    // deletes its folder.
                    documents.Close(document);
                }
            }
        }
    }
}
