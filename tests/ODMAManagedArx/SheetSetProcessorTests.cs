/*
 * Checks that SheetSetProcessor.GetFileDMSLocation returns odmaClient.OdmaPrefix plus the
 * repository-relative path for a repository file, and an empty string otherwise.
 */
using System.IO;
using ODMAManagedArx;
using Xunit;

namespace Tests.ODMAManagedArx
{
    /// <summary>
    /// xUnit runs tests in the same named collection one at a time, so other "DMS" tests never
    /// share the repository concurrently.
    /// </summary>
    [Collection("DMS")]
    public class SheetSetProcessorTests
    {
        [Fact]
        public void DmsLocationIsTheIdOfADrawingInTheRepositoryAndEmptyElsewhere()
        {
            using (var dms = new DmsRepository())
            {
                var inside = dms.AddFile(Path.Combine("Projects", "Site plan.dwg"));
                Assert.Equal(odmaClient.OdmaPrefix + Path.Combine("Projects", "Site plan.dwg"), SheetSetProcessor.GetFileDMSLocation(inside));

                // Including the repository folder's name gives each run a distinct file outside
                // the repository.
                var outside = Path.Combine(Path.GetTempPath(), "outside-" + Path.GetFileName(dms.Folder) + ".dwg");
                File.WriteAllText(outside, "drawing");
                try
                {
                    Assert.Equal("", SheetSetProcessor.GetFileDMSLocation(outside));
                }
                finally
                {
                    File.Delete(outside);
                }
                // This path lies inside the repository folder but names no file, and it still
                // yields empty.
                Assert.Equal("", SheetSetProcessor.GetFileDMSLocation(Path.Combine(dms.Folder, "missing.dwg")));
                Assert.Equal("", SheetSetProcessor.GetFileDMSLocation(""));
            }
            // The repository is disposed by here, so no repository is active for this lookup.
            var nowhere = Path.Combine(Path.GetTempPath(), "any.dwg");
            Assert.Equal("", SheetSetProcessor.GetFileDMSLocation(nowhere));
        }
    }
}
