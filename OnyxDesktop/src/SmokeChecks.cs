/*
 * Runs a one-shot WebView2 runtime check in a hidden off-screen window and reports pass or fail
 * through the exit code and an optional JSON file. When the form is shown, it builds a browser
 * with its own profile folder and blocks permissions, host objects and web messages. Every request
 * is answered with an inline HTML fixture, and navigation is limited to what DesktopPolicy
 * accepts. After the page loads, a script clicks the fixture's button and checks the changed
 * title. Success, failure or the 30-second timer all end in Finish, which acts only once.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Onyx.Desktop;

internal sealed class SmokeChecks : Form
{
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.Timer timeout = new() { Interval = 30000 };
    /// <summary>
    /// A new GUID per run gives each check its own WebView2 user data folder, so no cookies or
    /// cache are shared with other runs or with the app.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "onyx-smoke-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set by Finish so that a late timeout tick or navigation callback cannot report a second
    /// result.
    /// </summary>
    private bool done;

    public SmokeChecks()
    {
        Text = "ONYX runtime check";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        // Far off-screen, so the form can be shown and render, which Shown and the capture need,
        // without appearing to the user.
        Location = new Point(-20000, -20000);
        Size = new Size(1000, 800);
        Controls.Add(browser);
        timeout.Tick += (_, _) => Finish(false, "timeout");
        Shown += async (_, _) =>
        {
            timeout.Start();
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: directory);
                await browser.EnsureCoreWebView2Async(environment);
                var core = browser.CoreWebView2;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                // The "*" filter in every resource context routes every request through the
                // handler below, so the check needs no network or files.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (_, e) => e.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes("<!doctype html><html><body><h1>ONYX native fixture</h1><button id='test'>Test</button><script>document.querySelector('#test').onclick=()=>document.title='fixture-clicked';</script></body></html>")),
                    200,
                    "OK",
                    "Content-Type: text/html");
                // Any navigation whose URI fails DesktopPolicy.IsOnyx is cancelled, including one
                // to Home if it does not pass.
                core.NavigationStarting += (_, e) => { if (!DesktopPolicy.IsOnyx(e.Uri)) e.Cancel = true; };
                core.NavigationCompleted += async (_, e) =>
                {
                    if (done) return;
                    try
                    {
                        if (!e.IsSuccess) { Finish(false, "navigation"); return; }
                        // ExecuteScriptAsync returns the last expression as JSON, so the title
                        // comes back wrapped in quotes; the comparison below expects that form.
                        var result = await core.ExecuteScriptAsync("document.querySelector('#test').click();document.title");
                        if (result != "\"fixture-clicked\"") { Finish(false, "script"); return; }
                        var output = Environment.GetEnvironmentVariable("ONYX_SMOKE_CHECK_OUTPUT");
                        if (output != null)
                        {
                            // The screenshot goes next to the report path with a .png extension.
                            using var screenshot = File.Create(Path.ChangeExtension(output, ".png"));
                            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, screenshot);
                        }
                        Finish(true, "synthetic_document_rendered");
                    }
                    catch (Exception)
                    {
                        Finish(false, "script_or_capture");
                    }
                };
                core.Navigate(DesktopPolicy.Home);
            }
            catch (Exception)
            {
                Finish(false, "runtime_initialization");
            }
        };
        FormClosed += (_, _) => { timeout.Dispose(); browser.Dispose(); };
    }

    /// <summary>
    /// Finish writes the report, sets the process exit code (0 pass, 1 fail) and closes the form,
    /// whose FormClosed handler disposes the timer and browser.
    /// </summary>
    private void Finish(bool pass, string reason)
    {
        // The first caller wins. For example, if the timer fires at 30 s and navigation completes
        // later, only "timeout" is recorded.
        if (done) return;
        done = true;
        timeout.Stop();
        var output = Environment.GetEnvironmentVariable("ONYX_SMOKE_CHECK_OUTPUT");
        if (output != null)
            File.WriteAllText(output, JsonSerializer.Serialize(new { pass, reason, target = 0, nested_startup = false, self_relaunch = false }));
        Environment.ExitCode = pass ? 0 : 1;
        Close();
    }
}
