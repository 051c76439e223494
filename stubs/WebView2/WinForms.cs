// Stand-in for the WebView2 WinForms control off Windows. It paints the headless chromium page's
// latest frame (a DevTools screencast) on DefaultBackgroundColor, keeps the page sized to the
// control and passes mouse clicks and the wheel to the page.
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Bitmap? frame;

    // Mono's double buffering leaves the frame unseen, so the control paints directly.
    public WebView2() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

    public Color DefaultBackgroundColor { get; set; } = Color.White;
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        // A second call returns at once, even with another environment, whereas the runtime's
        // control throws ArgumentException when given a different one.
        if (CoreWebView2 != null) return;
        var core = await CoreWebView2.CreateAsync(this, environment);
        CoreWebView2 = core;
        await Fit();
        var session = (CDPSession)core.Page.Client;
        session.MessageReceived += (_, e) =>
        {
            if (e.MessageID != "Page.screencastFrame") return;
            var data = (JsonElement)(object)e.MessageData;
            _ = session.SendAsync("Page.screencastFrameAck", new Dictionary<string, object> { ["sessionId"] = data.GetProperty("sessionId").GetInt32() });
            var image = new Bitmap(new MemoryStream(Convert.FromBase64String(data.GetProperty("data").GetString()!)));
            if (IsDisposed || !IsHandleCreated) { image.Dispose(); return; }
            BeginInvoke(new Action(() => { frame?.Dispose(); frame = image; Invalidate(); }));
        };
        await session.SendAsync("Page.startScreencast", new Dictionary<string, object> { ["format"] = "png" });
        Resize += async (_, _) => await Fit();
    }

    private async Task Fit()
    {
        try { await CoreWebView2.Page.SetViewportAsync(new ViewPortOptions { Width = Math.Max(1, Width), Height = Math.Max(1, Height) }); }
        catch (PuppeteerException) { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(DefaultBackgroundColor);
        if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    /// <summary>
    /// Only left clicks and the wheel reach the page, and no keystrokes are passed, whereas the
    /// runtime's control takes all mouse and keyboard input itself.
    /// </summary>
    protected override async void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        Focus();
        if (CoreWebView2 == null || e.Button != MouseButtons.Left) return;
        try { await CoreWebView2.Page.Mouse.ClickAsync(e.X, e.Y); }
        catch (PuppeteerException) { }
    }

    protected override async void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (CoreWebView2 == null) return;
        try
        {
            await CoreWebView2.Page.Mouse.MoveAsync(e.X, e.Y);
            await CoreWebView2.Page.Mouse.WheelAsync(0, -e.Delta);
        }
        catch (PuppeteerException) { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Close(); frame?.Dispose(); }
        base.Dispose(disposing);
    }
}
