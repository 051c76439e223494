using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Onyx.Activity;

internal static class GameArtwork
{
    /// <summary>
    /// The game's executable icon as a 64x64 PNG data URL, or null when there is no executable or
    /// its icon cannot be read.
    /// </summary>
    public static string? Read(DetectedGame game)
    {
        var path = game.Executable ?? game.Game.Executable;
        if (path is null || !File.Exists(path)) return null;
        try
        {
            using var icon = Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            using var source = icon.ToBitmap();
            using var image = new Bitmap(64, 64);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, 64, 64);
            }
            using var output = new MemoryStream();
            image.Save(output, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(output.ToArray());
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or ExternalException) { return null; }
    }
}
