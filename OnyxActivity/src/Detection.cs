using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Onyx.Activity;

public static class Detection
{
    static readonly HashSet<string> Helpers = new(StringComparer.OrdinalIgnoreCase) { "steam.exe", "steamwebhelper.exe", "EpicGamesLauncher.exe", "EpicWebHelper.exe", "GalaxyClient.exe", "Battle.net.exe", "Agent.exe", "RiotClientServices.exe", "RiotClientUx.exe", "RiotClientUxRender.exe", "EADesktop.exe", "EAUpdater.exe", "Origin.exe", "UbisoftConnect.exe", "UbisoftGameLauncher.exe", "UnityCrashHandler64.exe", "UnityCrashHandler32.exe", "CrashReportClient.exe", "Crashpad_Handler.exe", "unins000.exe", "setup.exe", "GameOverlayUI.exe", "FortniteBootstrapper.exe", "FortniteLauncher.exe", "EasyAntiCheat.exe", "EasyAntiCheat_EOS.exe", "BEService.exe", "vc_redist.x64.exe", "dotnet.exe", "Onyx-Activity.exe" };
    static readonly HashSet<string> NonGames = new(StringComparer.OrdinalIgnoreCase) { "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe", "explorer.exe", "Code.exe", "devenv.exe", "WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "OUTLOOK.EXE", "Slack.exe", "Discord.exe", "Spotify.exe", "vlc.exe", "obs64.exe", "powershell.exe", "pwsh.exe", "cmd.exe", "WindowsTerminal.exe", "Taskmgr.exe", "vrserver.exe", "vrcompositor.exe" };
    public static bool IsHelper(string path) { var name = Path.GetFileName(path); return Helpers.Contains(name) || NonGames.Contains(name) || name.EndsWith("_EAC_EOS.exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_EAC.exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_BE.exe", StringComparison.OrdinalIgnoreCase) || name.Contains("crash", StringComparison.OrdinalIgnoreCase) || name.Contains("uninstall", StringComparison.OrdinalIgnoreCase) || name.Contains("anticheat", StringComparison.OrdinalIgnoreCase) || name.StartsWith("vcredist", StringComparison.OrdinalIgnoreCase); }
    public static DetectedGame? Find(IEnumerable<RunningApp> apps, IEnumerable<Game> games, int foregroundPid, int? previousPid = null)
    {
        // Order decides which game wins a process: preferred games first, then store-installed
        // before custom entries, then the longest install path, so a game nested inside another
        // game's folder is tried before the outer one.
        var sorted = games
            .OrderByDescending(g => g.Preferred)
            .ThenByDescending(g => !g.Key.StartsWith("custom:"))
            .ThenByDescending(g => g.Location.Length)
            .ToArray();

        var matches = new List<DetectedGame>();

        foreach (var proc in apps)
        {
            if (IsHelper(proc.Path))
            {
                continue;
            }

            foreach (var game in sorted)
            {
                // Games with a known executable must match the full path exactly; otherwise any
                // process under the install folder counts. The appended separator keeps
                // "C:\Games\Foo" from matching "C:\Games\Foobar\x.exe".
                var matched = game.Executable is not null
                    ? string.Equals(Path.GetFullPath(game.Executable), proc.Path, StringComparison.OrdinalIgnoreCase)
                    : proc.Path.StartsWith(game.Location.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

                if (matched)
                {
                    matches.Add(new DetectedGame(game, proc.Pid, proc.Started, proc.Path));
                    // Only the first game in sorted order is recorded per process, so a process
                    // never yields two matches.
                    break;
                }
            }
        }


        // The focused window's process wins, then the one detected last time so the result stays
        // stable while the user is tabbed out, then the first match found.
        return matches.FirstOrDefault(g => g.Pid == foregroundPid)
            ?? matches.FirstOrDefault(g => g.Pid == previousPid)
            ?? matches.FirstOrDefault();
    }
    public static Game? SteamManifest(string text, string steamApps) {
        // Missing keys give an empty string, which the checks below reject.
        string Read(string key) => Regex.Match(text, $"\"{key}\"\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
        var id = Read("appid");
        var name = Read("name");
        var dir = Read("installdir");
        // The install folder must be a single name with no separators, drive colon or "..", so the
        // combined path stays inside steamapps\common.
        if (!Regex.IsMatch(id, "^[0-9]{1,10}$") || name.Length is > 128 or 0 || string.IsNullOrWhiteSpace(dir) || dir.IndexOfAny(['\\', '/', ':']) >= 0 || dir == "..") {
            return null;
        }
        return new($"steam:{id}", name, Path.GetFullPath(Path.Combine(steamApps, "common", dir)));
    }
    public static Game? EpicManifest(string text) {
        try {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var id = root.GetProperty("AppName").GetString() ?? "";
            var name = root.GetProperty("DisplayName").GetString() ?? "";
            var location = root.GetProperty("InstallLocation").GetString() ?? "";
            var executable = root.TryGetProperty("LaunchExecutable", out var e) ? e.GetString() : null;
            // Entries without a local executable, with a URL launch target, or flagged as
            // non-application or non-executable are not playable games.
            if (string.IsNullOrWhiteSpace(executable) || executable.Contains("://") || root.TryGetProperty("IsApplication", out var app) && app.ValueKind == JsonValueKind.False || root.TryGetProperty("IsExecutable", out var executableFlag) && executableFlag.ValueKind == JsonValueKind.False) {
                return null;
            }
            return name.Length is > 128 or 0 || !Regex.IsMatch(id, "^[a-zA-Z0-9_.:-]{1,120}$") || !Path.IsPathRooted(location)
                ? null
                : new($"epic:{id}", name, Path.GetFullPath(location), null, false);
        } catch { return null; }
    }
    /// <summary>
    /// The key is the first 24 hex characters of SHA-256 over the lower-cased path, so the same
    /// executable always gets the same key regardless of letter case.
    /// </summary>
    public static Game Custom(string exe, string name, bool preferred = true) => new($"custom:{Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(exe.ToLowerInvariant()))).Substring(0, 24).ToLowerInvariant()}", name, Path.GetDirectoryName(exe)!, Path.GetFullPath(exe), preferred);
}
