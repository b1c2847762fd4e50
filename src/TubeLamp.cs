/*
 * Draws a small vacuum-tube icon in a fixed 34 by 45 design space, scaled to whatever size layout
 * gives it. Lit switches between a dark and a warm palette and adds a halo and a filament glow
 * when on.
 */
using System.Windows;
using System.Windows.Media;

namespace Weldebex.Radio;

public sealed class TubeLamp : FrameworkElement
{
    bool lit;

    internal bool Lit
    {
        get => lit;
        // The setter invalidates even when the value is unchanged, forcing a fresh render.
        set { lit = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A zero-sized element draws nothing, which also avoids a zero scale.
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0) return;
        // All coordinates below are design units; the two axes scale independently, so a
        // non-matching aspect stretches the drawing.
        dc.PushTransform(new ScaleTransform(RenderSize.Width / 34d, RenderSize.Height / 45d));
        var metal = Brush(27, 32, 31);
        var line = new Pen(lit ? Brush(255, 165, 65) : Brush(124, 141, 134), 1d);

        if (lit)
        {
            // The radial halo fills the whole design box, centred slightly below the middle.
            var halo = new RadialGradientBrush(Color.FromArgb(207,255,137,40), Colors.Transparent);
            dc.DrawEllipse(halo, null, new Point(17, 21), 17, 21);
        }
        var glass = new LinearGradientBrush(
            lit ? Color.FromRgb(76, 42, 22) : Color.FromRgb(31, 43, 41),
            lit ? Color.FromRgb(31, 19, 15) : Color.FromRgb(13, 20, 19), 0);
        dc.DrawRoundedRectangle(glass, line, new Rect(8, 4, 18, 28), 6, 6);
        dc.DrawLine(new Pen(Brush(147, 156, 149), .7), new Point(11, 10), new Point(11, 23));
        var filament = new Pen(lit ? Brush(255, 198, 93) : Brush(103, 104, 89), lit ? 1.5 : .8);
        dc.DrawLine(filament, new Point(14, 28), new Point(16, 14));
        dc.DrawLine(filament, new Point(16, 14), new Point(18, 24));
        dc.DrawLine(filament, new Point(18, 24), new Point(21, 12));
        dc.DrawLine(filament, new Point(21, 12), new Point(22, 28));
        if (lit) dc.DrawEllipse(Brush(255, 220, 142), null, new Point(17, 22), 2, 3);

        dc.DrawRoundedRectangle(metal, line, new Rect(6, 30, 22, 7), 2, 2);
        // Three pins stick out below the base.
        foreach (int x in new[]{12, 17, 22})
            dc.DrawLine(new Pen(Brush(175, 143, 96), 1.2), new Point(x, 37), new Point(x, 41));
        // Pop undoes the PushTransform above; the pair must stay balanced.
        dc.Pop();
    }

    /// <summary>
    /// Each call builds a new, unfrozen brush.
    /// </summary>
    internal static SolidColorBrush Brush(byte r, byte g, byte b)
        => new(Color.FromRgb(r, g, b));
}
