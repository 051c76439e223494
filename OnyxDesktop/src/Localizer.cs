/*
 * Looks up shell strings in an embedded JSON table keyed first by culture name and then by string
 * key. Translate tries the full UI culture, then its language part, and finally returns the key
 * itself.
 */
namespace Onyx.Desktop;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

internal static class Localizer
{
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Onyx.Desktop.strings.json");
        // A missing resource or a JSON null gives an empty table, so every lookup falls back to
        // the key.
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream) ?? [];
    }

    /// <summary>Returns a translated shell string, falling back to the key itself.</summary>
    public static string Translate(string key)
    {
        var culture = CultureInfo.CurrentUICulture.Name;
        // For "de-AT" this tries "de-AT", then "de", then the key.
        return (Strings.GetValueOrDefault(culture)
            ?? Strings.GetValueOrDefault(culture.Split('-')[0]))
            ?.GetValueOrDefault(key)
            ?? key;
    }

    private static readonly Dictionary<string, Dictionary<string, string>> Strings = Load();
}
