using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Onyx.Desktop;

/// <summary>
/// Small coordinate rules kept separate from WebView/window plumbing so they can
/// be exercised without bringing up the browser engine.
/// </summary>
static class WindowPlacement {
    /// <summary>
    /// Converts the work area into coordinates relative to the monitor's origin.
    /// </summary>
    public static Rectangle MaximizeArea(Rectangle monitor, Rectangle work) => new(
        work.Left - monitor.Left, work.Top - monitor.Top, work.Width, work.Height);

    public static bool Reachable(Rectangle value, IReadOnlyList<Rectangle> areas) {
        if (value.Width < 100 || value.Height < 100) return false;
        // A window does not have to be mostly visible, but its title strip must
        // still touch some monitor's work area where the OS can offer a drag.
        Rectangle title = new(value.X, value.Y, value.Width, Math.Min(32, value.Height));
        // A 120-wide window needs only 120 visible pixels of title, not 160.
        return areas.Any(area => { var i = Rectangle.Intersect(title, area); return i.Width >= Math.Min(160, value.Width) && i.Height >= 20; });
    }

    public static Rectangle Recover(Rectangle value, Rectangle previous, IReadOnlyList<Rectangle> areas) {
        if (Reachable(value, areas)) return value;
        if (Reachable(previous, areas)) return previous;
        // Picks the area with the largest overlap, then the nearest centre to the window's
        // top-left corner. Products and sums are taken in long so large coordinates cannot
        // overflow int.
        var area = areas.OrderByDescending(a => (long)Rectangle.Intersect(a, value).Width * Rectangle.Intersect(a, value).Height)
            .ThenBy(a => Math.Abs((long)a.X + a.Width / 2 - value.X) + Math.Abs((long)a.Y + a.Height / 2 - value.Y))
            .FirstOrDefault();
        // Covers an empty area list, where FirstOrDefault gives an empty rectangle.
        if (area.Width < 100 || area.Height < 100) area = new(0, 0, 1280, 800);
        int w = Math.Min(Math.Max(value.Width, 760), Math.Max(100, area.Width - 32));
        int h = Math.Min(Math.Max(value.Height, 560), Math.Max(100, area.Height - 32));
        // Centres the clamped size in the chosen area. Example: area 0,0,1920,1040 with a 200x150
        // window grows to 760x560 at 580,240.
        return new(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
    }
}
