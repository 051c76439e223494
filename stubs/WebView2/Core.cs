// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core) off Windows. It renders
// nothing itself: the browsing runs in Debian's headless chromium, driven over the DevTools
// protocol through PuppeteerSharp, and every event is raised on the UI thread of the control.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException(string message) : Exception(message);

public enum CoreWebView2WebResourceContext
{
    All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
    EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
}
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
    CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
    ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved,
    OperationCanceled, RedirectFailed, UnexpectedError
}

public sealed class CoreWebView2Environment
{
    internal readonly IBrowser Browser;
    private CoreWebView2Environment(IBrowser browser) => Browser = browser;

    /// <summary>
    /// Starts chromium from the given folder, else WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else
    /// /usr/bin, with the words of WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS, as the runtime does.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        // Only chromium, chrome or chromium-browser is looked for in the folder, whereas the
        // WebView2 runtime expects its own msedgewebview2 executable there.
        var folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin";
        var executable = new[] { "chromium", "chrome", "chromium-browser" }.Select(name => Path.Combine(folder, name)).FirstOrDefault(File.Exists)
            ?? throw new WebView2RuntimeNotFoundException("No browser in " + folder);
        var args = new List<string>
        {
            "--no-first-run", "--disable-background-networking", "--disable-component-update",
            "--disable-sync", "--disable-gpu", "--disable-quic"
        };
        if (Environment.UserName == "root") args.Add("--no-sandbox");
        args.AddRange(Words(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? ""));
        // A null userDataFolder leaves the profile to PuppeteerSharp, which then uses a temporary
        // one, whereas the runtime keeps its data in a folder beside the executable in that case.
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = executable, Headless = true, UserDataDir = userDataFolder,
            Args = args.ToArray(), DefaultViewport = null
        });
        // The browser ends with the program.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { browser.Process?.Kill(); } catch (Exception) { } };
        return new(browser);
    }

    /// <summary>
    /// Splits a command line into words; double quotes group spaces into one word and stay, as
    /// the browser's command line is joined from the words unquoted.
    /// </summary>
    internal static IEnumerable<string> Words(string line)
        => Regex.Matches(line, "(?:\"[^\"]*\"|[^\\s\"])+").Cast<Match>().Select(m => m.Value);

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);
}

public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
{
    public Stream Content { get; } = content;
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    public string Headers { get; } = headers;
}

/// <summary>
/// Only the URI is carried here; the runtime's request also gives the method, headers and content,
/// which a handler in this stub cannot read.
/// </summary>
public sealed class CoreWebView2WebResourceRequest(string uri) { public string Uri { get; } = uri; }

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceContext ResourceContext { get; } = context;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong id, bool userInitiated) : EventArgs
{
    public string Uri { get; } = uri;
    public ulong NavigationId { get; } = id;
    public bool IsUserInitiated { get; } = userInitiated;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(ulong id, bool success, int status, CoreWebView2WebErrorStatus error) : EventArgs
{
    public ulong NavigationId { get; } = id;
    public bool IsSuccess { get; } = success;
    public int HttpStatusCode { get; } = status;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = error;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool userInitiated) : EventArgs
{
    public string Uri { get; } = uri;
    public bool IsUserInitiated { get; } = userInitiated;
    public bool Handled { get; set; }
}

/// <summary>
/// This stub raises PermissionRequested only for the page's Notification.requestPermission and
/// names no permission kind; the runtime raises it for other kinds as well, such as camera,
/// microphone or geolocation, and tells which through PermissionKind.
/// </summary>
public sealed class CoreWebView2PermissionRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
{
    public CoreWebView2ServerCertificateErrorAction Action { get; set; }
}

public sealed class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = json;
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
}

/// <summary>A web notification; the reports fire the page's show, click and close events.</summary>
public sealed class CoreWebView2Notification
{
    private readonly CoreWebView2 owner;
    private readonly string id;
    internal CoreWebView2Notification(CoreWebView2 owner, string id, string title, string body) { this.owner = owner; this.id = id; Title = title; Body = body; }
    /// <summary>
    /// Only the title and body reach the host; the page's icon, tag and other options are dropped,
    /// whereas the runtime's notification exposes them.
    /// </summary>
    public string Title { get; }
    public string Body { get; }
    public void ReportShown() => owner.NotificationEvent(id, "show");
    public void ReportClicked() => owner.NotificationEvent(id, "click");
    public void ReportClosed() => owner.NotificationEvent(id, "close");
}

