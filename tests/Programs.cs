using System.Diagnostics;

namespace Onyx.Tests;

/// <summary>Starts the built programs under Mono as a user does, from their own build output.</summary>
internal static class Programs
{
    public static readonly string Root = FindRoot();
    public static string Desktop => Path.Combine(Root, "001_OnyxDesktop", "bin", Configuration, "net48", "ONYX.exe");
    public static string Activity => Path.Combine(Root, "001_OnyxDesktop", "bin", Configuration, "net48", "Activity", "ONYX-Activity.exe");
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
