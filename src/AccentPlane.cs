using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Weldebex.Radio;

/// <summary>
/// Saturation runs across and brightness down a square of the current hue; a ring marks the
/// picked point.
/// </summary>
internal sealed class AccentPlane : FrameworkElement
{
    double hue, saturation = 1, brightness = 1;

    internal event Action<Color>? Changed;

    internal double Hue
    {
        get => hue;
        set { hue = Math.Clamp(value, 0, 360); InvalidateVisual(); }
    }

    internal Color Selected => FromHsv(hue, saturation, brightness);

    /// <summary>
    /// Places the marker on a colour without raising Changed. A grey has no hue of its own, so the
    /// current one is kept.
    /// </summary>
    internal void Select(Color color)
    {
        double r = color.R / 255d, g = color.G / 255d, b = color.B / 255d;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), range = max - min;
        if (range > 0)
        {
            double sector = max == r ? (g - b) / range : max == g ? 2 + (b - r) / range : 4 + (r - g) / range;
            hue = (sector * 60 + 360) % 360;
        }
        saturation = max > 0 ? range / max : 0;
        brightness = max;
        InvalidateVisual();
    }

    internal static Color FromHsv(double h, double s, double v)
    {
        // Each channel is v minus the part of the saturation its distance from the hue removes.
        double Channel(double n)
        {
            double k = (n + h / 60) % 6;
            return v - v * s * Math.Clamp(Math.Min(k, 4 - k), 0, 1);
        }
        return Color.FromRgb((byte)Math.Round(Channel(5) * 255), (byte)Math.Round(Channel(3) * 255), (byte)Math.Round(Channel(1) * 255));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var area = new Rect(RenderSize);
        if (area.Width <= 0 || area.Height <= 0) return;
        dc.DrawRectangle(new SolidColorBrush(FromHsv(hue, 1, 1)), null, area);
        dc.DrawRectangle(new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), 0), null, area);
        dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, 90), null, area);
        var marker = new Point(saturation * area.Width, (1 - brightness) * area.Height);
        dc.DrawEllipse(null, new Pen(Brushes.Black, 3), marker, 6, 6);
        dc.DrawEllipse(null, new Pen(Brushes.White, 1.5), marker, 6, 6);
    }

    void Pick(double s, double v)
    {
        saturation = Math.Clamp(s, 0, 1);
        brightness = Math.Clamp(v, 0, 1);
        InvalidateVisual();
        Changed?.Invoke(Selected);
    }

    void PickAt(Point point) => Pick(point.X / Math.Max(1, ActualWidth), 1 - point.Y / Math.Max(1, ActualHeight));

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        CaptureMouse();
        PickAt(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) PickAt(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Arrow keys move the marker in steps of 2%.
        (double s, double v)? step = e.Key switch
        {
            Key.Left => (-.02, 0),
            Key.Right => (.02, 0),
            Key.Up => (0, .02),
            Key.Down => (0, -.02),
            _ => null
        };
        if (step is not { } move) return;
        Pick(saturation + move.s, brightness + move.v);
        e.Handled = true;
    }
}
