/*
 * Runs the ONYX service program as its own dotnet process for one test, on two loopback ports
 * picked when the object is built, and gives tests HTTP helpers against its plain port. Get parses
 * a JSON reply and Post sends a JSON body to an activity function with an optional bearer token.
 * WaitFor is the polling helper that every other test file uses. Dispose closes the client and
 * kills the process if one was started.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Onyx.Tests;

/// <summary>The ONYX service stand-in, started for one test on free loopback ports.</summary>
internal sealed class Service : IDisposable
{
    private Process? process;
    private readonly HttpClient client = new();
    /// <summary>
    /// Both ports are chosen at field initialisation, before Start, so the URLs and the environment
    /// handed to other programs are fixed even when the service starts later.
    /// </summary>
    public readonly int HttpsPort = FreePort(), HttpPort = FreePort();

    /// <summary>Starts it at once, or later with Start for a program that starts before it.</summary>
    public Service(bool start = true)
    {
        if (start) Start();
    }

    public void Start()
    {
        // Takes the configuration folder from the desktop path: two GetDirectoryName steps turn
        // ".../bin/Debug/net48/ONYX.exe" into ".../bin/Debug", and GetFileName gives "Debug".
        var dll = Path.Combine(Programs.Root, "stubs", "onyx-service", "bin", Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Programs.Desktop))!), "net10.0", "onyx-service.dll");
        var start = new ProcessStartInfo("dotnet", "\"" + dll + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["ONYX_SERVICE_HTTPS_PORT"] = HttpsPort.ToString();
        start.EnvironmentVariables["ONYX_SERVICE_HTTP_PORT"] = HttpPort.ToString();
        process = Process.Start(start)!;
        // Blocks until the service prints its first line, which serves as the ready signal, so
        // Start returns only once it is listening.
        process.StandardOutput.ReadLine();
    }

    public string Functions => $"http://127.0.0.1:{HttpPort}/functions/v1/activity/";

    /// <summary>What ONYX Desktop needs to reach the web app here.</summary>
    public Dictionary<string, string> DesktopEnvironment(string data) => new()
    {
        ["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = $"--host-resolver-rules=\"MAP messenger.example 127.0.0.1:{HttpsPort}\" --ignore-certificate-errors",
        ["XDG_DATA_HOME"] = data, ["BROWSER"] = "true"
    };

    /// <summary>
    /// Clone makes the element independent of the parsed document, which is not kept.
    /// </summary>
    public JsonElement Get(string path) => JsonDocument.Parse(client.GetStringAsync($"http://127.0.0.1:{HttpPort}/{path}").Result).RootElement.Clone();

    public HttpStatusCode Post(string function, object body, string? token = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Functions + function) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        // Blocks on the request and returns only the status code; the reply body is dropped.
        using var response = client.SendAsync(request).Result;
        return response.StatusCode;
    }

    /// <summary>Polls until the condition holds, for at most the given seconds.</summary>
    public static void WaitFor(Func<bool> condition, int seconds, string what)
    {
        // The condition is tested before the deadline, so one that already holds returns at once;
        // otherwise it is checked every 250 ms, about 60 times for 15 s, and a TimeoutException
        // names what was awaited.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
            Thread.Sleep(250);
        }
    }

    private static int FreePort()
    {
        // Port 0 makes the system choose a free port; the listener is stopped so the service can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        client.Dispose();
        // The process is null for a service built with start false whose Start never ran.
        process?.Kill();
        process?.Dispose();
    }
}
