using Dramenex.Cmd;
using Xunit;

namespace Dramenex.Cmd.Commands.Tests;

public sealed class CmdApplicationTests
{
    [Fact]
    public async Task UnknownVerbIsAUsageError()
    {
        Assert.Equal(1, await CmdApplication.RunAsync(["no-such-verb"]));
    }

    [Fact]
    public async Task PlatformServiceStartRefusesAnUnknownModule()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.Equal(1, await CmdApplication.RunAsync(["platform-service", "start", "-m", "no.such.module"]));
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.Contains("Unknown platform service module: no.such.module", error.ToString());
    }
}