public sealed class CoreWebView2NotificationReceivedEventArgs(string origin, CoreWebView2Notification notification) : EventArgs
{
    public string SenderOrigin { get; } = origin;
    public CoreWebView2Notification Notification { get; } = notification;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2Settings
{
    private readonly CoreWebView2 owner;
    internal CoreWebView2Settings(CoreWebView2 owner) => this.owner = owner;
    /// <summary>
    /// Apart from IsWebMessageEnabled and UserAgent, these settings are only held here and change
    /// nothing in the browser, whereas the runtime applies each of them, for example turning the
    /// developer tools or autofill off.
    /// </summary>
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    /// <summary>Read from and written to the browser.</summary>
    public string UserAgent
    {
        get => owner.UserAgent;
        set { owner.UserAgent = value; _ = owner.Page.SetUserAgentAsync(value); }
    }
}

public sealed class CoreWebView2
{
    // Gives the page window.chrome.webview, follows its fullscreen element and hands its web
    // notifications and their permission to the host, as the runtime does.
    private const string PageScript = """
        (() => {
          const listeners = [];
          window.chrome = window.chrome || {};
          window.chrome.webview = {
            postMessage: message => __onyxPost(location.href, JSON.stringify(message)),
            addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); },
            removeEventListener: (type, listener) => { const i = listeners.indexOf(listener); if (i >= 0) listeners.splice(i, 1); }
          };
          window.__onyxDeliver = data => { const event = new MessageEvent('message', { data }); listeners.slice().forEach(listener => listener(event)); };
          document.addEventListener('fullscreenchange', () => { if (window === top) __onyxFullscreen(!!document.fullscreenElement); });
          const open = {};
          let permission = 'default', next = 0;
          class Notification extends EventTarget {
            constructor(title, options = {}) {
              super(); this.title = String(title); this.body = String(options.body ?? ''); const id = String(++next); open[id] = this;
              if (permission === 'granted') __onyxNotify(id, this.title, this.body, location.origin);
              else setTimeout(() => window.__onyxNotification(id, 'error'));
            }
            static get permission() { return permission; }
            static async requestPermission(callback) { permission = await __onyxPermission(location.href); if (callback) callback(permission); return permission; }
            close() { for (const id in open) if (open[id] === this) window.__onyxNotification(id, 'close'); }
          }
          window.Notification = Notification;
          window.__onyxNotification = (id, type) => {
            const notification = open[id]; if (!notification) return;
            if (type === 'close' || type === 'error') delete open[id];
            const event = new Event(type); notification.dispatchEvent(event);
            if (typeof notification['on' + type] === 'function') notification['on' + type](event);
          };
        })();
        """;

    private readonly Control control;
    internal readonly IPage Page;
    private readonly List<(Regex Pattern, CoreWebView2WebResourceContext Context)> filters = [];
    private readonly ConcurrentDictionary<string, bool> gestures = new();
    private readonly ConcurrentDictionary<string, ulong> documents = new();
    private readonly HashSet<string> cancelled = [];
    private ulong lastNavigation;
    private ulong loadingNavigation;
    private int loadingStatus;
    private bool hostNavigation;
    private bool closing;
    internal string UserAgent = "";

    private CoreWebView2(Control control, IPage page)
    {
        this.control = control;
        Page = page;
        Settings = new(this);
    }

