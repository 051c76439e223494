/*
 * Turns a JSON chrome-state message into a ChromeAppearance, or null when anything is rejected. It
 * checks the sending frame and document with DesktopPolicy.MayNotify and a 2048-character cap
 * before any parsing. It then requires the type tag, two hex colours and a short title without
 * control characters. Missing or wrongly typed fields surface as exceptions that are caught and
 * mapped to null.
 */
#nullable enable
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Onyx.Desktop;
internal sealed record ChromeAppearance(
    string Background, string Foreground, string Title,
    bool CanBack = false, bool CanForward = false);
internal static class ChromeMessage
{
    /// <summary>Parses a strictly validated chrome-state message from the web app.</summary>
    public static ChromeAppearance? Read(string source, string document, string json)
    {
        // Rejects by origin and size before parsing, so oversized or foreign messages never reach
        // the JSON parser.
        if (!DesktopPolicy.MayNotify(source, document) || json.Length > 2048) return null;
        try
        {
            using var parsed = JsonDocument.Parse(json);
            var root = parsed.RootElement;
            // GetProperty throws KeyNotFoundException for a missing field and GetString throws
            // InvalidOperationException for a non-string; a JSON null yields null and fails the
            // pattern match.
            if (root.ValueKind != JsonValueKind.Object
                || root.GetProperty("type").GetString() != "onyx:chrome"
                || root.GetProperty("background").GetString() is not { } background
                || root.GetProperty("foreground").GetString() is not { } foreground
                || root.GetProperty("title").GetString() is not { } title
                || title.Length > 100
                || title.Any(char.IsControl)
                || !Regex.IsMatch(background, "^#[0-9a-fA-F]{6}$")
                || !Regex.IsMatch(foreground, "^#[0-9a-fA-F]{6}$")) return null;
            // Only the JSON literal true counts; a missing field or the string "true" gives false.
            var canBack = root.TryGetProperty("canBack", out var navigationBack)
                && navigationBack.ValueKind == JsonValueKind.True;
            var canForward = root.TryGetProperty("canForward", out var navigationForward)
                && navigationForward.ValueKind == JsonValueKind.True;
            return new ChromeAppearance(background, foreground, title, canBack, canForward);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Only the three listed exception types are absorbed; any other propagates.
            return null;
        }
    }
}
