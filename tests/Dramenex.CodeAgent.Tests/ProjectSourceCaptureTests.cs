using Dramenex.Contracts.ProjectIntelligence;
using Xunit;

namespace Dramenex.CodeAgent.Tests;

public sealed class ProjectSourceCaptureTests
{
    [Fact]
    public async Task CapturedSourcesBecomeRevisionsThatAdvanceOnlyWhenContentChanges()
    {
        var root = Directory.CreateTempSubdirectory("dramenex-pi-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "a.cs"), "class A {}");
            File.WriteAllText(Path.Combine(root, ".env"), "TOKEN=x");
            Directory.CreateDirectory(Path.Combine(root, "node_modules"));
            File.WriteAllText(Path.Combine(root, "node_modules", "x.js"), "x");
            var scope = new ProjectIntelligenceScope("acct", "proj");
            var options = new ProjectIntelligenceSourceCollectorOptions();

            var inventory = ProjectIntelligenceSourceCollector.Inventory(root, 10, 100, default);
            // The inventory leaves out .env and everything under node_modules.
            Assert.Equal(["a.cs"], inventory.Paths);
            var first = ProjectIntelligenceSourceRevisionCandidateFactory.Create(
                await ProjectIntelligenceSourceCollector.CaptureAsync(root, scope, ["a.cs", ".env"], options, default), DateTimeOffset.UtcNow);
            var revision = Assert.Single(first.Candidates).Revision;
            // .env is still excluded when asked for by name, and it is counted in the coverage.
            Assert.Equal(1, first.Coverage.ExcludedFiles);

            var same = ProjectIntelligenceSourceRevisionCandidateFactory.Create(
                await ProjectIntelligenceSourceCollector.CaptureAsync(root, scope, ["a.cs"], options, default), DateTimeOffset.UtcNow, [revision]);
            // With the earlier revision passed in, unchanged content gives no new revision.
            Assert.False(Assert.Single(same.Candidates).IsNewRevision);
            File.WriteAllText(Path.Combine(root, "a.cs"), "class A { int b; }");
            var changed = ProjectIntelligenceSourceRevisionCandidateFactory.Create(
                await ProjectIntelligenceSourceCollector.CaptureAsync(root, scope, ["a.cs"], options, default), DateTimeOffset.UtcNow, [revision]);
            // Changed content moves the revision number from 1 to 2.
            Assert.Equal(2, Assert.Single(changed.Candidates).Revision.Revision);
        }
        finally
        {
            // Recursive, because node_modules and the files are still present.
            Directory.Delete(root, recursive: true);
        }
    }
}