    public CoreWebView2Settings Settings { get; }
    public string Source { get; private set; } = "about:blank";
    public bool CanGoBack { get; private set; }
    public bool CanGoForward { get; private set; }
    public bool ContainsFullScreenElement { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    /// <summary>
    /// Neither ServerCertificateErrorDetected nor LaunchingExternalUriScheme is ever raised in this
    /// stub; the runtime raises the first when a server's certificate fails and the second before
    /// it hands a link with an external scheme to another application.
    /// </summary>
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
    public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
    public event EventHandler<object>? HistoryChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<object>? ContainsFullScreenElementChanged;
    public event EventHandler<CoreWebView2NotificationReceivedEventArgs>? NotificationReceived;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    internal static async Task<CoreWebView2> CreateAsync(Control control, CoreWebView2Environment environment)
    {
        var pages = await environment.Browser.PagesAsync();
        var page = pages.Length > 0 ? pages[0] : await environment.Browser.NewPageAsync();
        var core = new CoreWebView2(control, page);
        core.UserAgent = await environment.Browser.GetUserAgentAsync();
        var session = (CDPSession)page.Client;
        session.MessageReceived += (_, e) => core.Protocol(e.MessageID, (JsonElement)(object)e.MessageData);
        await page.ExposeFunctionAsync<string, string, bool>("__onyxPost", (source, json) => { core.OnUi(() => { if (core.Settings.IsWebMessageEnabled) core.WebMessageReceived?.Invoke(core, new(source, json)); }); return true; });
        await page.ExposeFunctionAsync<bool, bool>("__onyxFullscreen", value => { core.OnUi(() => { core.ContainsFullScreenElement = value; core.ContainsFullScreenElementChanged?.Invoke(core, EventArgs.Empty); }); return true; });
        await page.ExposeFunctionAsync<string, string, string, string, bool>("__onyxNotify", (id, title, body, origin) => { core.OnUi(() => core.NotificationReceived?.Invoke(core, new(origin, new(core, id, title, body)))); return true; });
        await page.ExposeFunctionAsync<string, Task<string>>("__onyxPermission", async uri =>
        {
            var request = new CoreWebView2PermissionRequestedEventArgs(uri);
            await core.OnUi(() => core.PermissionRequested?.Invoke(core, request));
            // Without a prompt to show, the default answer is the user's yes.
            return request.State == CoreWebView2PermissionState.Deny ? "denied" : "granted";
        });
        await page.EvaluateExpressionOnNewDocumentAsync(PageScript);
        page.Request += (_, e) => _ = core.Intercept(e.Request);
        page.Response += (_, e) => { if (core.documents.TryGetValue(e.Response.Request.Id, out var id)) { core.loadingNavigation = id; core.loadingStatus = (int)e.Response.Status; } };
        page.RequestFailed += (_, e) => core.Failed(e.Request);
        page.Load += (_, _) => core.Loaded();
        page.FrameNavigated += (_, e) => { if (e.Frame == page.MainFrame) { var url = e.Frame.Url; core.OnUi(() => core.Source = url); _ = core.Navigated(); } };
        page.Error += (_, _) => core.OnUi(() => core.ProcessFailed?.Invoke(core, new(CoreWebView2ProcessFailedKind.RenderProcessExited)));
        environment.Browser.Disconnected += (_, _) => { if (!core.closing) core.OnUi(() => core.ProcessFailed?.Invoke(core, new(CoreWebView2ProcessFailedKind.BrowserProcessExited))); };
        await page.SetRequestInterceptionAsync(true);
        return core;
    }

    /// <summary>Runs an action on the control's thread; the returned task ends after it.</summary>
    internal Task OnUi(Action action)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (control.IsDisposed || !control.IsHandleCreated) { done.SetResult(false); return done.Task; }
        try { control.BeginInvoke(new Action(() => { try { action(); } finally { done.TrySetResult(true); } })); }
        catch (InvalidOperationException) { done.TrySetResult(false); }
        return done.Task;
    }

    private void Protocol(string method, JsonElement data)
    {
        switch (method)
        {
            case "Network.requestWillBeSent":
                // Kept for document requests only, until their NavigationStarting reads it.
                if (data.TryGetProperty("type", out var type) && type.GetString() == "Document")
                    gestures[data.GetProperty("requestId").GetString()!] = data.TryGetProperty("hasUserGesture", out var gesture) && gesture.GetBoolean();
                break;
            case "Page.windowOpen":
                var request = new CoreWebView2NewWindowRequestedEventArgs(data.GetProperty("url").GetString()!, data.GetProperty("userGesture").GetBoolean());
                _ = ClosePopupWhenHandled(request);
                break;
        }
    }

