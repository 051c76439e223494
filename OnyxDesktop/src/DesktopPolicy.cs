#nullable enable
namespace Onyx.Desktop;
/// <summary>
/// IsOnyx compares IdnHost exactly, so a subdomain or a trailing dot fails. An explicit :443 still
/// passes as the default port. IsExternal accepts any HTTPS host and port without user info.
/// </summary>
internal static class DesktopPolicy
{
    /// <summary>
    /// StartAddress returns this when the arguments are not exactly one ONYX address of at most
    /// 4096 characters.
    /// </summary>
    public const string Home = "https://messenger.example/app/";
    public const string TrustedOrigin = "https://messenger.example";
    public static readonly string UpdateFeed = Environment.GetEnvironmentVariable("ONYX_UPDATE_FEED") ?? "https:" + "/" + "/messenger.example/updates/desktop/";

    /// <summary>Accepts only exact ONYX HTTPS endpoints.</summary>
    public static bool IsOnyx(string? address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IdnHost == "messenger.example"
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>Returns whether an address may be opened by the user's default browser.</summary>
    public static bool IsExternal(string? address) => Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>Only exact HTTPS hosted-checkout and billing URLs count as payment pages.</summary>
    public static bool IsPayment(string? address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo)
        && uri.IdnHost is "checkout.stripe.com" or "billing.stripe.com";

    /// <summary>Reads one optional deep link without granting command-line authority.</summary>
    public static string StartAddress(string[] args)
        => args.Length == 1 && IsOnyx(args[0]) && args[0].Length <= 4096 ? args[0] : Home;

    /// <summary>Returns whether both the frame and its document are exact ONYX pages.</summary>
    public static bool MayNotify(string? frame, string? document)
        => IsOnyx(frame) && IsOnyx(document);
}
