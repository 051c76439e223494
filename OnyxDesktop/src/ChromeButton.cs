/*
 * Paints a flat button whose colours follow the mouse and the enabled state. Each mouse override
 * sets or clears the hovering and pressed flags and calls Invalidate, so OnPaint recomputes every
 * colour from those flags on each redraw. Primary swaps BackColor and ForeColor for fixed accent
 * colours. Destructive turns the hover background red with white text. Mix blends two colours
 * linearly and is used for the hover, pressed, disabled and focus shades.
 */
#nullable enable
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Onyx.Desktop;
internal sealed class ChromeButton : Button
{
    /// <summary>
    /// Read only by OnPaint; pressed only changes the colour while hovering is also true.
    /// </summary>
    private bool hovering, pressed;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Destructive { get; set; }
    /// <summary>A primary button rests in the accent colours instead of BackColor and ForeColor.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Primary { get; set; }

    protected override void OnMouseEnter(EventArgs e)
    { hovering = true; Invalidate(); base.OnMouseEnter(e); }

    /// <summary>
    /// Clears pressed as well, so a press dragged off the button is not drawn as pressed when the
    /// pointer returns.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    { hovering = pressed = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    { pressed = true; Invalidate(); base.OnMouseDown(e); }

    protected override void OnMouseUp(MouseEventArgs e)
    { pressed = false; Invalidate(); base.OnMouseUp(e); }

    /// <summary>
    /// Colours depend on Enabled, so a state change must trigger a redraw.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e)
    { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var rest = Primary ? Color.FromArgb(16, 185, 129) : BackColor;
        var text = Primary ? Color.FromArgb(7, 16, 12) : ForeColor;
        // Disabled buttons ignore hover; pressed deepens the blend, e.g. Primary red 16 toward 7
        // at .1 gives 16*.9+7*.1 = 15.1, truncated to 15.
        var background = hovering && Enabled
            ? Destructive
                ? Color.FromArgb(190, 40, 55)
                : Mix(rest, text, pressed ? .2 : .1)
            : rest;
        // Disabled text sits 48% of the way from the rest colour to the text colour.
        var foreground = !Enabled
            ? Mix(rest, text, .48)
            : hovering && Destructive ? Color.White : text;
        e.Graphics.Clear(background);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, foreground, background,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The rectangle spans x = 5 to Width - 6, leaving a 5-pixel margin on every side.
        if (Focused && ShowFocusCues)
            using (var pen = new Pen(Mix(background, ForeColor, .55)))
                e.Graphics.DrawRectangle(pen, 5, 5, Width - 11, Height - 11);
    }

    /// <summary>
    /// n = 0 returns a and n = 1 returns b; channels are truncated, and the three-argument FromArgb
    /// yields an opaque colour.
    /// </summary>
    private static Color Mix(Color a, Color b, double n) => Color.FromArgb(
        (int)(a.R * (1 - n) + b.R * n),
        (int)(a.G * (1 - n) + b.G * n),
        (int)(a.B * (1 - n) + b.B * n));
}
