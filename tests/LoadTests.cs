/*
 * Reads the plugin's load log and expects eleven indented setting lines after the "Configuration:"
 * header, seventeen "Patched" lines, the loaded message, and no line that starts with an error or
 * warning tag.
 */
using System.Linq;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_BindsElevenSettingsPatchesSeventeenMethodsAndLogsNoProblem()
    {
        string[] lines = Host.LoadLog.Split('\n');

        Assert.Equal(11, lines.SkipWhile(line => !line.Contains("Configuration:")).Skip(1).TakeWhile(line => line.Contains("]   ")).Count());
        Assert.Equal(17, lines.Count(line => line.Contains("] Patched ")));
        Assert.Contains("Performance Tweaks v1.1.0 loaded.", Host.LoadLog);
        Assert.DoesNotContain(lines, line => line.StartsWith("[Error") || line.StartsWith("[Warning"));
    }
}
