using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Onyx.Tests;

/// <summary>"Check for updates" from the tray menu of an installed copy, on local feeds (stubs/velopack).</summary>
public class UpdateTests
{
    private static string Velopack(string script, params string[] args)
        => Programs.Tool("bash", new[] { Path.Combine(Programs.Root, "stubs", "velopack", script) }.Concat(args).Select(a => "\"" + a + "\"").ToArray());

    private static string Version(string install) => Regex.Match(File.ReadAllText(Path.Combine(install, "current", "sq.version")), "<version>([^<]+)").Groups[1].Value;

    private static Process Start(string install, string feed, string data)
    {
        var start = new ProcessStartInfo(Path.Combine(install, "current", "mono"), "ONYX.exe") { UseShellExecute = false, WorkingDirectory = Path.Combine(install, "current") };
        start.EnvironmentVariables["ONYX_UPDATE_FEED"] = feed;
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return Process.Start(start)!;
    }

    /// <summary>Opens the tray icon's menu and picks "Check for updates", the fourth item.</summary>
    private static void CheckForUpdates()
    {
        string[] icon = [];
        Service.WaitFor(() =>
        {
            var tree = Programs.Tool("xwininfo", "-root", "-tree");
            // The panel's tray holds the icon as its one child window: "WxH+x+y  +X+Y" on screen.
            var tray = Regex.Match(tree, "\"tint2\"[^\\n]*\\n\\s+\\d+ child(?:ren)?:\\n[^\\n]*?(\\d+)x(\\d+)\\+-?\\d+\\+-?\\d+\\s+\\+(-?\\d+)\\+(-?\\d+)");
            icon = tray.Success ? [tray.Groups[3].Value, tray.Groups[4].Value, tray.Groups[1].Value] : [];
            return tray.Success;
        }, 60, "tray icon");
        // The window is still starting its browser when the icon shows.
        Thread.Sleep(5000);
        var size = int.Parse(icon[2]) / 2;
        Programs.Tool("xdotool", "mousemove", (int.Parse(icon[0]) + size).ToString(), (int.Parse(icon[1]) + size).ToString(), "click", "3");
        Thread.Sleep(2000);
        Programs.Tool("xdotool", "key", "Down", "Down", "Down", "Down", "Return");
    }

    /// <summary>Presses Enter (OK) in the next message box, one other than the box answered before.</summary>
    private static string AnswerMessageBox(string previous = "")
    {
        var box = "";
        Service.WaitFor(() => (box = Programs.Tool("xdotool", "search", "--name", "\"^ONYX$\"")).Length > 0 && box != previous, 60, "message box");
        Thread.Sleep(1000);
        Programs.Tool("xdotool", "key", "Return");
        return box;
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
            Service.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("No updates, remote version (1.0.0) is not newer"), 60, "no updates found");
            AnswerMessageBox();
            Thread.Sleep(1000);
            Assert.False(first.HasExited);
        }
        finally { first.Kill(); first.Dispose(); }

        var second = Start(install, newer, data);
        try
        {
            CheckForUpdates();
            var download = AnswerMessageBox(); // Download desktop update?
            Service.WaitFor(() => File.ReadAllText(log).Contains("Full release download complete"), 60, "downloaded");
            AnswerMessageBox(download); // Restart ONYX to install the update?
            Assert.True(second.WaitForExit(60000));
            Service.WaitFor(() => File.ReadAllText(log).Contains("Initialized WindowsVelopackLocator for ONYX v1.0.1"), 60, "restarted on 1.0.1");
            Assert.Equal("1.0.1", Version(install));
        }
        finally
        {
            if (!second.HasExited) second.Kill();
            Process.Start("pkill", "-f \"" + install + "\"")!.WaitForExit();
        }
    }
}
