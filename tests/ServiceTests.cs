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
    private static string[] Served(Service service) => service.Get("served").EnumerateArray().Select(p => p.GetString()!).ToArray();

    private static string X(params string[] args) => Programs.Tool("xdotool", args);

    private static string DesktopWindow() => X("search", "--sync", "--name", "\"^ONYX 0.1$\"").Split('\n')[0];

    private static Dictionary<string, int> Geometry(string window)
        => X("getwindowgeometry", "--shell", window).Split('\n').Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]));

    private static void End(Process program, string data)
    {
        program.Kill();
        program.Dispose();
        // The browser the WebView2 stand-in started keeps its profile under the data folder.
        Process.Start("pkill", "-f \"" + data + "\"")!.WaitForExit();
    }

    [Fact]
    public void DesktopShowsTheAppWithItsCaptionAndLoadsDeepAndForwardedLinks()
    {
        using var service = new Service();
        var data = Programs.TempFolder();
        var desktop = Programs.Start(Programs.Desktop, service.DesktopEnvironment(data), "https://messenger.example/invite/x");
        try
        {
            Service.WaitFor(() => Served(service).Contains("/invite/x"), 90, "deep link loaded");
            var geometry = Geometry(DesktopWindow());
            // The caption takes the background of the page's onyx:chrome message.
            Service.WaitFor(() =>
            {
                using var pixel = new Bitmap(1, 1);
                using (var graphics = Graphics.FromImage(pixel)) graphics.CopyFromScreen(geometry["X"] + geometry["WIDTH"] / 2, geometry["Y"] + 12, 0, 0, new Size(1, 1));
                return pixel.GetPixel(0, 0).ToArgb() == Color.FromArgb(0x1d, 0x2b, 0x53).ToArgb();
            }, 30, "caption colours");

            // A second launch sends its address over the pipe as one line.
            using (var pipe = new NamedPipeClientStream(".", "ONYX.Desktop.v1", PipeDirection.Out, (PipeOptions)0x20000000))
            {
                pipe.Connect(5000);
                using var writer = new StreamWriter(pipe);
                writer.WriteLine("https://messenger.example/invite/pipe");
            }
            Service.WaitFor(() => Served(service).Contains("/invite/pipe"), 30, "forwarded link loaded");
        }
        finally { End(desktop, data); }
    }

    [Fact]
    public void DesktopOpensNewWindowsInPlaceAndFollowsThePagesFullScreen()
    {
        using var service = new Service();
        var data = Programs.TempFolder();
        var desktop = Programs.Start(Programs.Desktop, service.DesktopEnvironment(data));
        try
        {
            Service.WaitFor(() => Served(service).Contains("/app/"), 90, "app loaded");
            var window = DesktopWindow();
            Thread.Sleep(3000);
            // The page's links and buttons, below the 28 px caption (stubs/onyx-service/app.html).
            X("mousemove", "--window", window, "100", "300", "click", "1");
            // The popup's own load (closed once handled), then the same address in the window.
            Service.WaitFor(() => Served(service).Count(p => p == "/invite/popup") >= 2, 30, "new window opened in place");
            Thread.Sleep(2000);
            X("mousemove", "--window", window, "80", "378", "click", "1");
            Service.WaitFor(() => Geometry(window)["WIDTH"] >= 1900 && Geometry(window)["Y"] <= 0, 30, "full screen");
        }
        finally { End(desktop, data); }
    }

    [Fact]
    public void ActivityPairsPublishesPausesAndDisconnects()
    {
        using var service = new Service();
        var data = Programs.Settings;
        var executable = Programs.Game("stand-in-quest");
        var game = Detection.Custom(executable, "Stand-in Quest");
        new SecureSettings { CustomGames = [game] }.Save();
        using var running = Process.Start(executable, "300")!;
        var activity = Programs.Start(Programs.Activity, new Dictionary<string, string>
        {
            ["XDG_DATA_HOME"] = data,
            ["ONYX_ACTIVITY_ENDPOINT"] = service.Functions + "publish"
        });
        try
        {
            var window = X("search", "--sync", "--name", "\"Game activity\"").Split('\n')[0];
            Thread.Sleep(1500);
            void Click(int x, int y) => X("mousemove", "--window", window, x.ToString(), y.ToString(), "click", "1");
            JsonElement? Current(string hash) => service.Get("functions/v1/activity/current").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(a => a!.Value.GetProperty("hash").GetString() == hash);

            // Mono 6.8 cannot hand an address to the system browser (Process.Start with
            // UseShellExecute fails), so the code is confirmed from the web app's pending list.
            Click(70, 143);
            Service.WaitFor(() => service.Get("functions/v1/activity/pending").GetArrayLength() == 1, 30, "pairing pending");
            var hash = service.Get("functions/v1/activity/pending")[0].GetString()!;
            Assert.Equal(System.Net.HttpStatusCode.OK, service.Post("confirm", new { hash }));

            Service.WaitFor(() => Current(hash)?.GetProperty("name").GetString() == "Stand-in Quest", 60, "game published");
            var published = Current(hash)!.Value;
            Assert.Equal(game.Key, published.GetProperty("key").GetString());
            Assert.Equal(JsonValueKind.String, published.GetProperty("artwork_hash").ValueKind);
            Assert.Equal(JsonValueKind.String, published.GetProperty("started_at").ValueKind);

            Click(160, 143);
            Service.WaitFor(() => Current(hash)?.GetProperty("name").ValueKind == JsonValueKind.Null, 15, "paused");
            var token = SecureSettings.Load().Token!;

            Click(70, 143);
            Service.WaitFor(() => Current(hash) is null, 15, "disconnected");
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, service.Post("publish", new { }, token));
            Service.WaitFor(() => SecureSettings.Load().Token is null, 15, "token dropped");
        }
        finally { running.Kill(); End(activity, data); }
    }
}
