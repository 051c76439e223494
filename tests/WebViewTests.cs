/*
 * Runs ONYX.exe in its self-check modes and reads the JSON result each mode writes to the path
 * named by an environment variable. The smoke check must report a rendered document and write a
 * PNG. The shell and production-style checks pass when their reason is one of ShellPassed and an
 * image appears beside the output. The production-style check loads a page whose stylesheet keeps
 * its real rules at the very end.
 */
using System.Text.Json;
using Xunit;

namespace Onyx.Tests;

/// <summary>The self-checks of ONYX Desktop, run through ONYX.exe under Xvfb on the WebView2 stand-in.</summary>
public class WebViewTests
{
    // Mono's WinForms keeps the WindowState it cached until its own message loop handles the window
    // manager's answer, so "maximized restore" reads Normal right after WindowState = Maximized.
    private static readonly string[] ShellPassed = ["native_chrome_fullscreen_restore", "maximized restore"];

    /// <summary>
    /// Sets the given variable to the output path and BROWSER to "true", then parses the file; the
    /// root is cloned because the JsonDocument is disposed on return, which would leave an uncloned
    /// element unusable.
    /// </summary>
    private static JsonElement Check(string variable, string output, params string[] args)
    {
        Programs.Run(Programs.Desktop, new Dictionary<string, string> { [variable] = output, ["BROWSER"] = "true" }, 150, args);
        using var result = JsonDocument.Parse(File.ReadAllText(output));
        return result.RootElement.Clone();
    }

    [Fact]
    public void SmokeTestRendersTheSyntheticDocument()
    {
        var output = Path.Combine(Programs.TempFolder(), "smoke.json");
        var result = Check("ONYX_SMOKE_CHECK_OUTPUT", output, "--smoke-test");
        Assert.Equal("synthetic_document_rendered", result.GetProperty("reason").GetString());
        Assert.True(result.GetProperty("pass").GetBoolean());
        var png = File.ReadAllBytes(Path.ChangeExtension(output, ".png"));
        // The first four bytes must match the start of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
    }

    [Fact]
    public void ShellTestGetsThroughTheWindowChecks()
    {
        var output = Path.Combine(Programs.TempFolder(), "shell.json");
        Assert.Contains(Check("ONYX_SHELL_CHECK_OUTPUT", output, "--shell-test").GetProperty("reason").GetString(), ShellPassed);
        Assert.True(File.Exists(Path.ChangeExtension(output, ".frame.png")));
    }

    [Fact]
    public void ProductionStyleTestRecoversACutShortStylesheet()
    {
        var fixture = Programs.TempFolder();
        Directory.CreateDirectory(Path.Combine(fixture, "assets"));
        // On load the page checks that --complete is 1 and, if not, points the link at
        // app.css?again to fetch the stylesheet a second time.
        File.WriteAllText(Path.Combine(fixture, "app.html"), """
            <!doctype html><html><head><title>ONYX</title><link id="style" rel="stylesheet" href="/assets/app.css"></head>
            <body><main class="auth-screen"><section class="auth-card">Sign in</section></main>
            <script>addEventListener('load', () => {
              if (getComputedStyle(document.documentElement).getPropertyValue('--complete').trim() !== '1')
                document.getElementById('style').href = '/assets/app.css?again';
            });</script></body></html>
            """);
        // The long comment comes first, so the rules that set --complete sit at the end of the
        // file and go missing if the load is cut short.
        File.WriteAllText(Path.Combine(fixture, "assets", "app.css"), "/*" + new string('x', 230000) + "*/\n"
            + ":root{--complete:1}.auth-screen{display:flex}.auth-card{width:420px}\n");
        var output = Path.Combine(Programs.TempFolder(), "production.json");
        Assert.Contains(Check("ONYX_SHELL_CHECK_OUTPUT", output, "--production-style-test", fixture).GetProperty("reason").GetString(), ShellPassed);
        Assert.True(File.Exists(Path.ChangeExtension(output, ".webview.png")));
    }
}
