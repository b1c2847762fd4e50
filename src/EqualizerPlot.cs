/*
 * Draws an equalizer's frequency response as a log-frequency plot with a draggable handle for each
 * band, and turns vertical drags into gain requests. Update copies the band levels, designs the
 * response for the sample rate and triggers a redraw. OnRender samples that response, picks the
 * vertical dB scale and stores the plot rectangle, scale and handle positions that the mouse
 * handlers read afterwards. A drag never changes levels itself: it only raises BandChanged, and
 * the plot moves once the owner calls Update again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Weldebex.Radio;

internal sealed class EqualizerPlot(Brush accent, Brush ink, Brush muted, Brush line, Brush background) : FrameworkElement {
    private readonly Brush accent = accent, ink = ink, muted = muted, line = line, background = background;
    /// <summary>
    /// Screen positions of each band handle, filled by OnRender; bands above the plotted range get
    /// NaN so they are neither drawn nor hit.
    /// </summary>
    private readonly Point[] handles = new System.Windows.Point[EqualizerResponse.Centers.Length];
    private float[] levels = new float[EqualizerResponse.Centers.Length];
    private EqualizerResponse response = EqualizerResponse.Flat;
    private Rect plot;
    private double scale;
    private int rate = 48_000, activeBand = -1;
    private double dragY, dragScale;
    private float dragGain;
    private bool enabled;
    private const double PlotLeft = 54, PlotRight = 20, PlotTop = 18, PlotBottom = 37;
    private static readonly Typeface Font = new("Consolas");

    internal event Action<int, double>? BandChanged;

    internal void Update(float[] values, bool active, int sampleRate) {
        // A zero or negative rate falls back to 48 kHz so the top frequency and log span stay
        // positive.
        rate = sampleRate > 0 ? sampleRate : 48_000;
        // Cloned so later changes to the caller's array do not alter what is drawn or the drag
        // start gain.
        levels = (float[])values.Clone();
        response = EqualizerResponse.Design(rate, levels);
        enabled = active;
        InvalidateVisual();
    }

    internal void UpdateSampleRate(int sampleRate) {
        // Redesigns only when the rate actually changes, keeping the current levels and enabled
        // state.
        if (rate != sampleRate) Update(levels, enabled, sampleRate);
    }

    /// <summary>
    /// Values of a thousand or more are shown in whole kilohertz, e.g. 16000 becomes "16k".
    /// </summary>
    internal static string FrequencyLabel(int frequency) =>
        frequency < 1_000 ? frequency.ToString(CultureInfo.InvariantCulture) : $"{frequency / 1_000}k";

    protected override void OnRender(DrawingContext dc) {
        if (ActualWidth < 90 || ActualHeight < 80) return;
        // The transparent fill makes the whole element hit-testable, so mouse events arrive over
        // empty plot space too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        plot = new Rect(PlotLeft, PlotTop, ActualWidth - PlotLeft - PlotRight, ActualHeight - PlotTop - PlotBottom);
        // The top edge stays below half the sample rate: at 32 kHz it is 15680 Hz, at 48 kHz it is
        // 20 kHz.
        double top = Math.Min(20_000, rate * 0.49);
        double span = Math.Log(top / 20);
        // Log mapping from 20 Hz to top; at 48 kHz, 632 Hz lands about halfway across.
        double Left(double hz) => plot.Left + (Math.Log(hz / 20) / span * plot.Width);
        double Y(double db) => plot.Top + (1 - db / scale) * plot.Height / 2;
        var curve = new double[321];
        // 321 log-spaced samples; i = 0 gives 20 Hz and i = 320 gives exactly top, matching the
        // Left mapping.
        for (int i = 0; i <= 320; i++) curve[i] = response.DecibelsAt(20 * Math.Exp(span * i / 320), rate);
        // Scale is the peak magnitude rounded up to 6 dB steps, at least 12: a 14 dB peak gives
        // 18. It must be set here, before the first call to Y, which reads the field.
        scale = Math.Max(12, 6 * Math.Ceiling(curve.Max(value => Math.Abs(value)) / 6));
        Pen grid = new Pen(line, 1), zero = new Pen(muted, 1);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        void Text(string text, Brush brush, Point point, bool center = false) {
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Font, 11, brush, dpi);
            dc.DrawText(formatted, center ? new Point(point.X - formatted.Width / 2, point.Y) : point);
        }

        // Draws five lines at -scale, -scale/2, 0, +scale/2 and +scale; scale is a multiple of 6,
        // so the zero line is hit exactly.
        for (double db = -scale; db <= scale; db += scale / 2) {
            double y = Y(db);
            dc.DrawLine(db == 0 ? zero : grid, new Point(plot.Left, y), new Point(plot.Right, y));
            Text($"{db.ToString("+0;-0;0", CultureInfo.InvariantCulture)} dB", muted, new Point(9, y - 7));
        }

        for (int band = 0; band < handles.Length; band++) {
            int frequency = EqualizerResponse.Centers[band];
            if (frequency > top) {
                handles[band] = new Point(double.NaN, double.NaN);
                continue;
            }

            double x = Left(frequency);
            dc.DrawLine(grid, new Point(x, plot.Top), new Point(x, plot.Bottom));
            // Narrow plots label only even-indexed bands so the labels do not overlap.
            if (plot.Width >= 390 || band % 2 == 0) {
                Text(FrequencyLabel(frequency), muted, new Point(x, plot.Bottom + 10), true);
            }
            handles[band] = new Point(x, Y(response.DecibelsAt(frequency, rate)));
        }

        // Samples are evenly spaced in x because they were taken at log-spaced frequencies.
        Point CurvePoint(double db, int i) => new(plot.Left + plot.Width * i / 320, Y(db));
        var points = curve.Select(CurvePoint).ToArray();
        // The area version closes the curve down to the 0 dB line for the fill; the other is an
        // open stroke.
        StreamGeometry Geometry(bool area) {
            var geometry = new StreamGeometry();
            using var path = geometry.Open();
            path.BeginFigure(points[0], area, area);
            path.PolyLineTo(points.Skip(1).ToArray(), true, true);
            if (area) {
                path.LineTo(new Point(plot.Right, Y(0)), true, true);
                path.LineTo(new Point(plot.Left, Y(0)), true, true);
            }
            return geometry;
        }

        dc.PushOpacity(enabled ? 0.18 : 0.06);
        dc.DrawGeometry(accent, null, Geometry(true));
        dc.Pop();
        dc.PushOpacity(enabled ? 1 : 0.55);
        // A wide faint stroke under the 2 px line gives the curve its halo.
        dc.DrawGeometry(null, new Pen(GlowingAccent(), 7), Geometry(false));
        dc.DrawGeometry(null, new Pen(ink, 2), Geometry(false));
        for (int index = 0; index < handles.Length; index++) if (double.IsFinite(handles[index].X)) {
            dc.DrawEllipse(index == activeBand ? ink : background, new Pen(ink, 1.65), handles[index], 5.2, 5.2);
        }
        dc.Pop();
    }

    private Brush GlowingAccent() {
        // Brushes other than a solid colour are used as they are, without the reduced opacity.
        if (accent is not SolidColorBrush solid) return accent;
        return new SolidColorBrush(solid.Color) { Opacity = 0.17 };
    }

    /// <summary>
    /// Returns the first handle within 14 px horizontally and 18 px vertically; NaN handles never
    /// match, and a zero-width plot (before any render) matches nothing.
    /// </summary>
    private int BandAt(Point point) => Array.FindIndex(handles, handle =>
        Math.Abs(handle.X - point.X) <= 14 && Math.Abs(handle.Y - point.Y) <= 18 && plot.Width > 0);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        Point point = e.GetPosition(this);
        activeBand = BandAt(point);
        if (activeBand < 0) return;
        dragY = point.Y;
        // dB per pixel at drag start: with scale 12 and a 240 px plot, 0.1 dB per pixel.
        dragScale = (2 * scale) / plot.Height;
        dragGain = levels[activeBand];
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        Point point = e.GetPosition(this);
        Cursor = BandAt(point) >= 0 || IsMouseCaptured ? Cursors.SizeNS : Cursors.Arrow;
        if (!IsMouseCaptured || activeBand < 0 || e.LeftButton != MouseButtonState.Pressed) return;
        // Measured from the start point and start gain, so error does not build up. From 3 dB,
        // dragging 37 px up gives 6.7, rounded to 6.5 and clamped to ±12.
        double gain = Math.Clamp(Math.Round((dragGain + (dragY - point.Y) * dragScale) * 2) / 2, -12, 12);
        BandChanged?.Invoke(activeBand, gain);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) {
        // Runs on button release or on any other loss of capture, clearing the filled handle.
        activeBand = -1;
        InvalidateVisual();
    }
}