    /// <summary>
    /// If the handler leaves Handled false, the popup stays an unseen page of the headless browser,
    /// whereas the runtime then shows it in a new window; the args here also lack the runtime's
    /// NewWindow and GetDeferral, so a handler cannot put the popup in a control of its own.
    /// </summary>
    private async Task ClosePopupWhenHandled(CoreWebView2NewWindowRequestedEventArgs request)
    {
        await OnUi(() => NewWindowRequested?.Invoke(this, request));
        if (!request.Handled) return;
        var popup = await Page.Browser.WaitForTargetAsync(t => t.Opener == Page.Target, new() { Timeout = 5000 });
        if (await popup.PageAsync() is { } page) await page.CloseAsync();
    }

    private static CoreWebView2WebResourceContext Context(ResourceType type) => type switch
    {
        ResourceType.Document => CoreWebView2WebResourceContext.Document,
        ResourceType.StyleSheet => CoreWebView2WebResourceContext.Stylesheet,
        ResourceType.Image or ResourceType.Img or ResourceType.ImageSet => CoreWebView2WebResourceContext.Image,
        ResourceType.Media => CoreWebView2WebResourceContext.Media,
        ResourceType.Font => CoreWebView2WebResourceContext.Font,
        ResourceType.Script => CoreWebView2WebResourceContext.Script,
        ResourceType.Xhr => CoreWebView2WebResourceContext.XmlHttpRequest,
        ResourceType.Fetch => CoreWebView2WebResourceContext.Fetch,
        ResourceType.TextTrack => CoreWebView2WebResourceContext.TextTrack,
        ResourceType.EventSource => CoreWebView2WebResourceContext.EventSource,
        ResourceType.WebSocket => CoreWebView2WebResourceContext.Websocket,
        ResourceType.Manifest => CoreWebView2WebResourceContext.Manifest,
        ResourceType.Ping or ResourceType.Beacon => CoreWebView2WebResourceContext.Ping,
        _ => CoreWebView2WebResourceContext.Other
    };

    private async Task Intercept(IRequest request)
    {
        try
        {
            if (request.IsNavigationRequest && request.Frame == Page.MainFrame)
            {
                // A redirect keeps the navigation's id; API navigations count as user initiated.
                var id = request.RedirectChain.Length == 0 ? ++lastNavigation : lastNavigation;
                for (int i = 0; i < 20 && !gestures.ContainsKey(request.Id); i++) await Task.Delay(5);
                var starting = new CoreWebView2NavigationStartingEventArgs(request.Url, id, hostNavigation || gestures.TryRemove(request.Id, out var gesture) && gesture);
                hostNavigation = false;
                await OnUi(() => NavigationStarting?.Invoke(this, starting));
                if (starting.Cancel)
                {
                    lock (cancelled) cancelled.Add(request.Id);
                    await request.AbortAsync(RequestAbortErrorCode.Aborted);
                    await OnUi(() => NavigationCompleted?.Invoke(this, new(id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled)));
                    return;
                }
                documents[request.Id] = id;
            }
            var context = Context(request.ResourceType);
            if (filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context) && f.Pattern.IsMatch(request.Url)))
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs(new(request.Url), context);
                await OnUi(() => WebResourceRequested?.Invoke(this, requested));
                if (requested.Response is { } response)
                {
                    using var body = new MemoryStream();
                    response.Content.CopyTo(body);
                    var headers = response.Headers.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                        .Select(h => h.Split([':'], 2)).Where(h => h.Length == 2)
                        .ToDictionary(h => h[0].Trim(), h => (object)h[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    await request.RespondAsync(new ResponseData { Status = (HttpStatusCode)response.StatusCode, BodyData = body.ToArray(), Headers = headers });
                    return;
                }
            }
            await request.ContinueAsync();
        }
        catch (Exception ex) when (ex is PuppeteerException or ObjectDisposedException) { }
    }

