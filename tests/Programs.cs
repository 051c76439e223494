using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Onyx.Tests;

/// <summary>Starts the built programs under Mono as a user does, from their own build output.</summary>
internal static class Programs
{
    public static readonly string Root = FindRoot();
    public static string Desktop => Path.Combine(Root, "OnyxDesktop", "bin", Configuration, "net48", "ONYX.exe");
    public static string Activity => Path.Combine(Root, "OnyxDesktop", "bin", Configuration, "net48", "Activity", "ONYX-Activity.exe");
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    private static string FindRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Onyx.slnx"))) folder = Path.GetDirectoryName(folder)!;
        return folder;
    }

    public static Process Start(string program, IDictionary<string, string>? environment = null, params string[] args)
    {
        var start = new ProcessStartInfo("mono", "\"" + program + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(program)!,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Runs a program to its end and returns its exit code.</summary>
    public static int Run(string program, IDictionary<string, string> environment, int seconds, params string[] args)
    {
        using var process = Start(program, environment, args);
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(program + " " + string.Join(" ", args)); }
        return process.ExitCode;
    }

    /// <summary>The data folder of ONYX Activity's settings here; SecureSettings reads it once per process.</summary>
    public static readonly string Settings = SettingsFolder();

    private static string SettingsFolder()
    {
        var folder = TempFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    /// <summary>Runs a command line tool to its end and returns what it printed.</summary>
    public static string Tool(string name, params string[] args)
    {
        using var tool = Process.Start(new ProcessStartInfo(name, string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return output.Trim();
    }

    public static string X(params string[] args) => Tool("xdotool", args);

    /// <summary>A window's place on screen and size (xdotool counts the offset of a window in a frame twice).</summary>
    public static Dictionary<string, int> Geometry(string window)
        => Regex.Matches(Tool("xwininfo", "-id", window), "(Absolute upper-left X|Absolute upper-left Y|Width|Height):\\s+(-?\\d+)").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value.Replace("Absolute upper-left ", "").ToUpperInvariant(), m => int.Parse(m.Groups[2].Value));

    /// <summary>The centre of the one icon in the panel's tray, once it shows.</summary>
    public static (int X, int Y) TrayIcon()
    {
        var tray = Match.Empty;
        // The panel's tray holds the icon as its one child window: "WxH+x+y  +X+Y" on screen.
        Service.WaitFor(() => (tray = Regex.Match(Tool("xwininfo", "-root", "-tree"), "\"tint2\"[^\\n]*\\n\\s+\\d+ child(?:ren)?:\\n[^\\n]*?(\\d+)x(\\d+)\\+-?\\d+\\+-?\\d+\\s+\\+(-?\\d+)\\+(-?\\d+)")).Success, 60, "tray icon");
        var half = int.Parse(tray.Groups[1].Value) / 2;
        return (int.Parse(tray.Groups[3].Value) + half, int.Parse(tray.Groups[4].Value) + half);
    }

    /// <summary>Opens the tray icon's menu and clicks an item, counted from the top, or the last one for -1.</summary>
    public static void TrayMenu(int item)
    {
        var icon = TrayIcon();
        string[] Nameless() => X("search", "--onlyvisible", "--maxdepth", "1", "--name", "\"^$\"").Split('\n');
        var before = Nameless();
        X("mousemove", icon.X.ToString(), icon.Y.ToString(), "click", "3");
        // The menu is the one new nameless window on top. A hidden window takes no keys, so the
        // item is clicked: Mono's menu rows are 22 px high, inside a 2 px margin.
        var menu = "";
        Service.WaitFor(() => (menu = Nameless().Except(before).FirstOrDefault() ?? "").Length > 0, 15, "tray menu");
        Thread.Sleep(500);
        var geometry = Geometry(menu);
        var y = item < 0 ? geometry["Y"] + geometry["HEIGHT"] - 13 : geometry["Y"] + 13 + 22 * item;
        X("mousemove", (geometry["X"] + geometry["WIDTH"] / 2).ToString(), y.ToString(), "click", "1");
    }

    /// <summary>Presses a key (Return for OK) in the next message box, one other than the box answered before.</summary>
    public static string AnswerMessageBox(string key = "Return", string previous = "")
    {
        var box = "";
        Service.WaitFor(() => (box = X("search", "--onlyvisible", "--name", "\"^ONYX$\"")).Length > 0 && box != previous, 60, "message box");
        Thread.Sleep(1000);
        X("key", key);
        return box;
    }

    public static void End(Process program, string data)
    {
        if (!program.HasExited) program.Kill();
        program.Dispose();
        // The browser the WebView2 stand-in started keeps its profile under the data folder.
        Process.Start("pkill", "-f \"" + data + "\"")!.WaitForExit();
    }

    /// <summary>A runnable program of the test's own, a copy of sleep under a game's name.</summary>
    public static string Game(string name)
    {
        var executable = Path.Combine(TempFolder(), name);
        File.Copy("/bin/sleep", executable);
        Process.Start("chmod", "+x \"" + executable + "\"")!.WaitForExit();
        return executable;
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "onyx-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
