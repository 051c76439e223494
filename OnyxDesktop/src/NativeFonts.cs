/*
 * Loads an embedded font at type initialisation into a private font collection and exposes its
 * first family as Inter.
 */
#nullable enable
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Onyx.Desktop;
internal static class NativeFonts
{
    private static readonly PrivateFontCollection Collection = new();
    /// <summary>
    /// Holds the unmanaged copy of the font bytes that the collection reads from.
    /// </summary>
    private static readonly nint Memory;
    public static readonly FontFamily Inter;

    static NativeFonts()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Onyx.Desktop.Fonts.Inter-SemiBold.ttf")
            ?? throw new InvalidOperationException("ONYX font missing");
        using var output = new MemoryStream();
        stream.CopyTo(output);
        var bytes = output.ToArray();
        Memory = Marshal.AllocCoTaskMem(bytes.Length);
        Marshal.Copy(bytes, 0, Memory, bytes.Length);
        Collection.AddMemoryFont(Memory, bytes.Length);
        // Index 0 is the family of the single font added above.
        Inter = Collection.Families[0];
    }
}
