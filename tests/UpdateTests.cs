/*
 * Builds two local release feeds, 1.0.0 and 1.0.1, installs 1.0.0 into a temp folder, and runs the
 * tray menu's update check against each feed in turn. Both runs share one data folder, so the log
 * created in the first run is already there in the second. Progress is judged from log lines and,
 * at the end, from the version stored in current/sq.version.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Onyx.Tests;

/// <summary>"Check for updates" from the tray menu of an installed copy, on local feeds (stubs/velopack).</summary>
public class UpdateTests
{
    /// <summary>
    /// Each argument, the script path included, is wrapped in double quotes before Programs.Tool
    /// runs it with bash.
    /// </summary>
    private static string Velopack(string script, params string[] args)
        => Programs.Tool("bash", new[] { Path.Combine(Programs.Root, "stubs", "velopack", script) }.Concat(args).Select(a => "\"" + a + "\"").ToArray());

    /// <summary>
    /// Takes the text after "&lt;version&gt;" up to the next '&lt;', so
    /// "&lt;version&gt;1.0.1&lt;/version&gt;" gives "1.0.1".
    /// </summary>
    private static string Version(string install) => Regex.Match(File.ReadAllText(Path.Combine(install, "current", "sq.version")), "<version>([^<]+)").Groups[1].Value;

    private static Process Start(string install, string feed, string data)
    {
        var start = new ProcessStartInfo(Path.Combine(install, "current", "mono"), "ONYX.exe") { UseShellExecute = false, WorkingDirectory = Path.Combine(install, "current") };
        // The feed variable picks the release folder the check reads, and the data variable puts
        // the app's data, with the log read below, under the test's folder.
        start.EnvironmentVariables["ONYX_UPDATE_FEED"] = feed;
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(start)!;
    }

    /// <summary>Picks "Check for updates", the fourth item of the tray icon's menu.</summary>
    private static void CheckForUpdates()
    {
        Programs.TrayIcon();
        // The window is still starting its browser when the icon shows.
        Thread.Sleep(5000);
        // 3 is the zero-based index of the fourth item.
        Programs.TrayMenu(3);
    }

    [Fact]
    public void CheckForUpdatesSaysNoneOnTheSameVersionAndInstallsANewerOne()
    {
        var folder = Programs.TempFolder();
        string current = Path.Combine(folder, "1.0.0"), newer = Path.Combine(folder, "1.0.1"), install = Path.Combine(folder, "ONYX"), data = Path.Combine(folder, "data");
        Velopack("release.sh", "1.0.0", current);
        Velopack("release.sh", "1.0.1", newer);
        Velopack("install.sh", current, install);
        var log = Path.Combine(data, "velopack", "velopack_ONYX.log");

        var first = Start(install, current, data);
        try
        {
            CheckForUpdates();
            // Only this wait checks File.Exists, since the log may not exist yet before the first
            // check; later reads rely on it being there.
            Service.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("No updates, remote version (1.0.0) is not newer"), 60, "no updates found");
            Programs.AnswerMessageBox();
            Thread.Sleep(1000);
            Assert.False(first.HasExited);
        }
        finally { Programs.End(first, data); }

        var second = Start(install, newer, data);
        try
        {
            CheckForUpdates();
            var download = Programs.AnswerMessageBox(); // Download desktop update?
            Service.WaitFor(() => File.ReadAllText(log).Contains("Full release download complete"), 60, "downloaded");
            Programs.AnswerMessageBox(previous: download); // Restart ONYX to install the update?
            Assert.True(second.WaitForExit(60000));
            Service.WaitFor(() => File.ReadAllText(log).Contains("Initialized WindowsVelopackLocator for ONYX v1.0.1"), 60, "restarted on 1.0.1");
            Assert.Equal("1.0.1", Version(install));
        }
        finally
        {
            if (!second.HasExited) second.Kill();
            // The restarted 1.0.1 copy is a new process that `second` does not track, so pkill -f
            // ends anything whose command line holds the install path.
            Process.Start("pkill", "-f \"" + install + "\"")!.WaitForExit();
        }
    }
}
