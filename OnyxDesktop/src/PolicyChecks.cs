/*
 * Runs a built-in self-test of the address rules, navigation state, chrome message parsing and
 * window placement, throwing on the first failed expectation. Each check increments a counter
 * before testing, so the exception message carries the failing check's 1-based position. On
 * success it can optionally write a small JSON result to a file named by an environment variable.
 */
#nullable enable
using System.Drawing;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Onyx.Desktop;

internal static class PolicyChecks
{
    public static void Run()
    {
        var succeeded = 0;
        void Check(bool pass)
        {
            // Incrementing before the test makes the number in the message identify the failing
            // check.
            succeeded++;
            if (!pass) throw new InvalidOperationException("Desktop policy check " + succeeded);
        }

        // An explicit :443 is the HTTPS default port, so it is accepted alongside the plain forms.
        foreach (var exact in new[]
        {
            "https://messenger.example/app/", "https://messenger.example/login/",
            "https://messenger.example/invite/test?x=1", "https://messenger.example:443/app/"
        }) Check(DesktopPolicy.IsOnyx(exact));
        // Covers the wrong scheme, a suffix host, the host appearing only in the query, a
        // non-default port, user info, non-HTTPS schemes, a subdomain, a trailing dot, and a host
        // spelled with a non-Latin character.
        foreach (var hostile in new[]
        {
            "http://messenger.example/app",
            "https://messenger.example.evil.test/",
            "https://evil.test/?messenger.example",
            "https://messenger.example:8443/",
            "https://user@messenger.example/",
            "file:///C:/Windows/win.ini",
            "javascript:alert(1)",
            "data:text/html,test",
            "onyx://test",
            "https://www.messenger.example/",
            "https://messenger.example./",
            "https://mеssenger.example/"
        }) Check(!DesktopPolicy.IsOnyx(hostile));
        Check(DesktopPolicy.IsExternal("https://example.com/"));
        Check(!DesktopPolicy.IsExternal("ms-settings:privacy"));
        // Both the frame and the document must pass; either one failing is enough to refuse.
        Check(!DesktopPolicy.MayNotify("https://evil.test/", "https://messenger.example/app/"));
        Check(!DesktopPolicy.MayNotify("https://messenger.example/app/", "https://evil.test/"));
        Check(DesktopPolicy.MayNotify("https://messenger.example/app/", "https://messenger.example/app/"));
        Check(DesktopPolicy.StartAddress(["https://evil.test/"]) == DesktopPolicy.Home);
        Check(DesktopPolicy.StartAddress(["https://messenger.example/invite/test"])
            == "https://messenger.example/invite/test");
        // Any argument count other than one falls back to Home, even when the first argument is
        // valid.
        Check(DesktopPolicy.StartAddress(["https://messenger.example/app/", "--unsafe"])
            == DesktopPolicy.Home);

        var navigation = new NavigationState();
        navigation.Start(1);
        Check(!navigation.Complete(1, true, false));
        Check(navigation.Ready);
        navigation.Start(2);
        // After Start(2), a result for id 1 is stale and must not count as a failure.
        Check(!navigation.Complete(1, false, false));
        Check(!navigation.Complete(2, false, true));
        // Ready is still true from navigation 1, since failures and cancellations never clear it.
        Check(navigation.Ready);
        Check(navigation.Complete(2, false, false));
        Check(navigation.NextRetryDelay() == 1000);
        Check(navigation.NextRetryDelay() == 2000);
        Check(navigation.NextRetryDelay() == 4000);
        // The fourth call exceeds the three-retry bound.
        Check(navigation.NextRetryDelay() == 0);
        navigation.Start(3);
        navigation.Complete(3, true, false);
        // The successful completion of 3 reset Retries, so the back-off restarts at 1000.
        Check(navigation.NextRetryDelay() == 1000);
        navigation.ProcessExited();
        Check(!navigation.Ready);
        Check(ChromeMessage.Read("https://messenger.example/app/", "https://messenger.example/app/",
            "{\"type\":\"onyx:chrome\",\"background\":\"#0f1417\",\"foreground\":\"#e9eef1\",\"title\":\"Friends\"}")?.Title == "Friends");
        // Rejections: wrong frame, wrong document, missing fields, a background that is not six
        // hex digits, and a 2049-character body caught by the size cap.
        foreach (var invalid in new[]
        {
            ("https://evil.invalid/", "https://messenger.example/app/",
             "{\"type\":\"onyx:chrome\",\"background\":\"#0f1417\",\"foreground\":\"#e9eef1\",\"title\":\"Friends\"}"),
            ("https://messenger.example/app/", "https://evil.invalid/",
             "{\"type\":\"onyx:chrome\",\"background\":\"#0f1417\",\"foreground\":\"#e9eef1\",\"title\":\"Friends\"}"),
            ("https://messenger.example/app/", "https://messenger.example/app/", "{}"),
            ("https://messenger.example/app/", "https://messenger.example/app/",
             "{\"type\":\"onyx:chrome\",\"background\":\"#0f1417\",\"foreground\":\"#e9eef1\",\"title\":\"Friends\"}".Replace("#0f1417","url(https://evil.invalid/)")),
            ("https://messenger.example/app/", "https://messenger.example/app/",
             new string('a', 2049))
        }) Check(ChromeMessage.Read(invalid.Item1, invalid.Item2, invalid.Item3) is null);

        Check(DesktopPolicy.IsPayment("https://checkout.stripe.com/c/pay/synthetic"));
        Check(DesktopPolicy.IsPayment("https://billing.stripe.com/p/session/synthetic"));
        foreach (var invalid in new[]
        {
            "http://checkout.stripe.com/",
            "https://checkout.stripe.com.evil.invalid/",
            "https://checkout.stripe.com:8443/",
            "https://user@checkout.stripe.com/",
            "https://evil.invalid/"
        }) Check(!DesktopPolicy.IsPayment(invalid));

        var appearance = ChromeMessage.Read("https://messenger.example/app/", "https://messenger.example/app/",
            "{\"type\":\"onyx:chrome\",\"background\":\"#0f1417\",\"foreground\":\"#e9eef1\",\"title\":\"Friends\"}"
                .Replace("\"title\"", "\"canBack\":true,\"canForward\":true,\"title\""));
        Check(appearance is not null && appearance.CanBack && appearance.CanForward);
        appearance = ChromeMessage.Read("https://messenger.example/app/", "https://messenger.example/app/",
            "{\"type\":\"onyx:chrome\",\"background\":\"#0f1417\",\"foreground\":\"#e9eef1\",\"title\":\"Friends\"}"
                .Replace("\"title\"", "\"canBack\":\"true\",\"title\""));
        // A quoted "true" is a string, not a boolean, so CanBack stays false.
        Check(appearance is not null && !appearance.CanBack);

        // Two work areas, the second lying to the left of the first.
        Rectangle[] areas = [new(0, 0, 1920, 1040), new(-1920, 0, 1920, 1040)];
        // The expected result is the work area expressed relative to its monitor's origin, e.g.
        // -1920 - (-1920) = 0.
        Check(WindowPlacement.MaximizeArea(new(-1920, 0, 1920, 1080), areas[1])
            == new Rectangle(0, 0, 1920, 1040));
        // Offsetting the work area by the monitor's origin (1920, -1080) gives (40, 0) at the same
        // 2520x1400 size.
        Check(WindowPlacement.MaximizeArea(new(1920, -1080, 2560, 1440), new(1960, -1080, 2520, 1400))
            == new Rectangle(40, 0, 2520, 1400));
        Rectangle visible = new(-1800, 40, 1100, 700);
        Check(WindowPlacement.Reachable(visible, areas));
        Check(WindowPlacement.Recover(visible, Rectangle.Empty, areas) == visible);
        Rectangle fallback = new(100, 60, 1100, 700);
        // Bounds far outside every area are expected to give way to the supplied fallback.
        Check(WindowPlacement.Recover(new(-32000, -32000, 900, 650), fallback, areas) == fallback);
        Check(WindowPlacement.Recover(new(9000, 9000, 900, 650), visible, areas) == visible);
        // With only the first area, the rectangle at x = -1800 lies outside it and must be moved
        // fully inside.
        Rectangle clamped = WindowPlacement.Recover(visible, visible,
            [areas[0]]);
        Check(areas[0].Contains(clamped));
        Check(WindowPlacement.Reachable(clamped, [areas[0]]));
        // A window larger than the only area, with an empty fallback, must still end up inside
        // that area.
        Rectangle desperate = WindowPlacement.Recover(new(9000, 9000, 1100, 800), Rectangle.Empty,
            [new Rectangle(0, 0, 640, 480)]);
        Check(new Rectangle(0, 0, 640, 480).Contains(desperate));
        Check(!WindowPlacement.Reachable(new(-32000, -32000, 160, 28), areas));
        // The window spans y = -1000 to -300, inside an area above the origin, so negative
        // coordinates alone must not make it unreachable.
        Check(WindowPlacement.Reachable(new(100, -1000, 1000, 700), [new Rectangle(0, -1080, 1920, 1080)]));

        // Runs only after every check has passed, since any failure throws first.
        if (Environment.GetEnvironmentVariable("ONYX_POLICY_CHECK_OUTPUT") is { Length: > 0 } output)
            File.WriteAllText(output, JsonSerializer.Serialize(new { count = succeeded, ready = false, retries = 0 }));
    }
}
