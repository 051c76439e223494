/*
 * Runs the built desktop program under Mono with --policy-check, naming a JSON output file through
 * the environment, and expects exit code 0 and a count of 62.
 */
using System.Text.Json;
using Xunit;

namespace Onyx.Tests;

public class DesktopTests
{
    [Fact]
    public void PolicyCheckPassesAllChecks()
    {
        var output = Path.Combine(Programs.TempFolder(), "policy.json");
        Assert.Equal(0, Programs.Run(Programs.Desktop, new Dictionary<string, string> { ["ONYX_POLICY_CHECK_OUTPUT"] = output }, 60, "--policy-check"));
        using var result = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal(62, result.RootElement.GetProperty("count").GetInt32());
    }
}
