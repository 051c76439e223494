/*
 * Checks that SecureSettings keeps the token out of the plain bytes of activity.dat, loads its
 * values back, and falls back to defaults when the file is damaged. It also checks that
 * WindowsGames.Processes reports a started child with its path and a recent start time.
 */
extern alias Activity;
using System.Diagnostics;
using Activity::Onyx.Activity;
using Xunit;

namespace Onyx.Tests;

/// <summary>
/// Tests in the "settings" collection run one after another, which matters because this test writes
/// a file under Programs.Settings.
/// </summary>
[Collection("settings")]
public class WindowsApiTests
{
    [Fact]
    public void SettingsSaveEncryptedAndLoadBackAndADamagedFileLoadsAsDefaults()
    {
        var data = Programs.Settings;
        var game = Detection.Custom("/games/run.exe", "Run");
        var settings = new SecureSettings { Token = "onyx_activity_secret", Enabled = false, CustomGames = [game] };
        settings.Save();
        var file = Path.Combine(data, "ONYX", "activity.dat");
        var bytes = File.ReadAllBytes(file);
        Assert.DoesNotContain("onyx_activity_secret", System.Text.Encoding.UTF8.GetString(bytes));

        var loaded = SecureSettings.Load();
        Assert.Equal("onyx_activity_secret", loaded.Token);
        Assert.False(loaded.Enabled);
        Assert.Equal([game], loaded.CustomGames);

        // Flips the lowest bit of the middle byte, for example byte 50 of a 100-byte file, which
        // is enough for Load to return the defaults checked below.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(file, bytes);
        var damaged = SecureSettings.Load();
        Assert.Null(damaged.Token);
        Assert.True(damaged.Enabled);
        Assert.Empty(damaged.CustomGames);
    }

    [Fact]
    public void ProcessesListsAStartedProcessWithItsPathAndStartTime()
    {
        var executable = Programs.Game("game");
        using var game = Process.Start(executable, "30")!;
        try
        {
            var found = WindowsGames.Processes().Single(p => p.Pid == game.Id);
            Assert.Equal(executable, found.Path);
            Assert.NotNull(found.Started);
            Assert.InRange(found.Started!.Value, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1));
        }
        finally { game.Kill(); }
    }
}
