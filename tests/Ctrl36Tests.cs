/*
 * Runs CTRL36.exe and the tools as separate processes, with the environment from Run.Data putting
 * the data root in a fresh temporary folder. Each test checks the exit code in Item1 and the
 * printed text in Item2.
 */
using System.IO;
using Xunit;

// CTRL36.exe and the small tools, run as processes with the data root under a temporary folder.
public class Ctrl36Tests
{
    [Fact]
    public void HandOffRefusesAVersionThatCannotStart()
    {
        string temp = Run.Temp();
        string version = Path.Combine(temp, "CTRL36", "app", "4.5.0");
        Directory.CreateDirectory(version);
        File.WriteAllText(Path.Combine(temp, "CTRL36", "app", "current.txt"), "4.5.0\r\n");
        string properties = Path.Combine(version, "start.properties");
        // The cases share one version folder and run in order: the first writes no file, so it
        // must come first, and each later case overwrites start.properties.
        string[][] cases =
        {
            new[] { null, "it has no start.properties" },
            new[] { "stubProtocol=2\njavaExe=j.exe\njavawExe=w.exe\nlauncherJar=l.jar", "does not speak protocol 1" },
            new[] { "stubProtocol=1\njavaExe=j.exe\njavawExe=w.exe\nlauncherJar=../x.jar", "launcherJar \"../x.jar\" leaves the version folder" },
        };
        foreach (string[] c in cases)
        {
            if (c[0] != null) File.WriteAllText(properties, c[0]);
            // Every refusal exits with 2 and names current.txt and the version it points at before
            // the reason.
            var r = Run.Program("CTRL36.exe", Run.Data(temp), "--after-switch");
            Assert.Equal(2, r.Item1);
            Assert.StartsWith("NO_VERSION\tcurrent.txt 4.5.0: ", r.Item2);
            Assert.Contains(c[1], r.Item2);
        }
    }

    [Fact]
    public void PurgeWithNoVersionRemovesTheDataRoot()
    {
        string temp = Run.Temp();
        Directory.CreateDirectory(Path.Combine(temp, "CTRL36", "app"));
        File.WriteAllText(Path.Combine(temp, "CTRL36", "settings.txt"), "x");
        // The install folder passed is never created, so only the data root is there to purge.
        var r = Run.Program("CTRL36.exe", Run.Data(temp), "--purge", Path.Combine(temp, "install"));
        Assert.Equal(0, r.Item1);
        Assert.False(Directory.Exists(Path.Combine(temp, "CTRL36")));
    }

    [Fact]
    public void PurgeTakesTheOldServicesFolderWhereItIsThere()
    {
        string temp = Run.Temp();
        // With both the older folder and CTRL36 present, the purge removes the older one and
        // leaves CTRL36.
        Directory.CreateDirectory(Path.Combine(temp, "MarketManagementSystem", "app"));
        Directory.CreateDirectory(Path.Combine(temp, "CTRL36"));
        var r = Run.Program("CTRL36.exe", Run.Data(temp), "--purge", Path.Combine(temp, "install"));
        Assert.Equal(0, r.Item1);
        Assert.False(Directory.Exists(Path.Combine(temp, "MarketManagementSystem")));
        Assert.True(Directory.Exists(Path.Combine(temp, "CTRL36")));
    }

    [Fact]
    public void SeedRefusesAVersionTxtThatNamesNoVersion()
    {
        string temp = Run.Temp();
        // A version.txt naming a path rather than a version is refused with 64, before any app
        // folder is made.
        File.WriteAllText(Path.Combine(temp, "version.txt"), "../x\r\n");
        var r = Run.Program("CTRL36.exe", Run.Data(temp), "--seed", temp);
        Assert.Equal(64, r.Item1);
        Assert.StartsWith("ERROR\tSEED\t", r.Item2);
        Assert.False(Directory.Exists(Path.Combine(temp, "CTRL36", "app")));
    }

    [Fact]
    public void UnknownModeIsAUsageError()
    {
        var r = Run.Program("CTRL36.exe", Run.Data(Run.Temp()), "--no-such-mode");
        Assert.Equal(64, r.Item1);
        Assert.Contains("unknown --no-such-mode", r.Item2);
    }

    [Fact]
    public void ToolsWithNoArgumentsAnswerTheirUsage()
    {
        // Each tool with the exit code it is expected to give with no arguments: MarketScan gives
        // 2, the others 64.
        string[][] tools = { new[] { "MarketFirewall.exe", "64" }, new[] { "MarketDevices.exe", "64" }, new[] { "MarketScan.exe", "2" } };
        foreach (string[] t in tools)
        {
            var r = Run.Program(t[0], null);
            Assert.Equal(int.Parse(t[1]), r.Item1);
            Assert.StartsWith("usage: " + t[0], r.Item2);
        }
    }
}
