/*
 * Unit tests for the Detection helpers of the activity assembly, reached through an extern alias
 * so its types do not clash with other referenced assemblies. Find is checked on choosing which
 * running process belongs to which known game, the two manifest parsers on turning store files
 * into Game records or rejecting them, and Custom on building a game entry from an executable
 * path. Every input is built in memory, so no process, file or service is involved.
 */
extern alias Activity;
using Activity::Onyx.Activity;
using Xunit;

namespace Onyx.Tests;

public class DetectionTests
{
    /// <summary>
    /// Shortens building a RunningApp from a pid and an executable path.
    /// </summary>
    private static RunningApp App(int pid, string path) => new(pid, path);

    [Fact]
    public void FindPrefersPreferredThenStoreThenTheDeepestFolder()
    {
        var outer = new Game("custom:outer", "Outer", "/games/outer");
        var store = new Game("steam:1", "Store", "/games/outer");
        var nested = new Game("custom:nested", "Nested", "/games/outer/nested");
        var app = App(10, "/games/outer/nested/run.exe");
        // With no preference, the game with the store key wins over a custom one with the same
        // folder; between custom games, the one whose folder lies deeper under the process path
        // wins.
        Assert.Equal("steam:1", Detection.Find([app], [outer, store], 0)!.Game.Key);
        Assert.Equal("custom:nested", Detection.Find([app], [outer, nested], 0)!.Game.Key);
        // Preferred, set through a with expression, outranks even a store game that matches.
        Assert.Equal("custom:outer", Detection.Find([app], [store, outer with { Preferred = true }], 0)!.Game.Key);
    }

    [Fact]
    public void FindMatchesAnExactExecutableOrAProcessInsideTheInstallFolder()
    {
        var exact = new Game("custom:a", "A", "/games/a", "/games/a/game.exe");
        var folder = new Game("steam:2", "B", "/games/b");
        Assert.NotNull(Detection.Find([App(1, "/games/a/game.exe")], [exact], 0));
        // A game with an executable set matches only that file, not another file in its folder.
        Assert.Null(Detection.Find([App(1, "/games/a/other.exe")], [exact], 0));
        Assert.NotNull(Detection.Find([App(1, "/games/b/bin/b.exe")], [folder], 0));
        // "/games/bar" starts with the text "/games/b" but lies outside it, so folder matching
        // must respect path separators.
        Assert.Null(Detection.Find([App(1, "/games/bar/b.exe")], [folder], 0));
    }

    [Fact]
    public void FindSkipsHelpersAndNonGames()
    {
        var game = new Game("steam:3", "C", "/games/c");
        // Each of these names is expected to be passed over even inside the game's folder.
        foreach (var helper in new[] { "steamwebhelper.exe", "UnityCrashHandler64.exe", "game_BE.exe", "uninstall.exe", "chrome.exe" })
            Assert.Null(Detection.Find([App(1, "/games/c/" + helper)], [game], 0));
    }

    [Fact]
    public void FindPrefersTheForegroundThenThePreviousProcess()
    {
        var first = new Game("steam:4", "First", "/games/first");
        var second = new Game("steam:5", "Second", "/games/second");
        RunningApp[] apps = [App(1, "/games/first/a.exe"), App(2, "/games/second/b.exe")];
        // The third argument is a foreground pid: pid 2 wins although pid 1 comes first in the
        // list.
        Assert.Equal(2, Detection.Find(apps, [first, second], 2)!.Pid);
        Assert.Equal(2, Detection.Find(apps, [first, second], 99, 2)!.Pid);
        // With foreground 99 absent, a previous pid of 2 wins; with 99 and 98 both absent, the
        // first listed match, pid 1, is returned.
        Assert.Equal(1, Detection.Find(apps, [first, second], 99, 98)!.Pid);
    }

    [Fact]
    public void SteamManifestAcceptsAGameAndRejectsEscapingOrBadFields()
    {
        // Builds a minimal manifest in the quoted key and value format, with only the id, name and
        // install folder.
        static string Manifest(string id, string name, string dir) => $"\"AppState\"\n{{\n\"appid\" \"{id}\"\n\"name\" \"{name}\"\n\"installdir\" \"{dir}\"\n}}";
        var game = Detection.SteamManifest(Manifest("620", "Portal 2", "Portal 2"), "/steam/steamapps");
        // The install path is expected to be the common folder under the library path, joined with
        // installdir.
        Assert.Equal(new Game("steam:620", "Portal 2", "/steam/steamapps/common/Portal 2"), game);
        // A ".." or a slash in installdir would reach outside the common folder, so both are
        // rejected, as are a non-numeric id and an empty name.
        Assert.Null(Detection.SteamManifest(Manifest("620", "Portal 2", ".."), "/steam/steamapps"));
        Assert.Null(Detection.SteamManifest(Manifest("620", "Portal 2", "a/b"), "/steam/steamapps"));
        Assert.Null(Detection.SteamManifest(Manifest("x620", "Portal 2", "Portal 2"), "/steam/steamapps"));
        Assert.Null(Detection.SteamManifest(Manifest("620", "", "Portal 2"), "/steam/steamapps"));
    }

    [Fact]
    public void EpicManifestAcceptsAGameAndRejectsNonGames()
    {
        static string Manifest(string extra = "", string launch = "Game.exe", string location = "/epic/Game")
            => $"{{\"AppName\":\"Fn\",\"DisplayName\":\"Game\",\"InstallLocation\":\"{location}\",\"LaunchExecutable\":\"{launch}\"{extra}}}";
        Assert.Equal(new Game("epic:Fn", "Game", "/epic/Game"), Detection.EpicManifest(Manifest()));
        // A launch entry in URI form, IsApplication set to false, a relative install location and
        // malformed JSON each give null rather than an exception.
        Assert.Null(Detection.EpicManifest(Manifest(launch: "com.epicgames.launcher://apps/x")));
        Assert.Null(Detection.EpicManifest(Manifest(",\"IsApplication\":false")));
        Assert.Null(Detection.EpicManifest(Manifest(location: "relative/Game")));
        Assert.Null(Detection.EpicManifest("{not json"));
    }

    [Fact]
    public void CustomKeyIgnoresLetterCase()
    {
        var game = Detection.Custom("/games/Custom/Run.exe", "Run");
        // The key is "custom:" followed by 24 lowercase hex digits.
        Assert.Matches("^custom:[0-9a-f]{24}$", game.Key);
        // The same path in other letter case gives the same key, while Executable keeps the casing
        // that was passed in.
        Assert.Equal(game.Key, Detection.Custom("/GAMES/custom/run.EXE", "Run").Key);
        Assert.True(game.Preferred);
        Assert.Equal("/games/Custom/Run.exe", game.Executable);
    }
}
