/*
 * Turns a WinForms Form into a borderless window that draws its own caption bar with back,
 * forward, full-screen, minimize, maximize and close buttons. It handles Win32 messages itself to
 * remove the native frame, offer resize edges and start caption drags. It switches between normal,
 * maximized and full-screen modes, saving bounds and state on entry and restoring them on exit.
 * After display changes, restores, activation and DPI changes, it moves the window back onto a
 * reachable screen using the last bounds RememberBounds saved. The changingMode and repairing
 * flags stop these paths from re-entering each other or recording bounds mid-change.
 */
using System.Runtime.InteropServices;
using nint = System.IntPtr;

namespace Onyx.Desktop;

internal class WindowChrome : Form
{
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(
        nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetDpiForWindow(nint hwnd);
    /// <summary>
    /// The caption is hidden in full screen, which makes ChromeHeight report 0.
    /// </summary>
    private readonly Panel caption = new() { Dock = DockStyle.Top, Height = 28 };
    private readonly Label context = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly FlowLayoutPanel left = new() { Dock = DockStyle.Left, Width = 80, WrapContents = false };
    private readonly FlowLayoutPanel right = new() { Dock = DockStyle.Right, Width = 168, WrapContents = false };
    private readonly Button maximize;
    private readonly Button back;
    private readonly Button forward;
    private readonly ToolTip hints = new();
    /// <summary>
    /// savedBounds and savedState hold the window's normal bounds and maximized-or-normal state
    /// from just before full screen, for SetFullScreen(false).
    /// </summary>
    private Rectangle savedBounds;
    private FormWindowState savedState;
    private bool fullScreen;
    private bool changingMode;
    private Rectangle fullScreenBounds;
    /// <summary>
    /// The last normal-state bounds found reachable, used as the fallback when the current bounds
    /// can no longer be reached.
    /// </summary>
    private Rectangle lastVisibleBounds;
    private bool repairing;

    /// <summary>
    /// Subclasses can override this to false so mode changes and repairs do not bring the window
    /// forward or activate it.
    /// </summary>
    protected virtual bool ActivateModeChange => true;
    public int ChromeHeight => caption.Visible ? caption.Height : 0;
    /// <summary>
    /// A window counts as on screen only if some monitor overlaps it by more than 100 pixels in
    /// both width and height.
    /// </summary>
    public bool IsOnScreen => Visible && IsWindowVisible(Handle) && Screen.AllScreens.Any(s => Rectangle.Intersect(s.Bounds, Bounds).Width > 100 && Rectangle.Intersect(s.Bounds, Bounds).Height > 100);
    public bool IsFullScreen => fullScreen;
    /// <summary>
    /// Reads GWL_STYLE (-16) and tests WS_CAPTION (0x00C00000), which CreateParams strips; a set
    /// bit means a native title bar has come back.
    /// </summary>
    public bool HasNativeCaption => (GetWindowLong(Handle, -16) & 0x00C00000) != 0;
    public event Action? BackRequested;
    public event Action? ForwardRequested;

    public WindowChrome()
    {
        FormBorderStyle = FormBorderStyle.None;
        ControlBox = false;
        ShowIcon = false;
        BackColor = Color.FromArgb(15, 20, 23);
        ForeColor = Color.FromArgb(233, 238, 241);
        caption.BackColor = BackColor;
        context.ForeColor = ForeColor;
        context.Font = new Font(NativeFonts.Inter, 9f);
        context.UseCompatibleTextRendering = true;
        back = ControlButton("\uE72B", "Back", () => BackRequested?.Invoke(), 36);
        forward = ControlButton("\uE72A", "Forward", () => ForwardRequested?.Invoke(), 36);
        left.Controls.AddRange(new Control[] { back, forward });
        right.Controls.Add(ControlButton("\uE740", "Full screen", () => SetFullScreen(!fullScreen), 42));
        right.Controls.Add(ControlButton("\uE921", "Minimize", () => WindowState = FormWindowState.Minimized, 42));
        maximize = ControlButton("\uE922", "Maximize", ToggleMaximize, 42);
        right.Controls.Add(maximize);
        var close = ControlButton("\uE8BB", "Close", Close, 42);
        ((ChromeButton)close).Destructive = true;
        right.Controls.Add(close);
        caption.Controls.Add(context);
        caption.Controls.Add(left);
        caption.Controls.Add(right);
        Controls.Add(caption);
        foreach (var dragSurface in new Control[] { caption, context })
        {
            dragSurface.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Left && !fullScreen)
                {
                    ReleaseCapture();
                    // Releasing mouse capture and sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION
                    // (2) lets Windows run its own move loop, as if the title bar were dragged.
                    SendMessage(Handle, 0xA1, new nint(2), nint.Zero);
                }
            };
            dragSurface.DoubleClick += (_, _) => ToggleMaximize();
        }
        Resize += (_, _) => maximize.Text = WindowState == FormWindowState.Maximized ? "\uE923" : "\uE922";
        // Both moves and resizes record bounds; RememberBounds decides whether they count.
        LocationChanged += (_, _) => RememberBounds();
        Resize += (_, _) => RememberBounds();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaysChanged;
    }

    private Button ControlButton(string glyph, string label, Action click, int width = 42)
    {
        var button = new ChromeButton
        {
            Text = glyph,
            AccessibleName = Localizer.Translate(label),
            Width = width,
            Height = 28,
            Margin = Padding.Empty,
            TabStop = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = ForeColor,
            BackColor = BackColor,
            Font = new Font("Segoe MDL2 Assets", 9f)
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(37, 47, 52);
        hints.SetToolTip(button, Localizer.Translate(label));
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Sends the caption to the back of the z-order, so it docks first and later Fill content lays
    /// out below it.
    /// </summary>
    public void MountChrome() => caption.SendToBack();
    public void SetContext(string value) => context.Text = value;

    public void SetAppearance(ChromeAppearance appearance)
    {
        var background = ColorTranslator.FromHtml(appearance.Background);
        var foreground = ColorTranslator.FromHtml(appearance.Foreground);
        caption.BackColor = BackColor = background;
        context.ForeColor = foreground;
        context.Text = appearance.Title;
        foreach (var panel in new[] { left, right })
            foreach (var button in panel.Controls.OfType<Button>())
            {
                button.BackColor = background;
                button.ForeColor = foreground;
            }
    }

    public void SetHistory(bool canBack, bool canForward)
    {
        back.Enabled = canBack;
        forward.Enabled = canForward;
    }

    private void ToggleMaximize()
    {
        if (fullScreen) SetFullScreen(false);
        else
        {
            // Before maximizing, the maximize area is set for the window's current screen, so the
            // borderless window fills the area WindowPlacement.MaximizeArea computes.
            SetMaximizeArea(Screen.FromHandle(Handle));
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }
    }

    public void SetFullScreen(bool enabled)
    {
        // Ignores a request for the current mode and any nested call made while a change is
        // running.
        if (enabled == fullScreen || changingMode) return;
        changingMode = true;
        try
        {
            if (enabled)
            {
                fullScreenBounds = Screen.FromHandle(Handle).Bounds;
                savedState = WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
                // When maximized or minimized, RestoreBounds holds the normal bounds, so the saved
                // rectangle is always a normal-state one, moved onto a visible area if needed.
                savedBounds = VisibleBounds(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
                fullScreen = true;
                // The state is set to Normal before placing, because setting Bounds on a maximized
                // form does not resize it to the screen.
                WindowState = FormWindowState.Normal;
                caption.Visible = false;
                PlaceWindow(fullScreenBounds);
            }
            else
            {
                fullScreen = false;
                caption.Visible = true;
                WindowState = FormWindowState.Normal;
                // Leaving full screen restores the normal bounds first, then the maximize area for
                // that screen, then the saved state, so a window that was maximized re-maximizes
                // on the screen it lands on.
                PlaceWindow(VisibleBounds(savedBounds));
                SetMaximizeArea(Screen.FromHandle(Handle));
                WindowState = savedState;
            }
            PerformLayout();
            Invalidate(true);
            if (ActivateModeChange)
            {
                BringToFront();
                Activate();
            }
        }
        finally { changingMode = false; }
    }

    private void PlaceWindow(Rectangle bounds, bool activate = true)
    {
        Bounds = bounds;
        if (!Visible) Show();
        // 0x0260 is SWP_FRAMECHANGED | SWP_SHOWWINDOW | SWP_NOOWNERZORDER, so the frame is
        // recalculated and the window shown; SWP_NOACTIVATE (0x0010) is added when activation is
        // not wanted.
        SetWindowPos(Handle, nint.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height,
            (uint)(0x0260 | (activate && ActivateModeChange ? 0 : 0x0010)));
    }

    /// <summary>
    /// An empty fallback means WindowPlacement.Recover has only the given rectangle and the current
    /// working areas to go on.
    /// </summary>
    private static Rectangle VisibleBounds(Rectangle value) =>
        WindowPlacement.Recover(value, Rectangle.Empty, Screen.AllScreens.Select(s => s.WorkingArea).ToArray());

    private void SetMaximizeArea(Screen screen) =>
        MaximizedBounds = WindowPlacement.MaximizeArea(screen.Bounds, screen.WorkingArea);

    private void RememberBounds()
    {
        // Records only stable normal-state bounds, never during mode changes, repairs, full screen
        // or while hidden.
        if (changingMode || repairing || fullScreen || !Visible || WindowState != FormWindowState.Normal) return;
        if (WindowPlacement.Reachable(Bounds, Screen.AllScreens.Select(s => s.WorkingArea).ToArray())) lastVisibleBounds = Bounds;
    }

    private void DisplaysChanged(object? sender, EventArgs e)
    {
        if (!IsDisposed && IsHandleCreated)
        {
            // Display events can arrive on another thread, so the repair is marshalled to the UI
            // thread.
            BeginInvoke(new Action(() =>
            {
                if (Visible && WindowState != FormWindowState.Minimized) RestoreVisibleWindow(false);
            }));
        }
    }

    /// <summary>
    /// Brings a hidden, minimized or stranded window back into view. In full screen it snaps to the
    /// nearest screen's bounds; otherwise it relocates only when the current bounds are not
    /// reachable.
    /// </summary>
    public void RestoreVisibleWindow(bool activate = true)
    {
        if (IsDisposed || Disposing || repairing) return;
        repairing = true;
        try
        {
            if (!Visible) Show();
            // 9 is SW_RESTORE.
            if (WindowState == FormWindowState.Minimized) ShowWindow(Handle, 9);
            if (fullScreen)
            {
                WindowState = FormWindowState.Normal;
                // The old full-screen rectangle may belong to a monitor that was removed or
                // resized, so the screen nearest to it is looked up again.
                fullScreenBounds = Screen.FromRectangle(fullScreenBounds).Bounds;
                PlaceWindow(fullScreenBounds, activate);
            }
            else
            {
                var areas = Screen.AllScreens.Select(s => s.WorkingArea).ToArray();
                if (!WindowPlacement.Reachable(Bounds, areas))
                {
                    var state = WindowState;
                    var restored = WindowPlacement.Recover(RestoreBounds, lastVisibleBounds, areas);
                    WindowState = FormWindowState.Normal;
                    Bounds = restored;
                    SetMaximizeArea(Screen.FromRectangle(restored));
                    // The state is cleared to Normal so the recovered bounds apply, then maximized
                    // is put back on the new screen.
                    if (state == FormWindowState.Maximized) WindowState = state;
                }
            }
            PerformLayout();
            Invalidate(true);
            if (activate && ActivateModeChange)
            {
                BringToFront();
                SetForegroundWindow(Handle);
                Activate();
            }
        }
        finally
        {
            repairing = false;
            // Runs after repairing is cleared, so the repaired bounds can be recorded.
            RememberBounds();
        }
    }

    /// <summary>
    /// Re-fits full screen to the monitor after a DPI change; deferred so that it runs after the
    /// default handling has finished.
    /// </summary>
    private void OnDpiChanged()
    {
        if (fullScreen && IsHandleCreated)
            BeginInvoke(new Action(() =>
            {
                if (fullScreen && !IsDisposed && Visible && WindowState != FormWindowState.Minimized)
                {
                    fullScreenBounds = Screen.FromHandle(Handle).Bounds;
                    PlaceWindow(fullScreenBounds);
                }
            }));
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var value = base.CreateParams;
            // Removes WS_CAPTION while keeping WS_THICKFRAME, WS_MINIMIZEBOX, WS_MAXIMIZEBOX and
            // WS_SYSMENU, so Windows still supports resizing, snapping and minimize and maximize
            // behaviour without a native title bar.
            value.Style = (value.Style
                & ~0x00C00000)
                | 0x00040000
                | 0x00020000
                | 0x00010000
                | 0x00080000;
            // Clears WS_EX_STATICEDGE, WS_EX_CLIENTEDGE and WS_EX_WINDOWEDGE (0x20000, 0x200,
            // 0x100) so no 3D edge is drawn.
            value.ExStyle &= ~0x0002_0300;
            return value;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // SC_RESTORE arrives through WM_SYSCOMMAND (0x0112); WM_ACTIVATE (0x0006) with a nonzero
        // low word means the window is being activated.
        var restoring = m.Msg == 0x0112 && (m.WParam.ToInt64() & 0xFFF0) == 0xF120;
        var activating = m.Msg == 0x0006 && (m.WParam.ToInt64() & 0xFFFF) != 0;
        // Returning 0 from WM_NCCALCSIZE when wParam is nonzero makes the client area cover the
        // whole window, removing the non-client frame that WS_THICKFRAME would add.
        if (m.Msg == 0x0083 && m.WParam != nint.Zero)
        {
            m.Result = nint.Zero;
            return;
        }
        // WM_NCPAINT is swallowed so Windows paints no frame.
        if (m.Msg == 0x0085)
        {
            m.Result = nint.Zero;
            return;
        }
        // Answering WM_NCACTIVATE with TRUE stops the default handler from redrawing a non-client
        // area on focus changes.
        if (m.Msg == 0x0086)
        {
            m.Result = new nint(1);
            return;
        }
        // Custom edge hit-testing for WM_NCHITTEST applies only to a normal window; maximized and
        // full-screen windows are not resized by their edges.
        if (m.Msg == 0x0084 && !fullScreen && WindowState == FormWindowState.Normal)
        {
            var raw = m.LParam.ToInt64();
            // lParam packs signed 16-bit screen coordinates; the short casts keep negative values
            // on monitors to the left of or above the primary.
            var point = PointToClient(new Point((short)raw, (short)(raw >> 16)));
            // The edge band scales with DPI and is at least 5 pixels: 6 at 96 DPI, 9 at 144 DPI.
            var border = Math.Max(5, (int)(6 * GetDpiForWindow(Handle) / 96f));
            var left = point.X < border;
            var right = point.X >= ClientSize.Width - border;
            var top = point.Y < border;
            var bottom = point.Y >= ClientSize.Height - border;
            // Corners win over edges. Returns HTTOPLEFT 13, HTTOPRIGHT 14, HTTOP 12, HTBOTTOMLEFT
            // 16, HTBOTTOMRIGHT 17, HTBOTTOM 15, HTLEFT 10, HTRIGHT 11, or 0 to fall through to
            // the default handling.
            var hit = top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 0;
            if (hit != 0)
            {
                m.Result = new nint(hit);
                return;
            }
        }
        base.WndProc(ref m);
        // WM_DPICHANGED
        if (m.Msg == 0x02E0) OnDpiChanged();
        // After a restore or activation has been handled, a deferred repair pulls the window back
        // on screen, but not while a repair or mode change is already running.
        if ((restoring || activating && ActivateModeChange) && IsHandleCreated && !repairing && !changingMode)
        {
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && Visible && WindowState != FormWindowState.Minimized)
                    RestoreVisibleWindow(false);
            }));
        }
    }

    /// <summary>
    /// Returns false at once if a native caption is present. Otherwise it renders the window into a
    /// bitmap, optionally saves it, and passes only if the capture succeeded and the caption is
    /// still absent.
    /// </summary>
    public bool CheckFrame(string? output)
    {
        if (HasNativeCaption)
            return false;
        using var image = new Bitmap(Width, Height);
        using var graphics = Graphics.FromImage(image);
        var dc = graphics.GetHdc();
        bool captured;
        // 0x00000002 is PW_RENDERFULLCONTENT, which also captures content that only the GPU
        // composes.
        try { captured = PrintWindow(Handle, dc, 0x00000002); }
        finally { graphics.ReleaseHdc(dc); }
        if (captured && output != null) image.Save(output);
        return captured && !HasNativeCaption;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The static SystemEvents handler holds a reference to this form until removed, so it
            // is unsubscribed here.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
            hints.Dispose();
        }
        base.Dispose(disposing);
    }
}
