/*
 * Runs a tray-resident window that pairs this desktop with the ONYX service and then regularly
 * detects a running game and publishes it as activity over HTTP. Pairing stores a fresh random
 * bearer token, shows a short code from its SHA-256 hash and opens the web origin with the full
 * hash. A WinForms timer then drives Tick, which calls Send until the server accepts the token.
 * After approval, each Tick reloads the game catalog at most every two minutes, runs detection
 * over processes, user-added games and the catalog, and posts the result. Tick sets a busy flag
 * that Pair and the tray Close item check, so publishes do not overlap.
 */
namespace Onyx.Activity;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Closing the window by the user only hides it to the tray; the tray Close item performs the real
/// exit.
/// </summary>
internal sealed class ActivityWindow : Form
{
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// The window attribute can only be set once a native handle exists, so it is applied here
    /// rather than in the constructor.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var enabled = 1;
        DwmSetWindowAttribute(Handle, 20, ref enabled, 4);
    }
    /// <summary>
    /// Disconnect builds its URL by replacing "/publish" in this value, so an override must keep
    /// that segment.
    /// </summary>
    static readonly string Endpoint = Environment.GetEnvironmentVariable("ONYX_ACTIVITY_ENDPOINT") ?? "https://YOUR_PROJECT_REF.supabase.co/functions/v1/activity/publish";
    readonly SecureSettings settings;
    readonly HttpClient client;
    readonly NotifyIcon tray;
    readonly Label status, fingerprint;
    readonly Button connect, pause, add;
    readonly ListBox games;
    readonly System.Windows.Forms.Timer timer;
    List<Game> catalog;
    DetectedGame current;
    DateTime catalogAt;
    DateTime pendingUntil;
    /// <summary>
    /// busy blocks re-entrant Tick and Pair calls, approved turns true on the first successful
    /// Send, and remoteEnabled mirrors the server's "enabled" flag.
    /// </summary>
    bool busy, exiting, approved, remoteEnabled;
    /// <summary>
    /// preparedArtwork caches the artwork read for artworkPreparedKey so it is read once per game;
    /// artworkAcceptedKey is the game whose artwork the server confirmed, and artwork is resent
    /// until the keys match.
    /// </summary>
    string? artworkAcceptedKey, artworkPreparedKey, preparedArtwork;
    public ActivityWindow(SecureSettings? initial = null)
    {
        settings = initial ?? SecureSettings.Load();
        // Redirects are not followed, so a 3xx reply counts as a failure in Send and Disconnect;
        // the 8-second timeout surfaces as an exception caught there.
        client = new(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(8) };
        tray = new() { Icon = SystemIcons.Application, Visible = true, Text = "ONYX Activity" };
        status = new() { AutoSize = true, MaximumSize = new(450, 70) };
        fingerprint = new() { AutoSize = true, Font = new("Consolas", 18f, FontStyle.Bold) };
        connect = new ChromeButton { AutoSize = true, Primary = true }; pause = new ChromeButton { AutoSize = true };
        add = new ChromeButton { AutoSize = true };
        games = new() { Width = 430, Height = 120, DisplayMember = nameof(Game.Name), BackColor = Color.FromArgb(22, 31, 36), ForeColor = Color.FromArgb(233, 238, 241), BorderStyle = BorderStyle.None };
        timer = new() { Interval = 20000 }; catalog = []; remoteEnabled = true;
        // Icon.FromHandle does not own the HICON, so a clone is kept and the native handle is
        // released in the finally block even if cloning fails.
        using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Onyx.Activity.onyx.png");
        if (iconStream is not null)
        {
            using var bitmap = new Bitmap(iconStream);
            var handle = bitmap.GetHicon();
            try { using var icon = Icon.FromHandle(handle); Icon = (Icon)icon.Clone(); tray.Icon = Icon; }
            finally { DestroyIcon(handle); }
        }
        Text = $"ONYX · {Localizer.Translate("Game activity")}"; ClientSize = new(500, 445); MinimumSize = new(460, 430);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(14, 20, 23);
        ForeColor = Color.FromArgb(233, 238, 241); Font = new("Segoe UI", 10f); AutoScaleMode = AutoScaleMode.Dpi;
        if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        panel.Controls.Add(new Label { Text = "ONYX", Font = new("Segoe UI", 23f, FontStyle.Bold), AutoSize = true });
        panel.Controls.Add(status); panel.Controls.Add(fingerprint);
        var buttons = new FlowLayoutPanel { AutoSize = true }; buttons.Controls.AddRange([connect, pause, add]);
        panel.Controls.Add(buttons); panel.Controls.Add(new Label { Text = Localizer.Translate("Registered games"), AutoSize = true, Margin = new(0, 18, 0, 5) });
        panel.Controls.Add(games);
        var remove = new ChromeButton { Text = Localizer.Translate("Remove"), AutoSize = true };
        // The removal is saved at once and the list is rebound from the updated settings.
        remove.Click += (_, _) => { if (games.SelectedItem is Game game) { settings.CustomGames.Remove(game); settings.Save(); RefreshGames(); } };
        panel.Controls.Add(remove); Controls.Add(panel);
        foreach (var button in new[] { connect, pause, add, remove }) { button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(30, 41, 47); button.ForeColor = ForeColor; button.Padding = new(8, 4, 8, 4); button.Margin = new(0, 12, 8, 0); }
        // Disconnecting clears the local token only after the server call succeeds or answers 401;
        // any other failure keeps the pairing.
        connect.Click += async (_, _) => { if (approved) { if (!await Disconnect()) return; settings.Token = null; approved = false; settings.Save(); UpdateText(); } else await Pair(); };
        // On pause an empty activity is posted right away so the remote status clears without
        // waiting for the next tick.
        pause.Click += async (_, _) => { settings.Enabled = !settings.Enabled; settings.Save(); if (!settings.Enabled) await Send(null); UpdateText(); };
        add.Text = Localizer.Translate("Add game"); add.Click += (_, _) => AddGame();
        var menu = new ContextMenuStrip();
        menu.Items.Add(Localizer.Translate("Open ONYX"), null, (_, _) => Open(DesktopPolicy.TrustedOrigin + "/"));
        menu.Items.Add(Localizer.Translate("Game activity"), null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        // An empty activity is published before exiting so the status does not remain on the
        // service after the app closes; a tick still publishing finishes first, so its game cannot
        // arrive after the empty one.
        menu.Items.Add(Localizer.Translate("Close"), null, async (_, _) => { exiting = true; timer.Stop(); while (busy) await Task.Delay(50); await Send(null); tray.Visible = false; Close(); });
        tray.ContextMenuStrip = menu; tray.DoubleClick += (_, _) => { Show(); Activate(); };
        // Closes with any reason other than a user close, such as system shutdown, fall through to
        // a real exit.
        FormClosing += (_, e) => { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; } exiting = true; timer.Stop(); tray.Visible = false; };
        timer.Tick += async (_, _) => await Tick();
        // The timer starts only after the first Tick completes.
        Shown += async (_, _) => { await Tick(); timer.Start(); };
        RefreshGames(); UpdateText();
    }
    void UpdateText()
    {
        connect.Text = Localizer.Translate(approved ? "Disconnect" : "Connect");
        // Pause is disabled until a token exists, since there is nothing to publish to.
        pause.Text = Localizer.Translate(settings.Enabled ? "Pause" : "Resume"); pause.Enabled = settings.Token is not null;
    }
    /// <summary>
    /// The list is rebound to a fresh copy, and DisplayMember is set again after the rebind.
    /// </summary>
    void RefreshGames() { games.DataSource = null; games.DataSource = settings.CustomGames.ToList(); games.DisplayMember = nameof(Game.Name); }
    /// <summary>
    /// Failures to launch the browser are ignored.
    /// </summary>
    static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
    async Task Pair()
    {
        if (busy) return;
        // 32 random bytes give a token of the prefix plus 64 lowercase hex characters.
        var token = "onyx_activity_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // The token is saved before confirmation; pendingUntil opens a five-minute window in which
        // a 401 does not discard it.
        settings.Token = token; settings.Save(); approved = false; pendingUntil = DateTime.UtcNow.AddMinutes(5);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        // The code shown is the first eight hex characters of the hash, e.g. "3fa9c21b…" displays
        // as "3FA9-C21B".
        fingerprint.Text = hash[..4].ToUpperInvariant() + "-" + hash.Substring(4, 4).ToUpperInvariant();
        status.Text = Localizer.Translate("Confirm this code in ONYX.");
        // Only the hash travels in the URL; the token itself stays local.
        Open(DesktopPolicy.TrustedOrigin + "/#activity_pair=" + hash);
        // Polling speeds up to five seconds while pairing; a successful Send restores 20 seconds.
        timer.Interval = 5000; UpdateText(); await Tick();
    }
    async Task<bool> Send(DetectedGame? detected)
    {
        if (settings.Token is null) return false;
        // The token is captured so that a reply arriving after Pair or Disconnect changed the
        // token is discarded further down.
        var requestToken = settings.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Authorization = new("Bearer", settings.Token);
        // Artwork is read on a worker thread only when the detected game differs from the last one
        // prepared.
        if (detected is not null && detected.Game.Key != artworkPreparedKey)
        {
            var game = detected;
            preparedArtwork = await Task.Run(() => GameArtwork.Read(game)); artworkPreparedKey = detected.Game.Key;
        }
        // When paused locally or by the server, an empty activity is posted instead of the game.
        if (detected is not null && (!settings.Enabled || !remoteEnabled)) detected = null;
        // Artwork is attached only until the server has confirmed it for this game key.
        var newArtwork = detected is not null && detected.Game.Key != artworkAcceptedKey ? preparedArtwork : null;
        request.Content = JsonContent.Create(new
        {
            name = detected?.Game.Name, key = detected?.Game.Key,
            started_at = detected?.Started?.ToString("O"), artwork = newArtwork
        });
        try
        {
            using var response = await client.SendAsync(request);
            if (settings.Token != requestToken) return false;
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<JsonElement>();
                // A missing "enabled" property throws and is reported through the catch as an
                // interrupted connection.
                remoteEnabled = body.GetProperty("enabled").GetBoolean();
                // Mark only after the server has incorporated the preview; otherwise retry the same artwork.
                artworkAcceptedKey = detected is not null &&
                    ((body.TryGetProperty("artwork_hash", out var artworkHash) && artworkHash.ValueKind == JsonValueKind.String) || preparedArtwork is null)
                    ? detected.Game.Key : null;
                // Any successful publish counts as approval, so it ends pairing and clears the
                // code.
                approved = true; fingerprint.Text = ""; timer.Interval = 20000; return true;
            }
            // A 401 inside the pairing window only means the code is not yet confirmed; after it,
            // the token is dropped.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && pendingUntil < DateTime.UtcNow)
            { settings.Token = null; settings.Save(); approved = false; }
        }
        catch { status.Text = Localizer.Translate("Connection interrupted"); }
        return false;
    }
    async Task<bool> Disconnect()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint.Replace("/publish", "/disconnect"));
            request.Headers.Authorization = new("Bearer", settings.Token);
            request.Content = JsonContent.Create(new { });
            using var response = await client.SendAsync(request);
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return true; // Local disconnect remains safe if an invalid credential was revoked.
        }
        catch { }
        status.Text = Localizer.Translate("Connection interrupted"); return false;
    }
    async Task Tick()
    {
        // Timer ticks that fire while a previous Tick is still awaiting are skipped.
        if (busy) return; busy = true;
        try
        {
            // States are checked in order: no token, waiting for approval, paused, then active
            // detection.
            if (settings.Token is null) status.Text = Localizer.Translate("Connect");
            else if (!approved)
            {
                // While the window is open, a failed attempt keeps the prompt; after it expires
                // the status is left as it was.
                if (await Send(null)) status.Text = Localizer.Translate("Connected");
                else if (pendingUntil > DateTime.UtcNow) status.Text = Localizer.Translate("Confirm this code in ONYX.");
            }
            else if (!settings.Enabled || !remoteEnabled) { await Send(null); status.Text = Localizer.Translate("Activity paused"); }
            else
            {
                // catalogAt starts at its default value, so the first active tick always loads the
                // catalog.
                if (DateTime.UtcNow - catalogAt > TimeSpan.FromMinutes(2))
                { catalog = await Task.Run(WindowsGames.Catalog); catalogAt = DateTime.UtcNow; }
                // User-added games are marked Preferred and placed ahead of the catalog, and the
                // previous detection's Pid is passed along.
                var detected = await Task.Run(() => Detection.Find(WindowsGames.Processes(),
                    settings.CustomGames.Select(g => g with { Preferred = true })
                        .Concat(catalog), WindowsGames.Foreground, current?.Pid));
                current = detected;
                var accepted = await Send(detected);
                status.Text = !accepted ? Localizer.Translate("Connection interrupted") : !remoteEnabled ? Localizer.Translate("Activity paused") : detected?.Game.Name ?? Localizer.Translate("No game detected");
                var text = "ONYX · " + (detected?.Game.Name ?? Localizer.Translate("Game activity"));
                // The tray tooltip text is cut to at most 63 characters.
                tray.Text = text[..Math.Min(63, text.Length)];
            }
        }
        catch { status.Text = Localizer.Translate("Try again"); }
        finally { busy = false; UpdateText(); }
    }
    void AddGame()
    {
        using var dialog = new OpenFileDialog { Filter = "*.exe|*.exe", CheckFileExists = true };
        if (dialog.ShowDialog() != DialogResult.OK) return;
        var value = WindowsGames.Name(dialog.FileName);
        // The suggested name is capped at 128 characters, matching the text box limit.
        if (value.Length > 128) value = value[..128];
        using var prompt = new Form { Text = Localizer.Translate("Add game"), ClientSize = new(390, 145), StartPosition = FormStartPosition.CenterParent, BackColor = BackColor, ForeColor = ForeColor, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var label = new Label { Text = Localizer.Translate("Name"), AutoSize = true, Location = new(16, 16) };
        var input = new TextBox { Text = value, MaxLength = 128, Location = new(16, 42), Width = 358, BackColor = Color.FromArgb(30, 41, 47), ForeColor = ForeColor };
        var ok = new Button { Text = Localizer.Translate("Save"), DialogResult = DialogResult.OK, Location = new(294, 95), Size = new(80, 32) };
        prompt.Controls.AddRange([label, input, ok]); prompt.AcceptButton = ok;
        // Cancelling or leaving the name blank adds nothing.
        if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(input.Text)) return;
        value = input.Text.Trim();
        // An existing entry for the same executable path, compared case-insensitively, is
        // replaced, so adding it again renames it.
        settings.CustomGames.RemoveAll(g => string.Equals(g.Executable, dialog.FileName, StringComparison.OrdinalIgnoreCase));
        settings.CustomGames.Add(Detection.Custom(dialog.FileName, value, true)); settings.Save(); RefreshGames();
    }
    protected override void Dispose(bool disposing)
    {
        // The tray icon is disposed here so it does not linger after the form is gone.
        if (disposing) { tray.Dispose(); timer.Dispose(); client.Dispose(); }
        base.Dispose(disposing);
    }
}
