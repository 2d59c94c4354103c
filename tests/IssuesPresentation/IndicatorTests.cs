/*
 * Checks the indicator classes that turn a "/Kind?key=value&..." text into a kind, a file name and
 * element ids, and write that text back with XML-style escaping. Each kind recognises only its own
 * prefix and reads its element ids from its own parameter. The same file also checks that an issue
 * row keeps its Closed flag, that a command falls back to its own parameter, and how grid change
 * paths are renamed by row position.
 */
using System.Collections;
using System.Collections.Generic;
using IssuesPresentation;
using IssuesPresentation.FormRender;
using IssuesPresentation.Utils;
using IssuesProvider;
using IssuesProvider.IrsModel;
using Xunit;

namespace Tests.IssuesPresentation
{
    public class IndicatorTests
    {
        [Fact]
        public void AcadIndicatorParsesAndWritesBackEncodedValues()
        {
            // Element ids are split on ';', and the layout and location come back unchanged,
            // including the commas in the location.
            var acad = new ACADIssueIndicator("/ACAD?FileName=a b.dwg&ElementId=1A;2B&LayoutId=Model&Location=1,2,3");
            Assert.Equal("/ACAD", acad.Type);
            Assert.Equal("a b.dwg", acad.FileName);
            Assert.Equal(new[] { "1A", "2B" }, acad.ElementId);
            Assert.Equal(("Model", "1,2,3"), (acad.LayoutId, acad.Location));

            // '<' and '>' are written as XML entities, and the unset Location is left out of the
            // text; the parameters appear in the order the properties were set here.
            var made = new ACADIssueIndicator { FileName = "x<y>.dwg", ElementId = new List<string> { "5", "6" }, LayoutId = "L1" };
            Assert.Equal("/ACAD?FileName=x&lt;y&gt;.dwg&ElementId=5;6&LayoutId=L1", made.ToString());
            // With no ElementId parameter the list is empty rather than null, while a missing
            // Location reads as null.
            Assert.Empty(new ACADIssueIndicator("/ACAD?FileName=f").ElementId);
            Assert.Null(new ACADIssueIndicator("/ACAD?FileName=f").Location);

            // '&', '=' and '#' are also separators or entity marks, so this round trip shows that
            // escaping keeps them from splitting the text into extra parameters.
            var back = new ACADIssueIndicator(new ACADIssueIndicator { FileName = "R&D a=b.dwg", Location = "x&#1" }.ToString());
            Assert.Equal(("R&D a=b.dwg", "x&#1"), (back.FileName, back.Location));
        }

        [Fact]
        public void EachKindReadsItsOwnElementIds()
        {
            // The model kind reads its ids from ElementIds, split on spaces, and setting ElementId
            // rewrites that parameter; an empty list gives an empty string rather than dropping
            // the key.
            var model = new ModelIssueIndicator("/iModel?ElementIds=0x1 0x2&modelId=m1&modelName=Site&BridgeType=Civil");
            Assert.Equal(new[] { "0x1", "0x2" }, model.ElementId);
            Assert.Equal(("m1", "Site", "Civil"), (model.ModelId, model.ModelName, model.BridgeType));
            model.ElementId = new List<string> { "a", "b" };
            Assert.Equal("a b", model.Params["ElementIds"]);
            model.ElementId = new List<string>();
            Assert.Equal("", model.Params["ElementIds"]);

            // The navigator kind takes its ids from RevitConnectorID, split on ';', and ignores
            // the 9 in ElementId.
            var navigator = new NavigatorIssueIndicator("/DgnDb?RevitConnectorID=7;8&ElementId=9");
            Assert.Equal(new[] { "7", "8" }, navigator.ElementId);

            var revit = new RevitIssueIndicator("/Revit?ElementId=3&RevitView=3D&PwdiProject=p&ProjectItemRepositoryId=r");
            Assert.Equal(new[] { "3" }, revit.ElementId);
            Assert.Equal(("3D", "p", "r"), (revit.RevitView, revit.PwdiProject, revit.ProjectItemRepositoryId));
            // A Revit indicator built with only a view still writes its '/Revit?' prefix.
            Assert.StartsWith("/Revit?", new RevitIssueIndicator { RevitView = "v" }.ToString());
        }