    private void Failed(IRequest request)
    {
        if (!documents.TryRemove(request.Id, out var id)) return;
        lock (cancelled) if (cancelled.Remove(request.Id)) return;
        var text = request.FailureText ?? "";
        var status = text switch
        {
            _ when text.Contains("ERR_ABORTED") => CoreWebView2WebErrorStatus.OperationCanceled,
            _ when text.Contains("NAME_NOT_RESOLVED") => CoreWebView2WebErrorStatus.HostNameNotResolved,
            _ when text.Contains("CONNECTION_REFUSED") || text.Contains("ADDRESS_UNREACHABLE") => CoreWebView2WebErrorStatus.CannotConnect,
            _ when text.Contains("CONNECTION_RESET") => CoreWebView2WebErrorStatus.ConnectionReset,
            _ when text.Contains("TIMED_OUT") => CoreWebView2WebErrorStatus.Timeout,
            _ when text.Contains("INTERNET_DISCONNECTED") => CoreWebView2WebErrorStatus.Disconnected,
            _ when text.Contains("ERR_CERT") => CoreWebView2WebErrorStatus.CertificateIsInvalid,
            _ => CoreWebView2WebErrorStatus.Unknown
        };
        OnUi(() => NavigationCompleted?.Invoke(this, new(id, false, 0, status)));
    }

    private void Loaded()
    {
        var id = loadingNavigation;
        if (id == 0) return;
        loadingNavigation = 0;
        foreach (var entry in documents.Where(d => d.Value == id).ToArray()) documents.TryRemove(entry.Key, out _);
        var status = loadingStatus;
        OnUi(() => NavigationCompleted?.Invoke(this, new(id, status < 400, status, status < 400 ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse)));
    }

    private async Task Navigated()
    {
        try
        {
            var history = await Page.Client.SendAsync<JsonElement>("Page.getNavigationHistory");
            var index = history.GetProperty("currentIndex").GetInt32();
            var count = history.GetProperty("entries").GetArrayLength();
            await OnUi(() =>
            {
                CanGoBack = index > 0;
                CanGoForward = index < count - 1;
                HistoryChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        catch (PuppeteerException) { }
    }

    private async Task History(int step)
    {
        try
        {
            var history = await Page.Client.SendAsync<JsonElement>("Page.getNavigationHistory");
            var entries = history.GetProperty("entries");
            var index = history.GetProperty("currentIndex").GetInt32() + step;
            if (index < 0 || index >= entries.GetArrayLength()) return;
            hostNavigation = true;
            await Page.Client.SendAsync("Page.navigateToHistoryEntry", new Dictionary<string, object> { ["entryId"] = entries[index].GetProperty("id").GetInt32() });
        }
        catch (PuppeteerException) { }
    }

    internal void NotificationEvent(string id, string type)
        => _ = Run("window.__onyxNotification && window.__onyxNotification(" + JsonSerializer.Serialize(id) + "," + JsonSerializer.Serialize(type) + ")");

    private async Task Run(string expression)
    {
        try { await Page.EvaluateExpressionAsync(expression); }
        catch (PuppeteerException) { }
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        => filters.Add((new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase), context));

    public void Navigate(string uri)
    {
        hostNavigation = true;
        _ = Send("Page.navigate", new Dictionary<string, object> { ["url"] = uri });
    }

    public void Reload() { hostNavigation = true; _ = Send("Page.reload", null); }
    public void GoBack() => _ = History(-1);
    public void GoForward() => _ = History(1);

    private async Task Send(string method, object? parameters)
    {
        try { await Page.Client.SendAsync(method, parameters); }
        catch (PuppeteerException) { }
    }

    public void PostWebMessageAsJson(string json)
    {
        if (Settings.IsWebMessageEnabled) _ = Run("window.__onyxDeliver && window.__onyxDeliver(" + json + ")");
    }

    /// <summary>The script's result as JSON; "null" for undefined or an error.</summary>
    public async Task<string> ExecuteScriptAsync(string script)
    {
        try
        {
            return await Page.MainFrame.EvaluateExpressionAsync<string>(
                "(() => { try { const r = (0, eval)(" + JsonSerializer.Serialize(script) + "); return r === undefined ? 'null' : JSON.stringify(r) ?? 'null'; } catch (e) { return 'null'; } })()");
        }
        catch (PuppeteerException) { return "null"; }
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream)
    {
        var data = await Page.ScreenshotDataAsync(new ScreenshotOptions { Type = format == CoreWebView2CapturePreviewImageFormat.Png ? ScreenshotType.Png : ScreenshotType.Jpeg });
        await stream.WriteAsync(data, 0, data.Length);
    }

    internal void Close()
    {
        closing = true;
        try { Page.Browser.Process?.Kill(); } catch (Exception) { }
    }
}
