/*
 * End-to-end tests that run the built desktop and activity programs under Mono against a freshly
 * started service, drive their windows with xdotool clicks and keys, and check the results through
 * the service's list of served paths, its activity endpoints, screen pixel colours and saved
 * settings. Each test owns its Service and, for the desktop, a temporary data folder, and ends its
 * program in finally so the program and any browser it started do not outlive a failure. The
 * settings collection keeps these tests from running in parallel with others in it, since the
 * activity tests save and load the one shared settings folder.
 */
extern alias Activity;
using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Text.Json;
using Activity::Onyx.Activity;
using Xunit;

namespace Onyx.Tests;

[Collection("settings")]
public class ServiceTests
{
    /// <summary>
    /// The service's served endpoint returns a JSON array of the paths it has answered, in order.
    /// </summary>
    private static string[] Served(Service service) => service.Get("served").EnumerateArray().Select(p => p.GetString()!).ToArray();

    private static string X(params string[] args) => Programs.X(args);

    /// <summary>
    /// --sync makes xdotool wait until a window with exactly this title exists; the first match is
    /// taken when there are several.
    /// </summary>
    private static string DesktopWindow() => X("search", "--sync", "--name", "\"^ONYX 0.1$\"").Split('\n')[0];

    /// <summary>
    /// Copies a screen area into a new bitmap that the caller must dispose.
    /// </summary>
    private static Bitmap Capture(int x, int y, int width, int height)
    {
        var area = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(area)) graphics.CopyFromScreen(x, y, 0, 0, new Size(width, height));
        return area;
    }

    /// <summary>
    /// Reads one screen pixel as ARGB by capturing a 1 by 1 area.
    /// </summary>
    private static int Pixel(int x, int y)
    {
        using var pixel = Capture(x, y, 1, 1);
        return pixel.GetPixel(0, 0).ToArgb();
    }

    /// <summary>
    /// Compared through ToArgb, so the alpha byte is part of the match.
    /// </summary>
    private static readonly int PageColour = Color.FromArgb(0x1d, 0x2b, 0x53).ToArgb();

    /// <summary>
    /// A window hidden to the tray lacks the IsViewable map state in xwininfo's report.
    /// </summary>
    private static bool Viewable(string window) => Programs.Tool("xwininfo", "-id", window).Contains("IsViewable");

    /// <summary>Starts ONYX Desktop on the service and waits until its window shows the app page.</summary>
    private static Process StartDesktop(Service service, string data, out string window)
    {
        // Waits up to 90 s for /app/ to be served; on a timeout it ends the program itself before
        // rethrowing, as the caller's finally is not yet in place.
        var desktop = Programs.Start(Programs.Desktop, service.DesktopEnvironment(data));
        try
        {
            Service.WaitFor(() => Served(service).Contains("/app/"), 90, "app loaded");
            window = DesktopWindow();
        }
        catch (TimeoutException) { Programs.End(desktop, data); throw; }
        // Gives the window time to settle before any clicks.
        Thread.Sleep(3000);
        return desktop;
    }

    [Fact]
    public void DesktopShowsTheAppWithItsCaptionAndLoadsDeepAndForwardedLinks()
    {
        using var service = new Service();
        var data = Programs.TempFolder();
        // Passes a deep link as the argument, so /invite/x is awaited instead of the start page.
        var desktop = Programs.Start(Programs.Desktop, service.DesktopEnvironment(data), "https://messenger.example/invite/x");
        try
        {
            Service.WaitFor(() => Served(service).Contains("/invite/x"), 90, "deep link loaded");
            // A point 12 px below the window's top and at its centre lies in the caption.
            var geometry = Programs.Geometry(DesktopWindow());
            // The caption takes the background of the page's onyx:chrome message.
            Service.WaitFor(() => Pixel(geometry["X"] + geometry["WIDTH"] / 2, geometry["Y"] + 12) == PageColour, 30, "caption colours");

            // A second launch sends its address over the pipe as one line.
            using (var pipe = new NamedPipeClientStream(".", "ONYX.Desktop.v1", PipeDirection.Out, (PipeOptions)0x20000000))
            {
                // Connect fails with a timeout if no pipe server appears within 5000 ms.
                pipe.Connect(5000);
                // Disposing the writer at the end of the block flushes the line and closes the
                // pipe.
                using var writer = new StreamWriter(pipe);
                writer.WriteLine("https://messenger.example/invite/pipe");
            }
            Service.WaitFor(() => Served(service).Contains("/invite/pipe"), 30, "forwarded link loaded");
        }
        finally { Programs.End(desktop, data); }
    }

    [Fact]
    public void DesktopKeepsOutsideLinksOutOpensNewWindowsInPlaceAndFollowsThePagesFullScreen()
    {
        using var service = new Service();
        var data = Programs.TempFolder();
        var desktop = StartDesktop(service, data, out var window);
        try
        {
            // The page's links and buttons, below the 28 px caption (stubs/onyx-service/app.html).
            // The outside link and the payment page go to the system browser; the app page stays.
            X("mousemove", "--window", window, "60", "232", "click", "1");
            Thread.Sleep(1500);
            X("mousemove", "--window", window, "60", "269", "click", "1");
            Thread.Sleep(3000);
            var geometry = Programs.Geometry(window);
            // After both clicks the page colour still fills the centre, and the service has served
            // only the start page, so neither link loaded in the window.
            Assert.Equal(PageColour, Pixel(geometry["X"] + geometry["WIDTH"] / 2, geometry["Y"] + geometry["HEIGHT"] / 2));
            Assert.Equal(["/app/"], Served(service));

            X("mousemove", "--window", window, "100", "300", "click", "1");
            // The popup's own load (closed once handled), then the same address in the window.
            Service.WaitFor(() => Served(service).Count(p => p == "/invite/popup") >= 2, 30, "new window opened in place");
            Thread.Sleep(2000);
            X("mousemove", "--window", window, "80", "378", "click", "1");
            // Full screen is judged by a width of at least 1900 and a top edge at or above 0.
            Service.WaitFor(() => Programs.Geometry(window)["WIDTH"] >= 1900 && Programs.Geometry(window)["Y"] <= 0, 30, "full screen");
        }
        finally { Programs.End(desktop, data); }
    }

    [Fact]
    public void DesktopShowsTheFallbackAfterItsRetriesAndTryAgainLoadsTheApp()
    {
        // The ports are reserved but nothing listens yet, so every load attempt fails.
        using var service = new Service(start: false);
        var data = Programs.TempFolder();
        var desktop = Programs.Start(Programs.Desktop, service.DesktopEnvironment(data));
        try
        {
            // Nothing listens on the service's port: three retries, 1, 2 and 4 s apart, then the panel.
            var retry = "";
            // The button is found as its own visible window by its text.
            Service.WaitFor(() => (retry = X("search", "--onlyvisible", "--name", "\"^Try again$\"")).Length > 0, 90, "fallback panel");
            var window = Programs.Geometry(DesktopWindow());
            var button = Programs.Geometry(retry);
            // "Try again" in its accent colour, its right edge 6 px left of the window's centre.
            Assert.Equal(window["X"] + window["WIDTH"] / 2 - 6, button["X"] + button["WIDTH"]);
            // A pixel 4 px inside the button's top left corner must have the accent colour.
            Assert.Equal(Color.FromArgb(16, 185, 129).ToArgb(), Pixel(button["X"] + 4, button["Y"] + 4));

            // Starting the service only now makes the Try again click the step that loads the app,
            // after which the button's window must vanish.
            service.Start();
            X("mousemove", "--window", retry, "20", "20", "click", "1");
            Service.WaitFor(() => Served(service).Contains("/app/"), 30, "app loaded");
            Service.WaitFor(() => X("search", "--onlyvisible", "--name", "\"^Try again$\"").Length == 0, 15, "fallback gone");
        }
        finally { Programs.End(desktop, data); }
    }

    [Fact]
    public void DesktopShowsWebNotificationsAsTrayBalloons()
    {
        using var service = new Service();
        var data = Programs.TempFolder();
        var desktop = StartDesktop(service, data, out var window);
        try
        {
            // The page's "Notify me"; Mono's balloon is a window named after the body.
            X("mousemove", "--window", window, "60", "343", "click", "1");
            // Waits for a visible window titled with the notification's exact body text.
            Service.WaitFor(() => X("search", "--onlyvisible", "--name", "\"^A message from the web app.$\"").Length > 0, 30, "tray balloon");
            // The page's Notification got its show event and reports it (stubs/onyx-service/app.html).
            Service.WaitFor(() => Served(service).Contains("/app/notification-shown"), 15, "show reported");
        }
        finally { Programs.End(desktop, data); }
    }

    [Fact]
    public void DesktopClosesToTheTrayAndFollowsItsMenu()
    {
        using var service = new Service();
        var data = Programs.TempFolder();
        var desktop = StartDesktop(service, data, out var window);
        try
        {
            // The caption's close button, the last of its 42 px buttons, only hides the window.
            X("mousemove", "--window", window, (Programs.Geometry(window)["WIDTH"] - 21).ToString(), "14", "click", "1");
            Service.WaitFor(() => !Viewable(window), 15, "hidden to the tray");
            // Hiding must not end the program.
            Assert.False(desktop.HasExited);

            Programs.TrayMenu(0); // Open ONYX
            Service.WaitFor(() => Viewable(window), 15, "shown again");
            Programs.TrayMenu(1); // Reload
            // The reload counts as a second served /app/ after the first load.
            Service.WaitFor(() => Served(service).Count(p => p == "/app/") == 2, 30, "reloaded");

            Programs.TrayMenu(-1); // Quit ONYX asks first: Cancel, then OK.
            // Escape answers the confirmation with Cancel, so two seconds later the program must
            // still run.
            var box = Programs.AnswerMessageBox("Escape");
            Thread.Sleep(2000);
            Assert.False(desktop.HasExited);
            Programs.TrayMenu(-1);
            // Passing the previous box keeps the key from going to the earlier box's window if
            // xdotool still finds it; Return confirms and the program must exit with code 0.
            Programs.AnswerMessageBox(previous: box);
            Assert.True(desktop.WaitForExit(30000));
            Assert.Equal(0, desktop.ExitCode);
        }
        finally { Programs.End(desktop, data); }
    }

    /// <summary>Starts ONYX Activity on the tests' settings folder, publishing to the service.</summary>
    private static Process StartActivity(Service service, out string window)
    {
        // Points the program at the shared settings folder and the service's publish function.
        var activity = Programs.Start(Programs.Activity, new Dictionary<string, string>
        {
            ["XDG_DATA_HOME"] = Programs.Settings,
            ["ONYX_ACTIVITY_ENDPOINT"] = service.Functions + "publish"
        });
        // Waits for the main window by title and keeps its id for clicks relative to it.
        window = X("search", "--sync", "--name", "\"Game activity\"").Split('\n')[0];
        Thread.Sleep(1500);
        return activity;
    }

    /// <summary>Connect, then the code confirmed from the web app's pending list, as Mono 6.8
    /// cannot hand an address to the system browser (Process.Start with UseShellExecute fails).</summary>
    private static string Pair(Service service, string window)
    {
        // The Connect button; one pending entry is awaited, its hash confirmed with an expected
        // 200, and the hash returned to find this client in the current list.
        X("mousemove", "--window", window, "70", "143", "click", "1");
        Service.WaitFor(() => service.Get("functions/v1/activity/pending").GetArrayLength() == 1, 30, "pairing pending");
        var hash = service.Get("functions/v1/activity/pending")[0].GetString()!;
        Assert.Equal(System.Net.HttpStatusCode.OK, service.Post("confirm", new { hash }));
        return hash;
    }

    /// <summary>
    /// Cast to nullable so FirstOrDefault yields null when no entry has the hash, rather than a
    /// default JsonElement.
    /// </summary>
    private static JsonElement? Current(Service service, string hash)
        => service.Get("functions/v1/activity/current").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(a => a!.Value.GetProperty("hash").GetString() == hash);

    [Fact]
    public void ActivityPairsPublishesPausesAndDisconnects()
    {
        using var service = new Service();
        // The game file is saved as a custom game before the program starts, then run with 300 so
        // it stays alive through the test.
        var executable = Programs.Game("stand-in-quest");
        var game = Detection.Custom(executable, "Stand-in Quest");
        new SecureSettings { CustomGames = [game] }.Save();
        using var running = Process.Start(executable, "300")!;
        var activity = StartActivity(service, out var window);
        try
        {
            void Click(int x, int y) => X("mousemove", "--window", window, x.ToString(), y.ToString(), "click", "1");
            var hash = Pair(service, window);

            Service.WaitFor(() => Current(service, hash)?.GetProperty("name").GetString() == "Stand-in Quest", 60, "game published");
            var published = Current(service, hash)!.Value;
            Assert.Equal(game.Key, published.GetProperty("key").GetString());
            // Artwork hash and start time must be JSON strings, not null.
            Assert.Equal(JsonValueKind.String, published.GetProperty("artwork_hash").ValueKind);
            Assert.Equal(JsonValueKind.String, published.GetProperty("started_at").ValueKind);

            // The button at 160,143 pauses: the entry stays but its name becomes JSON null.
            Click(160, 143);
            Service.WaitFor(() => Current(service, hash)?.GetProperty("name").ValueKind == JsonValueKind.Null, 15, "paused");
            // The token is read before disconnecting so it can be shown to be revoked.
            var token = SecureSettings.Load().Token!;

            // The same button at 70,143 now disconnects; the entry must vanish, the old token must
            // get 401 and the saved token must be cleared.
            Click(70, 143);
            Service.WaitFor(() => Current(service, hash) is null, 15, "disconnected");
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, service.Post("publish", new { }, token));
            Service.WaitFor(() => SecureSettings.Load().Token is null, 15, "token dropped");
        }
        finally { running.Kill(); Programs.End(activity, Programs.Settings); }
    }

    [Fact]
    public void ActivityCloseClearsThePublishedGameAndExits()
    {
        using var service = new Service();
        var executable = Programs.Game("closing-quest");
        new SecureSettings { CustomGames = [Detection.Custom(executable, "Closing Quest")] }.Save();
        using var running = Process.Start(executable, "300")!;
        var activity = StartActivity(service, out var window);
        try
        {
            var hash = Pair(service, window);
            Service.WaitFor(() => Current(service, hash)?.GetProperty("name").GetString() == "Closing Quest", 60, "game published");
            // The last tray item closes the program; after it exits, the entry must still exist
            // with a null name.
            Programs.TrayMenu(-1); // Close
            Assert.True(activity.WaitForExit(30000));
            Assert.Equal(JsonValueKind.Null, Current(service, hash)!.Value.GetProperty("name").ValueKind);
        }
        finally { running.Kill(); Programs.End(activity, Programs.Settings); }
    }

    [Fact]
    public void ActivityAddsGamesByNameAndRemovesThem()
    {
        using var service = new Service();
        // Saving empty settings clears custom games left by earlier tests.
        new SecureSettings().Save();
        var executable = Programs.Game("quest.exe");
        var activity = StartActivity(service, out var window);
        try
        {
            void AddGame(string name)
            {
                // The add button; its file dialog and the name prompt are found by title before
                // typing.
                X("mousemove", "--window", window, "255", "138", "click", "1");
                // The file dialog takes a typed path; the name prompt opens with the file's name.
                X("search", "--sync", "--onlyvisible", "--name", "\"^Open$\"");
                Thread.Sleep(1000);
                X("type", "--delay", "20", "\"" + executable + "\"");
                X("key", "Return");
                X("search", "--sync", "--onlyvisible", "--name", "\"^Add game$\"");
                Thread.Sleep(1000);
                // Clears the name the prompt fills in before the typed one.
                X("key", "ctrl+a", "BackSpace");
                if (name.Length > 0) X("type", "--delay", "20", "\"" + name + "\"");
                X("key", "Return");
                Thread.Sleep(1500);
            }
            // Confirming an empty name must add nothing.
            AddGame("");
            Assert.Empty(SecureSettings.Load().CustomGames);
            AddGame("Quest");
            var game = Assert.Single(SecureSettings.Load().CustomGames);
            Assert.Equal(("Quest", executable), (game.Name, game.Executable));
            // The list shows the game by its name: over the right half of its first row, wherever the
            // fonts put the list's top, only the form's and the list's backgrounds show.
            var geometry = Programs.Geometry(window);
            // Captures a 200 by 24 area right of the first row's start; any pixel outside the two
            // background colours leaves Except non-empty and fails the test.
            using (var row = Capture(geometry["X"] + 240, geometry["Y"] + 200, 200, 24))
                Assert.Empty(Enumerable.Range(0, row.Width * row.Height).Select(i => row.GetPixel(i % row.Width, i / row.Width).ToArgb())
                    .Except([Color.FromArgb(14, 20, 23).ToArgb(), Color.FromArgb(22, 31, 36).ToArgb()]));

            // Selects the first row, then clicks the remove button; the saved list must become
            // empty.
            X("mousemove", "--window", window, "100", "212", "click", "1");
            X("mousemove", "--window", window, "68", "353", "click", "1");
            Service.WaitFor(() => SecureSettings.Load().CustomGames.Count == 0, 15, "removed");
        }
        finally { Programs.End(activity, Programs.Settings); }
    }
}