        [Fact]
        public void IsRecognisesOnlyItsOwnKind()
        {
            // Null and empty texts are rejected by every kind rather than making it throw.
            foreach (var empty in new[] { null, "" })
            {
                Assert.False(ACADIssueIndicator.Is(empty));
                Assert.False(ModelIssueIndicator.Is(empty));
                Assert.False(NavigatorIssueIndicator.Is(empty));
                Assert.False(RevitIssueIndicator.Is(empty));
            }
            Assert.True(ACADIssueIndicator.Is("/ACAD?FileName=a"));
            Assert.False(ACADIssueIndicator.Is("/Revit?FileName=a"));
            // A longer kind name that merely starts with "/ACAD" is rejected.
            Assert.False(ACADIssueIndicator.Is("/ACADX?FileName=a"));
            Assert.True(ModelIssueIndicator.Is("/iModel?ElementIds=1"));
            Assert.True(NavigatorIssueIndicator.Is("/DgnDb?RevitConnectorID=1"));
            Assert.True(RevitIssueIndicator.Is("/Revit?ElementId=1"));
            Assert.False(RevitIssueIndicator.Is("/ACAD?ElementId=1"));
        }

        [Fact]
        public void AnIssueRowKeepsItsClosedState()
        {
            // An empty property bag and a null second argument are enough to build the issue
            // behind the row.
            var row = new Tests.IssuesResolution.IssueExtensionsTests.IssueRow(new Issue(new Instance { className = "CivilIssue", properties = new Dictionary<string, object>() }, null));
            row.Closed = true;
            Assert.True(row.Closed);
            row.Closed = false;
            Assert.False(row.Closed);
        }

        [Fact]
        public void ACommandRunsWithItsOwnParameterWhenTheBindingGivesNone()
        {
            object ran = null;
            // Execute with a null parameter runs the action with "own", the parameter given when
            // the command was built.
            new ObservableCommand(p => true, p => ran = p, "own").Execute(null);
            Assert.Equal("own", ran);
        }

        [Fact]
        public void GridChangesNameTheirRowByPosition()
        {
            // Items mixes row dictionaries with a plain string; the second row's id is the integer
            // 42, while the change path names it as the text "42".
            var inst = new Instance
            {
                properties = new Dictionary<string, object>
                {
                    ["Items"] = new ArrayList { new Dictionary<string, object> { ["id"] = "r1" }, "skip", new Dictionary<string, object> { ["id"] = 42 } },
                    ["Subject"] = "s",
                }
            };

            // The row id 42 in "Items[42,Qty]" is matched and replaced by "Row 2", the column part
            // is dropped, and the old and new values are copied unchanged.
            var row = new PropertyChangeWrapper("Items[42,Qty]", "1", "2").CloneWithNumberedItems(inst);
            Assert.Equal(("Items[Row 2]", "1", "2"), (row.Property, row.OldValue, row.NewValue));
            // An id that matches no row becomes "Deleted Row".
            Assert.Equal("Items[Deleted Row]", new PropertyChangeWrapper("Items[gone]", null, null).CloneWithNumberedItems(inst).Property);
            // Brackets on a property that is not a list, or on one the instance lacks, and names
            // without brackets are all left as they are.
            Assert.Equal("Subject[1]", new PropertyChangeWrapper("Subject[1]", "a", "b").CloneWithNumberedItems(inst).Property);
            Assert.Equal("Other[1]", new PropertyChangeWrapper("Other[1]", "a", "b").CloneWithNumberedItems(inst).Property);
            Assert.Equal("Priority", new PropertyChangeWrapper("Priority", "a", "b").CloneWithNumberedItems(inst).Property);
        }
    }
}
