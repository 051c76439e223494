/*
 * Hosts the web app in a custom-chrome window that holds a WebView2 browser, a fallback status
 * panel with retry and open-in-browser buttons, and a tray icon menu. The constructor builds the
 * controls and wires events. When the form is first shown, Initialize creates the WebView2
 * environment, installs the navigation, permission, notification and failure handlers, and loads
 * the starting address. Navigation ids go through a NavigationState so that only the current
 * navigation's completion is acted on, and failed loads are retried through RecoverNavigation. In
 * synthetic mode the window runs offscreen against canned responses, and CheckShell drives a
 * scripted layout and fullscreen test, writes a result and closes.
 */
namespace Onyx.Desktop;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Velopack;
using Velopack.Sources;

sealed class DesktopWindow : WindowChrome
{
    readonly WebView2 browser = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(15, 20, 23) };
    readonly Panel fallback = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 20, 23) };
    readonly Label status = new() { AutoSize = true, TextAlign = ContentAlignment.MiddleCenter };
    readonly PictureBox logo = new() { Size = new(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
    readonly Button retry = new() { AutoSize = true, FlatStyle = FlatStyle.Flat };
    readonly Button openBrowser = new() { AutoSize = true, FlatStyle = FlatStyle.Flat };
    readonly NotifyIcon tray = new();
    /// <summary>
    /// Cancelled and disposed in FormClosed. Listen waits on it, and every retry delay token is
    /// linked to it, so closing the form ends both.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly string initial;
    /// <summary>
    /// True for the offscreen self-test. That mode has no tray and no pipe listener, answers every
    /// request with canned responses, denies every permission, and runs CheckShell after the first
    /// successful load.
    /// </summary>
    readonly bool synthetic;
    readonly string? fixtureDirectory;
    /// <summary>
    /// Counts CSS files served from fixtures. The first is truncated, and CheckShell requires at
    /// least two, which proves the stylesheet was requested again.
    /// </summary>
    int syntheticStyles;
    /// <summary>
    /// Counts document requests in synthetic mode. The first two fail with 503, and CheckShell
    /// requires exactly three.
    /// </summary>
    int syntheticDocuments;
    /// <summary>
    /// Set once Initialize has installed its handlers, and cleared when the browser process exits.
    /// Navigate, NavigateHistory and HandleKeys check it before touching CoreWebView2.
    /// </summary>
    bool initialized;
    /// <summary>
    /// Set when an accepted navigation starts and cleared when the current one completes. While it
    /// is set, addresses from the pipe are parked in pendingAddress instead of navigated.
    /// </summary>
    bool loading;
    bool quitting;
    /// <summary>
    /// Guards Initialize against running twice at once, since both Shown and ReloadView call it.
    /// </summary>
    bool booting;
    /// <summary>
    /// Set when the browser process exits or a reload or retry throws. ReloadView then launches a
    /// new process instead of reloading.
    /// </summary>
    bool restartRequired;
    /// <summary>
    /// Records whether the window was already fullscreen when the page made an element fullscreen,
    /// so leaving the element returns the window to that same state.
    /// </summary>
    bool restoreFullScreenAfterHtml;
    /// <summary>
    /// History availability reported by the page through web messages. It is combined with
    /// WebView2's own history and reset at every navigation start.
    /// </summary>
    bool webBack;
    bool webForward;
    readonly NavigationState navigation = new();
    /// <summary>
    /// Token for the pending retry wait. A new navigation start or a newer retry cancels it.
    /// </summary>
    CancellationTokenSource? retryDelay;
    /// <summary>
    /// Holds one address received over the pipe while loading. A newer address overwrites it, and
    /// it is navigated after the next successful completion.
    /// </summary>
    string? pendingAddress;
    ToolStripMenuItem? updateItem;
    /// <summary>
    /// The web notification currently shown as a tray balloon. It is reported closed when it is
    /// replaced or the balloon closes.
    /// </summary>
    CoreWebView2Notification? notification;
    protected override bool ActivateModeChange => !synthetic;
    /// <summary>
    /// Coalesces QueueBrowserVisibility calls so that at most one posted update is pending.
    /// </summary>
    bool visibilityQueued;
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Builds and styles the controls and wires every event. Nothing touches WebView2 until the
    /// Shown handler calls Initialize.
    /// </summary>
    public DesktopWindow(string address, bool synthetic = false, string? fixtureDirectory = null)
    {
        this.synthetic = synthetic;
        // Fixtures are discarded outside synthetic mode.
        this.fixtureDirectory = synthetic ? fixtureDirectory : null;
        initial = address;
        Text = "ONYX 0.1"; BackColor = Color.FromArgb(15, 20, 23); ForeColor = Color.FromArgb(233, 238, 241);
        Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi; MinimumSize = new(760, 560); ClientSize = new(1280, 800); StartPosition = FormStartPosition.CenterScreen;
        if (synthetic)
        {
            // Places the self-test window far outside the screens and keeps it out of the taskbar.
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000);
        }
        // When the embedded icon resource is missing, the form keeps its default icon and the tray
        // falls back to the system application icon.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Onyx.Desktop.onyx.ico");
        if (stream != null) { Icon = new Icon(stream); tray.Icon = Icon; logo.Image = Icon.ToBitmap(); }
        tray.Icon ??= SystemIcons.Application; tray.Text = "ONYX 0.1";
        retry.Text = Localizer.Translate("Try again");
        openBrowser.Text = Localizer.Translate("Open in browser");
        foreach (var button in new[] { retry, openBrowser })
        {
            button.BackColor = Color.FromArgb(30, 41, 47); button.ForeColor = ForeColor; button.Padding = new(18, 9, 18, 9);
            button.FlatAppearance.BorderSize = 0; button.Cursor = Cursors.Hand;
        }
        retry.BackColor = Color.FromArgb(16, 185, 129); retry.ForeColor = Color.FromArgb(7, 16, 12); retry.Font = new(Font, FontStyle.Bold);
        status.ForeColor = Color.FromArgb(153, 172, 181); status.Font = new(Font, FontStyle.Regular);
        // Try again reuses ReloadView, which chooses between a process restart, a fresh Initialize
        // and a plain reload.
        retry.Click += async (_, _) => await ReloadView();
        openBrowser.Click += (_, _) => External(DesktopPolicy.Home);
        fallback.Controls.AddRange([logo, status, retry, openBrowser]);
        fallback.Resize += (_, _) => LayoutFallback();
        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(browser);
        content.Controls.Add(fallback);
        Controls.Add(content);
        MountChrome();
        // The fallback panel covers the browser until the first successful load hides it.
        fallback.BringToFront();
        // A null message gives the bare panel: logo only, no text and no buttons.
        ShowStatus(null);
        SetContext("");
        SetHistory(false, false);
        BackRequested += () => NavigateHistory(true);
        ForwardRequested += () => NavigateHistory(false);
        var menu = new ContextMenuStrip();
        menu.Items.Add(Localizer.Translate("Open ONYX"), null, (_, _) => RestoreWindow());
        menu.Items.Add(Localizer.Translate("Reload"), null, async (_, _) => await ReloadView());
        menu.Items.Add(Localizer.Translate("Game activity"), null, (_, _) => OpenActivity());
        // The update menu item exists only when a feed is configured. CheckUpdates returns early
        // when updateItem is null.
        if (DesktopPolicy.UpdateFeed != null) { updateItem = new(Localizer.Translate("Check for updates")); updateItem.Click += async (_, _) => await CheckUpdates(); menu.Items.Add(updateItem); }
        menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(Localizer.Translate("Quit ONYX"), null, (_, _) => Quit());
        // Clicking the balloon restores the window and reports the click to the page's
        // notification. Closing it reports closed. Both clear the reference so one notification is
        // never reported twice.
        tray.ContextMenuStrip = menu; tray.DoubleClick += (_, _) => RestoreWindow(); tray.BalloonTipClicked += (_, _) => { RestoreWindow(); notification?.ReportClicked(); notification = null; }; tray.BalloonTipClosed += (_, _) => { notification?.ReportClosed(); notification = null; };
        // The tray and pipe listener start only outside synthetic mode. Listen is not awaited and
        // keeps running for the form's lifetime.
        Shown += async (_, _) => { if (!synthetic) { tray.Visible = true; Listen(); } await Initialize(); };
        // A user close hides the window to the tray instead. The close goes through only once
        // quitting is set, or for other close reasons.
        FormClosing += (_, e) => { if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // lifetime is cancelled first so that Listen and any retry wait stop before the controls
        // are disposed.
        FormClosed += (_, _) => { lifetime.Cancel(); tray.Visible = false; tray.Dispose(); browser.Dispose(); lifetime.Dispose(); };
        // The browser's visibility is recomputed on resize, on a change of visibility, and on
        // activation.
        Resize += (_, _) => QueueBrowserVisibility();
        VisibleChanged += (_, _) => QueueBrowserVisibility();
        Activated += (_, _) => QueueBrowserVisibility();
        KeyPreview = true; KeyDown += HandleKeys;
        browser.KeyDown += HandleKeys;
        // Marking Escape and F11 as input keys lets them reach the browser's KeyDown, and so
        // HandleKeys.
        browser.PreviewKeyDown += (_, e) => { if (e.KeyCode is Keys.Escape or Keys.F11) e.IsInputKey = true; };
    }

    /// <summary>
    /// Calls DwmSetWindowAttribute with the value 1 on each newly created handle and ignores the
    /// return value.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// Centres the 64-pixel logo, puts the status text 88 px below it, and places the two buttons
    /// 12 px apart 132 px below its top. The top is clamped to at least 30: a 500 px panel gives
    /// 250 − 80 = 170, and a 200 px panel gives 20, which becomes 30.
    /// </summary>
    void LayoutFallback()
    {
        int center = fallback.ClientSize.Width / 2, top = Math.Max(30, fallback.ClientSize.Height / 2 - 80);
        logo.Location = new(center - 32, top);
        status.Location = new(center - status.Width / 2, top + 88);
        retry.Location = new(center - retry.Width - 6, top + 132);
        openBrowser.Location = new(center + 6, top + 132);
    }

    /// <summary>
    /// Translates and shows a message with both buttons. A null message clears the text and hides
    /// both buttons. The panel is always brought to the front. After disposal the method does
    /// nothing.
    /// </summary>
    void ShowStatus(string? message)
    {
        if (IsDisposed || Disposing) return;
        fallback.Visible = true; fallback.BringToFront();
        status.Text = message == null ? "" : Localizer.Translate(message);
        retry.Visible = openBrowser.Visible = message != null;
        LayoutFallback();
    }

    /// <summary>
    /// A synthetic run gets a fresh temporary profile folder each time. A normal run reuses its
    /// profile under local application data.
    /// </summary>
    async Task Initialize()
    {
        if (booting || IsDisposed) return;
        booting = true;
        ShowStatus(null);
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ONYX", "Desktop", "WebView2");
            if (synthetic) folder = Path.Combine(Path.GetTempPath(), "onyx-shell-" + Guid.NewGuid().ToString("N"));
            CoreWebView2Environment? env;
            try
            {
                env = await CoreWebView2Environment.CreateAsync(null, folder);
                // The form can close during either await, so each await is followed by a disposal
                // check.
                if (IsDisposed) return;
                await browser.EnsureCoreWebView2Async(env);
                if (IsDisposed) return;
                var core = browser.CoreWebView2;
                if (synthetic)
                {
                    // Every request is intercepted in synthetic mode, so each request gets one of
                    // the canned responses below.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += (_, e) =>
                    {
                        // The first two document requests fail regardless of fixtures. From the
                        // third on, documents are served normally.
                        bool syntheticFailure = e.ResourceContext == CoreWebView2WebResourceContext.Document && ++syntheticDocuments <= 2;
                        if (fixtureDirectory != null && !syntheticFailure)
                        {
                            // Only app URLs are served from fixtures. Paths under assets/ or
                            // brand/ map to files, and app, app/ and login/ map to app.html.
                            // Anything else gets a 403 JSON body.
                            var request=new Uri(e.Request.Uri); var requested=request.AbsolutePath.TrimStart('/');
                            bool style=DesktopPolicy.IsOnyx(e.Request.Uri)&&(requested.StartsWith("assets/")||requested.StartsWith("brand/")||requested=="app"||requested=="app/"||requested=="login/");
                            if(style){
                                // The resolved full path must start with the fixture directory
                                // plus a separator. Requests whose path resolves outside it, for
                                // example through "..", get the 403.
                                string assets=Path.GetFullPath(fixtureDirectory)+Path.DirectorySeparatorChar;
                                string path=Path.GetFullPath(Path.Combine(assets,requested.StartsWith("assets/")||requested.StartsWith("brand/")?requested:"app.html"));
                                if(path.StartsWith(assets,StringComparison.OrdinalIgnoreCase)&&File.Exists(path)){
                                    var data=File.ReadAllBytes(path);
                                    var extension=Path.GetExtension(path);
                                    // Only the first CSS file served is cut to at most 218952
                                    // bytes. Later ones are served whole.
                                    if(extension==".css"&&++syntheticStyles==1)data=data[..Math.Min(218952,data.Length)];
                                    // Unknown extensions are sent as application/octet-stream.
                                    var type=extension switch{".html"=>"text/html",".css"=>"text/css",".js"=>"text/javascript",".woff2"=>"font/woff2",".png"=>"image/png",".webp"=>"image/webp",_=>"application/octet-stream"};
                                    e.Response=env.CreateWebResourceResponse(new MemoryStream(data),200,"OK","Content-Type: "+type);return;
                                }
                            }
                            e.Response=env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("{\"error\":\"synthetic_style_test\"}")),403,"Forbidden","Content-Type: application/json");return;
                        }
                        // Without fixtures, and for the two failing documents, every request gets
                        // the same inline page: 503 when failing, otherwise 200.
                        e.Response=env.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("<!doctype html><html><title>Local window check</title><body style='margin:0;background:#0e1417;color:#e9eef1;font:18px Segoe UI;padding:32px'><h1>Local ONYX window test</h1><p>Synthetic content. No accounts or network.</p></body></html>")),syntheticFailure?503:200,syntheticFailure?"Unavailable":"OK","Content-Type: text/html");
                    };
                }
                // The built-in error page is off, so failures show the fallback panel and go
                // through RecoverNavigation instead. Web messages stay on for ChromeMessage.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.UserAgent += " ONYXDesktop/0.2.3";
                // Navigations outside the app are cancelled. They open in the system browser only
                // when user-initiated, or when an app page navigates to a payment address. An
                // accepted navigation resets page history and context, cancels any retry wait,
                // records its id as current and marks loading.
                core.NavigationStarting += (_, e) =>
                {
                    if (!DesktopPolicy.IsOnyx(e.Uri))
                    {
                        e.Cancel = true;
                        if (e.IsUserInitiated || (DesktopPolicy.IsOnyx(core.Source) && DesktopPolicy.IsPayment(e.Uri))) External(e.Uri);
                        return;
                    }
                    webBack = webForward = false; SetHistory(false, false); SetContext(""); retryDelay?.Cancel(); navigation.Start(e.NavigationId); loading = true;
                };
                // New windows never open in the app. User-initiated app links load in the main
                // view, other user-initiated links go to the system browser, and scripted popups
                // are dropped.
                core.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    if (!e.IsUserInitiated) return;
                    if (DesktopPolicy.IsOnyx(e.Uri)) Navigate(e.Uri); else External(e.Uri);
                };
                core.PermissionRequested += (_, e) =>
                {
                    // WebView2 remembers a site decision, so an old allow cannot
                    // survive an origin transition or a revoked default setting.
                    if (!DesktopPolicy.MayNotify(e.Uri, core.Source)) e.State = CoreWebView2PermissionState.Deny;
                    // Synthetic mode denies every permission, whatever the policy allowed.
                    if (synthetic) e.State = CoreWebView2PermissionState.Deny;
                };
                // Certificate errors always cancel the load, and external URI schemes are always
                // blocked.
                core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
                // A history button is enabled when either the page or WebView2 reports history in
                // that direction.
                core.HistoryChanged += (_, _) => SetHistory(webBack || core.CanGoBack, webForward || core.CanGoForward);
                core.WebMessageReceived += (_, e) =>
                {
                    // ChromeMessage.Read weighs the message origin against the current page and
                    // returns null to reject it. An accepted message carries appearance and the
                    // page's history flags.
                    var accepted = ChromeMessage.Read(e.Source, core.Source, e.WebMessageAsJson);
                    if (accepted != null) { SetAppearance(accepted); webBack = accepted.CanBack; webForward = accepted.CanForward; SetHistory(webBack || core.CanGoBack, webForward || core.CanGoForward); }
                };
                // If the user pressed F11 and a video then goes fullscreen, the window stays
                // fullscreen when the video exits, because the flag recorded true.
                core.ContainsFullScreenElementChanged += (_, _) =>
                {
                    if (core.ContainsFullScreenElement) { restoreFullScreenAfterHtml = IsFullScreen; SetFullScreen(true); }
                    else { SetFullScreen(restoreFullScreenAfterHtml); restoreFullScreenAfterHtml = false; }
                };
                core.NavigationCompleted += async (_, e) =>
                {
                    // Completions of superseded navigations are ignored, so a stale failure does
                    // not start a retry.
                    if (e.NavigationId != navigation.Current) return;
                    loading = false;
                    // Success needs both IsSuccess and a status below 400, so a 503 page counts as
                    // a failure. Complete receives whether the load was cancelled and decides
                    // whether recovery is needed.
                    bool failure = navigation.Complete(e.NavigationId, e.IsSuccess && e.HttpStatusCode < 400, e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled);
                    // On success the fallback is hidden. A synthetic run then starts CheckShell.
                    // Otherwise a parked pipe address is taken once and navigated.
                    if (e.IsSuccess && e.HttpStatusCode < 400) { fallback.Visible = false; if (synthetic) await CheckShell(); else if (pendingAddress != null) { var pending = pendingAddress; pendingAddress = null; Navigate(pending); } }
                    else if (failure) await RecoverNavigation(e.NavigationId);
                };
                core.NotificationReceived += (_, e) =>
                {
                    // Desktop notification credentials cross the process boundary. A late
                    // callback from a previous origin may be reported closed but never shown.
                    if (!DesktopPolicy.MayNotify(e.SenderOrigin, core.Source))
                    {
                        e.Handled = true; e.Notification.ReportClosed(); return;
                    }
                    e.Handled = true; notification?.ReportClosed(); notification = e.Notification;
                    // The title is capped at 63 characters and the body at 255. Short keeps
                    // count-1 characters plus an ellipsis, so a 300-character body becomes 254
                    // characters plus "…". The balloon text may not be empty, so an empty body
                    // shows as one space under the title.
                    tray.ShowBalloonTip(5000, Short(notification.Title, 63), Short(notification.Body is { Length: > 0 } body ? body : " ", 255), ToolTipIcon.None);
                    // Reported shown only after the balloon has been displayed.
                    notification.ReportShown();
                };
                core.ProcessFailed += (_, e) =>
                {
                    // When the renderer exits, the current navigation is retried. When the browser
                    // process exits, the view is marked uninitialized and restartRequired, so the
                    // next Try again relaunches the process through ReloadView.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) { navigation.ProcessExited(); ShowStatus(null); _ = RecoverNavigation(navigation.Current); }
                    else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) { navigation.ProcessExited(); initialized = false; restartRequired = true; ShowStatus("Connection interrupted"); }
                };
                // Set before Navigate, because Navigate returns early while initialized is false.
                initialized = true;
                Navigate(initial);
            }
            catch (WebView2RuntimeNotFoundException) { ShowStatus("Install Microsoft Edge WebView2 Runtime to open ONYX."); }
            catch (Exception) { ShowStatus("Connection interrupted"); }
        }
        finally { booting = false; }
    }

    /// <summary>
    /// Ignores non-app addresses and calls made before initialization. The blank panel stays up
    /// while the navigation state is not Ready.
    /// </summary>
    void Navigate(string address)
    {
        if (!initialized || !DesktopPolicy.IsOnyx(address)) return;
        if (!navigation.Ready) ShowStatus(null);
        browser.CoreWebView2.Navigate(address);
    }

    /// <summary>
    /// Attached to both the form and the browser, so already-handled keys are skipped. F11 and
    /// Alt+Enter toggle fullscreen. Escape leaves fullscreen unless a page element holds it, in
    /// which case the key is left to the page. F5 and Ctrl+R reload.
    /// </summary>
    void HandleKeys(object? sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        if (e.KeyCode == Keys.F11 || (e.Alt && e.KeyCode == Keys.Return))
        {
            e.Handled = e.SuppressKeyPress = true;
            // The restore flag is cleared before exiting the element, so the window also leaves
            // fullscreen instead of returning to it.
            if (initialized && browser.CoreWebView2.ContainsFullScreenElement) { restoreFullScreenAfterHtml = false; browser.CoreWebView2.ExecuteScriptAsync("document.exitFullscreen()"); SetFullScreen(false); }
            else SetFullScreen(!IsFullScreen);
        }
        else if (e.KeyCode == Keys.Escape && IsFullScreen)
        {
            if (initialized && browser.CoreWebView2.ContainsFullScreenElement) return;
            e.Handled = e.SuppressKeyPress = true;
            SetFullScreen(false);
        }
        else if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
        {
            e.Handled = e.SuppressKeyPress = true;
            _ = ReloadView();
        }
    }

    /// <summary>
    /// Prefers history reported by the page, posting an onyx:navigate message with the direction.
    /// Otherwise it falls back to WebView2's own GoBack or GoForward.
    /// </summary>
    void NavigateHistory(bool back)
    {
        if (!initialized || !DesktopPolicy.IsOnyx(browser.CoreWebView2.Source)) return;
        var core = browser.CoreWebView2;
        if (back ? webBack : webForward)
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new Dictionary<string,string> { ["type"] = "onyx:navigate", ["direction"] = back ? "back" : "forward" }));
        else if (back && core.CanGoBack) core.GoBack();
        else if (!back && core.CanGoForward) core.GoForward();
    }

    /// <summary>
    /// Runs the synthetic checks in order. Any failure throws a message that ShellResult records.
    /// The window is closed with quitting set whether the checks pass or fail.
    /// </summary>
    async Task CheckShell()
    {
        bool pass = false;
        try
        {
            await Task.Delay(120);
            if (fixtureDirectory != null)
            {
                bool hidden=false;
                // Polls up to 80 times at 100 ms, about 8 seconds, for a flex auth screen whose
                // card is 400 to 460 px wide.
                for(int i=0;i<80&&!hidden;i++){
                    await Task.Delay(100);
                    hidden=await browser.CoreWebView2.ExecuteScriptAsync("(()=>{const card=document.querySelector('.auth-card'),screen=document.querySelector('.auth-screen');return !!card&&!!screen&&getComputedStyle(screen).display==='flex'&&card.getBoundingClientRect().width<=460&&card.getBoundingClientRect().width>=400})()")=="true";
                }
                if(!hidden||syntheticStyles<2)throw new InvalidOperationException("production CSS recovery/layout");
                if(Environment.GetEnvironmentVariable("ONYX_SHELL_CHECK_OUTPUT") is string webviewOutput)
                    using(var stream=File.Create(Path.ChangeExtension(webviewOutput,".webview.png")))
                        await browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,stream);
            }
            // Two controlled synthetic documents confirm that bounded navigation
            // recovery requests a third exact address; no timing-sensitive router.
            if (syntheticDocuments!=3) throw new InvalidOperationException("bounded navigation recovery");
            // Layout check: the browser must fill the client area below the chrome, the content
            // panel must start at ChromeHeight, and the Inter font must be loaded.
            if (fallback.Visible||browser.Height!=ClientSize.Height-ChromeHeight||browser.Parent?.Top!=ChromeHeight||!NativeFonts.Inter.Name.StartsWith("Inter")) throw new InvalidOperationException($"caption layout: fallback={fallback.Visible}, browser={browser.Bounds}, content={browser.Parent?.Bounds}, client={ClientSize}");
            string? frameOutput=Environment.GetEnvironmentVariable("ONYX_SHELL_CHECK_OUTPUT");
            if(!CheckFrame(frameOutput==null?null:Path.ChangeExtension(frameOutput,".frame.png"))) throw new InvalidOperationException("native caption/frame paint");
            var area = Screen.FromHandle(Handle).WorkingArea;
            // A 1920×1040 working area gives a 1000×700 window at (+20, +20), and an 800×600 area
            // gives 760×560.
            Bounds = new(area.X + 20, area.Y + 20, Math.Min(1000, area.Width - 40), Math.Min(700, area.Height - 40));
            var normalBounds = Bounds;
            // Exercise all user paths before testing the lower-level methods.
            HandleKeys(browser, new KeyEventArgs(Keys.F11));
            if (!IsFullScreen || !IsOnScreen || Bounds != Screen.FromHandle(Handle).Bounds || browser.Height != ClientSize.Height) throw new InvalidOperationException("fullscreen visibility/bounds");
            HandleKeys(browser, new KeyEventArgs(Keys.Escape));
            if (IsFullScreen||!IsOnScreen||Bounds!=normalBounds) throw new InvalidOperationException("fullscreen visible restore");
            // Six maximized and six normal states, each cycled through fullscreen and back.
            for (int i = 0; i < 12; i++) {
                WindowState = i % 2 == 0 ? FormWindowState.Maximized : FormWindowState.Normal;
                SetFullScreen(true); if (!IsOnScreen) throw new InvalidOperationException("fullscreen disappeared");
                SetFullScreen(false); if (!IsOnScreen) throw new InvalidOperationException($"restore cycle {i}: {Bounds}, state={WindowState}, visible={Visible}");
            }
            // Stores a value in the page. Reading it back later shows whether a restore reloaded
            // the document.
            await browser.CoreWebView2.ExecuteScriptAsync("window.__restoreProbe=197;");
            for (int i=0;i<8;i++)
            {
                WindowState=FormWindowState.Minimized; await Task.Delay(30); RestoreWindow(); await Task.Delay(30);
                if(!IsOnScreen||!browser.Visible||browser.Width<200) throw new InvalidOperationException("minimize restore visibility");
                Hide(); RestoreWindow(); await Task.Delay(30);
                if(!IsOnScreen||!browser.Visible) throw new InvalidOperationException("tray restore visibility");
            }
            SetFullScreen(true); WindowState=FormWindowState.Minimized; await Task.Delay(40); RestoreWindow(); await Task.Delay(40);
            if(!IsFullScreen||!IsOnScreen||!browser.Visible||Bounds!=Screen.FromHandle(Handle).Bounds) throw new InvalidOperationException("minimized fullscreen restore");
            // Moving the window to −32000 and restoring must bring it back within reach of a
            // working area.
            SetFullScreen(false); Bounds=new(-32000,-32000,900,650); RestoreWindow(); await Task.Delay(40);
            if(!IsOnScreen||!WindowPlacement.Reachable(Bounds,Screen.AllScreens.Select(s=>s.WorkingArea).ToArray())) throw new InvalidOperationException("disconnected monitor recovery");
            // A healthy retained document is made visible without a destructive reload.
            if(await browser.CoreWebView2.ExecuteScriptAsync("window.__restoreProbe")!="197") throw new InvalidOperationException("restore reloaded healthy document");
            // A navigation to a different host must leave the healthy page uncovered.
            browser.CoreWebView2.Navigate("https://rejected.synthetic.invalid/");
            await Task.Delay(120);
            if (fallback.Visible) throw new InvalidOperationException("cancelled navigation covered healthy document");
            // Two F11 presses from maximized must come back maximized, without a native caption.
            WindowState = FormWindowState.Maximized; HandleKeys(browser, new(Keys.F11)); HandleKeys(browser, new KeyEventArgs(Keys.F11));
            if (WindowState!=FormWindowState.Maximized) throw new InvalidOperationException("maximized restore");
            if (HasNativeCaption) throw new InvalidOperationException("maximized native caption");
            WindowState = FormWindowState.Normal;
            string? output = Environment.GetEnvironmentVariable("ONYX_SHELL_CHECK_OUTPUT");
            if (output != null) { using var bitmap = new Bitmap(Width, Height); DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(Path.ChangeExtension(output, ".png")); }
            pass = true;
        }
        catch (Exception ex) { ShellResult(false, ex.Message); }
        if (pass) ShellResult(true, "native_chrome_fullscreen_restore");
        quitting = true;
        Close();
    }

    /// <summary>
    /// Writes pass, reason and fixed fields as JSON when the output variable is set, and always
    /// sets the exit code: 0 on pass, 1 on failure.
    /// </summary>
    static void ShellResult(bool pass, string reason)
    {
        string? output = Environment.GetEnvironmentVariable("ONYX_SHELL_CHECK_OUTPUT");
        if (output != null) File.WriteAllText(output, JsonSerializer.Serialize(new { pass, reason, windows = 0, original_window_visible = false, activated = false }));
        Environment.ExitCode = pass ? 0 : 1;
    }

    /// <summary>
    /// A retry delay of 0 means retries are exhausted, so the error status with buttons is shown.
    /// Otherwise a new token linked to lifetime replaces the previous one. After the wait, it
    /// navigates only if this navigation is still current: to the current source if that is an app
    /// page, else home. A new navigation start or closing the form cancels the wait silently.
    /// </summary>
    async Task RecoverNavigation(ulong id)
    {
        int delay=navigation.NextRetryDelay(); if(delay==0){ShowStatus("Connection interrupted");return;}
        if(!navigation.Ready) ShowStatus(null);
        retryDelay?.Cancel(); retryDelay?.Dispose(); retryDelay=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);var token=retryDelay.Token;
        try{await Task.Delay(delay,token); if(!token.IsCancellationRequested&&initialized&&id==navigation.Current){string current=browser.CoreWebView2.Source;Navigate(DesktopPolicy.IsOnyx(current)?current:DesktopPolicy.Home);}}
        catch(OperationCanceledException){}catch(Exception ex) when(ex is InvalidOperationException or COMException){restartRequired=true;ShowStatus("Connection interrupted");}
    }

    /// <summary>
    /// Three cases. After a fatal failure, it starts this executable again with --wait-for-parent
    /// and this process id, then closes. Before initialization, it runs Initialize. Otherwise it
    /// reloads the page.
    /// </summary>
    async Task ReloadView()
    {
        RestoreWindow();
        if (restartRequired) {
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { ArgumentList = { "--wait-for-parent", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) }, UseShellExecute = false }); quitting = true; Close(); }
            catch (Win32Exception) { ShowStatus("Connection interrupted"); }
        } else if (!initialized) await Initialize();
        else {
            try { browser.CoreWebView2.Reload(); }
            catch (Exception ex) when (ex is InvalidOperationException or COMException) { restartRequired=true; ShowStatus("Connection interrupted"); }
        }
    }

    void RestoreWindow() {
        RestoreVisibleWindow(true);
        QueueBrowserVisibility();
    }

    /// <summary>
    /// Requires a handle, because BeginInvoke needs one. The posted update shows the browser only
    /// while the form is visible and not minimized, and forces layout and a repaint when it does.
    /// </summary>
    void QueueBrowserVisibility()
    {
        if(visibilityQueued||IsDisposed||!IsHandleCreated) return;
        visibilityQueued=true;
        BeginInvoke(() => { visibilityQueued=false; if(IsDisposed||Disposing) return; browser.Visible=Visible&&WindowState!=FormWindowState.Minimized; if(browser.Visible){browser.PerformLayout(); browser.Invalidate(); browser.Update();} });
    }

    /// <summary>
    /// Text at or below the count is returned unchanged, so a 63-character title stays as it is.
    /// </summary>
    static string Short(string text, int count) => text.Length > count ? text[..(count - 1)] + "…" : text;

    /// <summary>
    /// Opens only addresses the policy marks external, through the shell. Launch failures are
    /// ignored.
    /// </summary>
    static void External(string address) { if (!DesktopPolicy.IsExternal(address)) return; try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); } catch (Win32Exception) { } }

    /// <summary>
    /// Starts the companion executable from the Activity folder under the application directory,
    /// with that folder as working directory. Nothing happens when the file is missing, and a
    /// launch failure shows a message.
    /// </summary>
    void OpenActivity()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Activity", "ONYX-Activity.exe");
        if (!File.Exists(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! }); }
        catch (Win32Exception) { MessageBox.Show(this, Localizer.Translate("Try again"), "ONYX"); }
    }

    /// <summary>
    /// Restores the window first so the confirmation has a visible owner. OK sets quitting, so
    /// FormClosing lets the close through.
    /// </summary>
    void Quit()
    {
        RestoreWindow();
        if (MessageBox.Show(this, Localizer.Translate("Quit ONYX and end any active call?"), "ONYX", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        quitting = true; Close();
    }

    /// <summary>
    /// Serves one connection at a time on a current-user pipe and makes a new server instance each
    /// loop. Each line is read one character at a time, for up to 1.5 s, until a newline, end of
    /// stream or 4097 characters. For example, an address followed by "\r\n" arrives with the CR
    /// trimmed.
    /// </summary>
    async Task Listen()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                var pipe = new NamedPipeServerStream(Program.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                try {
                await pipe.WaitForConnectionAsync(lifetime.Token);
                using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                request.CancelAfter(1500);
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                var chars = new char[4097];
                int used = 0;
                while (used < chars.Length)
                {
                    if (await reader.ReadAsync(chars.AsMemory(used, 1), request.Token) == 0 || chars[used] == '\n') break;
                    used++;
                }
                string address = new(chars, 0, used);
                if (used > 0) address = address.TrimEnd('\r');
                // An empty line only restores the window. An oversized or non-app address is
                // dropped without restoring it.
                if (used == 0) { RestoreWindow(); continue; }
                if (used > 4096 || !DesktopPolicy.IsOnyx(address)) continue;
                RestoreWindow();
                if (initialized && !loading) Navigate(address); else pendingAddress = address;
                } finally { await pipe.DisposeAsync(); }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Disables the menu item while it runs and asks before downloading and before restarting.
    /// quitting is set before applying the update, so the close is not turned into a hide. Any
    /// error shows a message, and the item is re-enabled unless the form is disposed.
    /// </summary>
    async Task CheckUpdates()
    {
        if (DesktopPolicy.UpdateFeed == null || updateItem == null) return;
        updateItem.Enabled = false;
        try
        {
            var manager = new UpdateManager(DesktopPolicy.UpdateFeed);
            var update = await manager.CheckForUpdatesAsync();
            if (update == null) { MessageBox.Show(this, Localizer.Translate("No updates available."), "ONYX"); return; }
            if (MessageBox.Show(this, Localizer.Translate("Download desktop update?"), "ONYX", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            await manager.DownloadUpdatesAsync(update);
            if (MessageBox.Show(this, Localizer.Translate("Restart ONYX to install the update and end any active call?"), "ONYX", MessageBoxButtons.OKCancel) == DialogResult.OK) { quitting = true; manager.ApplyUpdatesAndRestart(update); }
        }
        catch (Exception) { MessageBox.Show(this, Localizer.Translate("Connection interrupted"), "ONYX"); }
        finally { if (!IsDisposed && updateItem != null) updateItem.Enabled = true; }
    }
}
