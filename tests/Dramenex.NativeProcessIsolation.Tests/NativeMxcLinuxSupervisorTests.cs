using System.Text.Json;
using Dramenex.NativeProcessIsolation;
using Xunit;

namespace Dramenex.NativeProcessIsolation.Tests;

public sealed class NativeMxcLinuxSupervisorTests
{
    [Fact]
    public async Task RefusesMalformedRequestFileAndRecordsTheFailure()
    {
        if (!OperatingSystem.IsLinux()) return;
        var operation = Directory.CreateTempSubdirectory("dramenex-mxc-").FullName;
        try
        {
            var request = Path.Combine(operation, "mxc-request.json");
            // The JSON is cut off mid-object, so parsing must fail.
            File.WriteAllText(request, "{\"Version\": 1, \"Spec\": ");

            // A missing path after --request returns 2, before any file is read.
            Assert.Equal(2, await NativeMxcLinuxSupervisor.RunAsync(["--request"]));
            Assert.Equal(1, await NativeMxcLinuxSupervisor.RunAsync(["--request", request]));

            // The failure status is written beside the request file, in the same operation
            // directory.
            using var status = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(operation, "mxc-status.json")));
            Assert.Equal("failed", status.RootElement.GetProperty("state").GetString());
        }
        finally
        {
            Directory.Delete(operation, recursive: true);
        }
    }
}
