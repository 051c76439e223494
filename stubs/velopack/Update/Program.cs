// Stand-in for Velopack's Windows updater (Update.exe) in an installed copy under Mono. Velopack
// runs it as "apply --package NUPKG --waitPid PID --rootDir ROOT --packageDir DIR" and waits for it,
// so it hands the work to a detached copy of itself and returns; that copy waits for the old
// process, puts the package's files in ROOT/current and starts the program again, unless told
// --norestart.
using System.Diagnostics;
using System.IO.Compression;

if (args.FirstOrDefault() == "apply" && !args.Contains("--detached"))
{
    var self = System.Reflection.Assembly.GetExecutingAssembly().Location;
    Process.Start(new ProcessStartInfo(self, string.Join(" ", new[] { "apply", "--detached" }.Concat(args.Skip(1)).Select(a => "\"" + a + "\"")))
    { UseShellExecute = false });
    return 0;
}

var options = new Dictionary<string, string>();
var restart = true;
var passOn = new List<string>();
for (var i = 1; i < args.Length; i++)
{
    if (args[i] == "--") { passOn.AddRange(args.Skip(i + 1)); break; }
    if (args[i] == "--norestart") restart = false;
    else if (args[i] == "--detached") continue;
    else if (args[i].StartsWith("--") && i + 1 < args.Length) options[args[i]] = args[++i];
}
if (args.FirstOrDefault() != "apply" || !options.TryGetValue("--package", out var package) || !options.TryGetValue("--rootDir", out var root))
{
    Console.Error.WriteLine("usage: Update.exe apply --package NUPKG --rootDir ROOT [--waitPid PID] [--norestart] [-- ARGS]");
    return 2;
}

// Mono's WaitForExit does not wait for a process that is not its child, so this polls until the
// pid is gone. Under Mono the old program does not always finish exiting once Velopack has run
// this; one still there after 10 s is ended, as the user agreed to restart and its files are about
// to be replaced.
if (options.TryGetValue("--waitPid", out var pidText) && int.TryParse(pidText, out var pid))
{
    try
    {
        for (var waited = 0; waited < 100; waited++) { Process.GetProcessById(pid).Dispose(); Thread.Sleep(100); }
        using var old = Process.GetProcessById(pid);
        old.Kill();
        for (var waited = 0; waited < 50; waited++) { Process.GetProcessById(pid).Dispose(); Thread.Sleep(100); }
    }
    catch (ArgumentException) { }
}

var current = Path.Combine(root, "current");
var staged = current + ".new";
if (Directory.Exists(staged)) Directory.Delete(staged, true);
using (var zip = ZipFile.OpenRead(package))
    foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("lib/app/") && e.Name.Length > 0))
    {
        var target = Path.Combine(staged, entry.FullName.Substring("lib/app/".Length));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        entry.ExtractToFile(target);
    }
var previous = current + ".old";
if (Directory.Exists(previous)) Directory.Delete(previous, true);
Directory.Move(current, previous);
Directory.Move(staged, current);
Directory.Delete(previous, true);

// The package keeps no file modes; the mono beside the program is the process that runs it.
var mono = Path.Combine(current, "mono");
Process.Start("chmod", "+x \"" + mono + "\"")!.WaitForExit();
if (restart)
    Process.Start(new ProcessStartInfo(mono, string.Join(" ", new[] { "ONYX.exe" }.Concat(passOn).Select(a => "\"" + a + "\"")))
    { UseShellExecute = false, WorkingDirectory = current });
return 0;
