/*
 * Draws a live audio visualizer for a RadioEngine in one of several named modes. Frame runs on
 * CompositionTarget.Rendering only while the element is loaded and visible, throttles itself to
 * the profile's frame rate, reads spectrum and waveform data from the engine, folds FFT bins into
 * log-spaced bands with smoothing and falling peaks per channel, computes per-channel RMS and
 * invalidates the visual. OnRender then draws from those shared arrays in the profile's current
 * mode, and its measured cost feeds back into Frame's throttle. The mini variant uses 20 bands at
 * 30 fps and skips the grid and glow.
 */
using System.Windows;
using System.Windows.Media;

namespace Weldebex.Radio;

sealed class Spectrum : FrameworkElement
{
	/// <summary>
	/// Modes are matched by string in Frame and OnRender; a name not handled there falls through to
	/// the Classic bar drawing.
	/// </summary>
	public static readonly string[] Modes = ["Classic", "Mirror", "StereoSpread", "Circular", "Waveform", "Tunnel", "Retro", "Dual", "LED", "Analog", "Minimal"];
	readonly RadioEngine engine;
	readonly Func<Profile> profile;
	readonly bool mini;
	readonly float[] fft = new float[16384], wave = new float[4096];
	/// <summary>
	/// Indexed by channel (0 left, 1 right) and band, for up to 256 bands.
	/// </summary>
	readonly double[,] smooth = new double[2, 256], peak = new double[2, 256];
	readonly double[] rms = new double[2];
	readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
	// Channels starts at 1, as ReadSignal reports at least, so a render before the first read
	// still gives the waveform a step above zero.
	TimeSpan last; double renderCost; int samples, channels = 1, lastBands;
	bool subscribed, wasLive;
	Color accent = Color.FromRgb(57, 255, 20);
	SolidColorBrush ink, dim, glow; Pen grid, trace, halo;
	Brush spreadLeft, spreadRight;
	/// <summary>
	/// Glow value the current brushes were built for; Frame rebuilds them when the profile's value
	/// differs.
	/// </summary>
	double lastGlow = .45;

	public Spectrum(RadioEngine engine, Func<Profile> profile, bool mini = false)
	{
		this.engine = engine;
		this.profile = profile;
		this.mini = mini;
		(ink, dim, glow, grid, trace, halo) = BrushesFor(accent, .45);
		(spreadLeft, spreadRight) = SpreadBrushes(accent);
		Loaded += (_, _) => UpdateSubscription();
		Unloaded += (_, _) => Detach();
		IsVisibleChanged += (_, _) => UpdateSubscription();
	}

	public void SetAccent(Color color)
	{
		accent = color;
		UpdateBrushes();
	}

	public void UpdateBrushes()
	{
		lastGlow = profile().Glow;
		(ink, dim, glow, grid, trace, halo) = BrushesFor(accent, lastGlow);
		(spreadLeft, spreadRight) = SpreadBrushes(accent);
		InvalidateVisual();
	}

	static (Brush, Brush) SpreadBrushes(Color c)
	{
		Color faded = Color.FromArgb(87, c.R, c.G, c.B);
		// Angle 0 makes horizontal gradients: the left bar is full colour at its outer left end
		// fading toward the centre, and the right bar mirrors it.
		var left = new LinearGradientBrush(c, faded, 0);
		var right = new LinearGradientBrush(faded, c, 0);
		left.Freeze(); right.Freeze();
		return (left, right);
	}

	static (SolidColorBrush, SolidColorBrush, SolidColorBrush, Pen, Pen, Pen) BrushesFor(Color c, double g)
	{
		SolidColorBrush B(byte alpha) { var x = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B)); x.Freeze(); return x; }
		Pen P(Brush b, double w) { var x = new Pen(b, w); x.Freeze(); return x; }
		// Glow alpha and halo width scale with g; at .45 the glow alpha is 30 and the halo pen is
		// 4.25 wide.
		var brushInk = B(255); var brushDim = B(155); var brushGlow = B((byte)(g * 68));
		return (brushInk, brushDim, brushGlow, P(B(29), 1), P(brushInk, 1.5), P(brushGlow, 2 + g * 5));
	}
	/// <summary>
	/// The subscribed flag keeps the Rendering handler from being added twice when Loaded and
	/// IsVisibleChanged both fire.
	/// </summary>
	void UpdateSubscription() { if (IsLoaded && IsVisible && !subscribed) { System.Windows.Media.CompositionTarget.Rendering += Frame; subscribed = true; } else if (!IsVisible) Detach(); }
	void Detach() { if (subscribed) System.Windows.Media.CompositionTarget.Rendering -= Frame; subscribed = false; }

	void Frame(object sender, EventArgs args)
	{
		var now = clock.Elapsed; var p = profile();
		// Mini views, or any view whose averaged render cost exceeds 12 ms, drop to 30 fps.
		int target = mini || renderCost > 12 ? 30 : p.Fps;
		// The 1 ms slack lets slightly early frames pass; at 60 fps the minimum gap is about 15.67
		// ms.
		if (now - last < TimeSpan.FromMilliseconds(1000.0 / target - 1)) return;
		last = now;
		string mode = p.Mode;
		int bands = mini ? 20 : p.Bands;
		// Waveform samples are requested only in the modes that draw the waveform or the RMS
		// meters.
		bool live = engine.ReadSignal(fft, wave, mode == "Waveform" || mode == "LED" || mode == "Analog" || mode == "Minimal", out channels, out samples);
		// After signal stops, one cleared frame is drawn, then frames are skipped until signal
		// returns or the band count changes.
		if (!live && !wasLive && lastBands == bands) return;
		wasLive = live;
		// Clearing on a band-count change drops levels belonging to the old band layout; clearing
		// on silence drops the bars to zero at once.
		if (lastBands != bands || !live) { Array.Clear(smooth); Array.Clear(peak); }
		lastBands = bands;
		for (int i = 0; live && i < bands; i++)
		{
			// Bins are spaced logarithmically up to bin 1450: with 20 bands the first band covers
			// bin 1 alone and the last covers bins 1007 to 1449.
			int start = Math.Max(1, (int)Math.Pow(1450, (double)i / bands));
			int end = Math.Max(start + 1, (int)Math.Ceiling(Math.Pow(1450, (double)(i + 1) / bands)));
			for (int ch = 0; ch < 2; ch++)
			{
				// FFT values are interleaved by channel; with mono input the Math.Min feeds
				// channel 0 to both sides.
				float raw = 0; for (int bin = start; bin < end; bin++) raw = Math.Max(raw, fft[bin * channels + Math.Min(ch, channels - 1)]);
				// Maps -73 dB to 0 and -3 dB to 1; a bin value of .01 at sensitivity 1 is -40 dB
				// and gives about .47.
				double level = Math.Clamp(((20 * Math.Log10(Math.Max(1e-6, raw) * p.Sensitivity)) + 73) / 70, 0, 1);
				// Exponential smoothing, with Smoothing as the weight kept from the previous
				// frame.
				smooth[ch, i] = smooth[ch, i] * p.Smoothing + level * (1 - p.Smoothing);
				// Peaks fall by .025 times Falloff per frame but never below the smoothed level.
				peak[ch, i] = Math.Max(smooth[ch, i], peak[ch, i] - .025 * p.Falloff);
			}
		}
		for (int ch = 0; ch < 2; ch++)
		{
			double total = 0;
			for (int i = 0; i + channels <= samples; i += channels) { float v = wave[i + Math.Min(ch, channels - 1)]; total += v * v; }
			// Divides by the frame count, then boosts by 2.4 times Sensitivity before clamping to
			// 0..1; with no signal or no full frame the level is 0.
			rms[ch] = live && samples >= channels ? Math.Clamp(Math.Sqrt(total / (samples / channels)) * p.Sensitivity * 2.4, 0, 1) : 0;
		}
		if (lastGlow != p.Glow) UpdateBrushes();
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		long started = System.Diagnostics.Stopwatch.GetTimestamp();
		double w = ActualWidth, h = ActualHeight;
		if (w < 2 || h < 2) return;
		// lastBands is 0 before the first frame, so count is kept at least 1 and divisions by it
		// never divide by zero.
		int count = Math.Max(1, lastBands);
		string mode = profile().Mode;
		var center = new Point(w / 2, h / 2);
		dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
		// The transparent fill makes the whole area hit-testable, not just the drawn shapes.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
		if (!mini)
			for (int i = 1; i <= 4; i++) dc.DrawLine(grid, new Point(0, i * h / 5), new Point(w, i * h / 5));

		if (mode == "StereoSpread") DrawSpread(dc, w, h, count);
		else if (mode == "Circular")
		{
			double radius = Math.Min(w, h) * .30;
			dc.DrawEllipse(null, grid, center, radius, radius); dc.DrawEllipse(null, grid, center, radius * .84, radius * .84);
			for (int i = 0; i < count; i++)
			{
				double angle = i * Math.PI * 2 / count - Math.PI / 2;
				var vector = new Vector(Math.Cos(angle), Math.Sin(angle));
				double bar = 2 + Average(i) * radius * .55;
				dc.DrawLine(trace, center + vector * radius, center + vector * (radius + bar));
			}
			// Side bands need room outside the ring; at 800 by 300 the radius is 90 and each side
			// strip is 244 wide.
			double edge = center.X - radius * 1.6 - 12;
			if (!mini && edge > 32) { DrawSideBands(dc, 12, edge, h, count, 0); DrawSideBands(dc, w - edge - 12, edge, h, count, 1); }
		}
		else if (mode == "Tunnel")
		{
			for (int r = 0; r < 8; r++)
			{
				double depth = (r + 1) / 8.0;
				var geo = Outline(count, i => {
					double angle = i * Math.PI * 2 / count;
					double scale = depth * (1 + Average(i) * .08);
					return center + new Vector(Math.Cos(angle) * w * .45 * scale, Math.Sin(angle) * h * .43 * scale);
				}, true);
				// Rings alternate between the trace and grid pens, each bulging by up to 8% with
				// its band's level.
				dc.DrawGeometry(null, r % 2 == 0 ? trace : grid, geo);
			}
		}
		else if (mode == "Waveform")
		{
			// Step is a whole multiple of channels, so every read lands on the first channel, and
			// aims at about 440 points: 4096 stereo samples give a step of 8 and 512 points.
			int step = Math.Max(channels, samples / Math.Max(1, channels) / 440 * channels), points = samples / step;
			// With fewer than two points the line lies flat at mid-height.
			var geo = Outline(Math.Max(2, points), i => new Point(i * w / Math.Max(1, points - 1), h / 2 - (points > 1 ? Math.Clamp(wave[i * step], -1f, 1f) * h * .43 : 0)), false);
			dc.DrawLine(grid, new Point(0, h / 2), new Point(w, h / 2)); dc.DrawGeometry(null, halo, geo); dc.DrawGeometry(null, trace, geo);
		}
		else if (mode == "LED" || mode == "Analog" || mode == "Minimal")
		{
			for (int ch = 0; ch < 2; ch++)
			{
				if (mode == "Analog")
				{
					var pivot = new Point(w * (.25 + ch * .5), h * .82);
					Point DialPoint(double f, double fraction)
					{
						// The needle sweeps from 1.15π to 1.85π, an arc above the pivot because
						// screen y grows downward.
						double angle = Math.PI * (1.15 + f * .7);
						return pivot + new Vector(Math.Cos(angle) * w * .24, Math.Sin(angle) * h * .65) * fraction;
					}
					for (int i = 0; i <= 10; i++) dc.DrawLine(trace, DialPoint(i / 10.0, .88), DialPoint(i / 10.0, 1));
					dc.DrawLine(halo, pivot, DialPoint(rms[ch], 1)); dc.DrawLine(trace, pivot, DialPoint(rms[ch], 1));
					dc.DrawEllipse(ink, null, pivot, 4, 4);
				}
				else
				{
					int segments = mode == "LED" ? 28 : 1;
					double segmentWidth = (w - 36) / segments; if (segmentWidth <= 0) continue;
					for (int i = 0; i < segments; i++)
					{
						var rect = new Rect(18 + i * segmentWidth, h * (.34 + ch * .30), Math.Max(1, segmentWidth - 3), mode == "LED" ? 12 : 3);
						dc.DrawRoundedRectangle(glow, null, rect, 1, 1);
						// LED lights segment i when rms times 28 exceeds i; Minimal has one
						// segment filled in proportion to rms.
						double fill = mode == "LED" ? rms[ch] * segments > i ? 1 : 0 : rms[ch];
						if (fill > 0) dc.DrawRoundedRectangle(ink, null, new Rect(rect.X, rect.Y, rect.Width * fill, rect.Height), 1, 1);
					}
				}
			}
		}
		else
		{
			double slot = w / count;
			for (int i = 0; i < count; i++)
			{
				// The left channel grows up from just above the middle and the right channel down
				// from just below it.
				if (mode == "Dual"){ DrawBar(dc, i*slot, h*.47, slot, smooth[0,i]*h*.44, false, dim); DrawBar(dc, i*slot, h*.53, slot, smooth[1,i]*h*.44, true, ink); }
				else if (mode == "Mirror"){ double m = Average(i)*h*.46; DrawBar(dc, i*slot, h*.5, slot, m, false, ink); DrawBar(dc, i*slot, h*.5, slot, m, true, dim); }
				else if (mode == "Retro")
				{
					for (int ch = 0; ch < 2; ch++)
						for (int step = 0; step < 10; step++)
							DrawBar(dc, i * slot, h * (.47 + ch * .48) - step * h * .043, slot, h * .028, false, smooth[ch, i] > (step + .5) / 10 ? step > 7 ? ink : dim : glow);
				}
				else
				{
					// Classic, and any mode not matched above, draws channel-averaged bars up from
					// near the bottom with a peak line above each.
					DrawBar(dc, i*slot, h*.96, slot, Average(i)*h*.86, false, ink);
					double pk = (peak[0,i] + peak[1,i]) * .5;
					if (pk > .02) dc.DrawLine(trace, new Point(i*slot, h*.96 - pk*h*.87), new Point(i*slot + slot*.65, h*.96 - pk*h*.87));
				}
			}
		}
		dc.Pop();
		// Exponential average in milliseconds that Frame compares against 12 to fall back to 30
		// fps.
		renderCost = renderCost * .85 + System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds * .15;
	}

	void DrawSideBands(DrawingContext dc, double x, double width, double height, int bands, int channel)
	{
		// Keeping count at most bands gives every group at least one band; each group shows its
		// loudest band.
		int count = Math.Clamp((int)(width / 9), 1, Math.Min(bands, 36));
		double slot = width / count;
		double baseline = height * .72;
		dc.DrawLine(grid, new Point(x, baseline), new Point(x + width, baseline));
		for (int i = 0; i < count; i++)
		{
			double level = 0;
			for (int band = i * bands / count; band < (i + 1) * bands / count; band++) level = Math.Max(level, smooth[channel, band]);
			DrawBar(dc, x + i * slot, baseline, slot, level * height * .43, false, channel == 0 ? dim : ink);
		}
	}

	void DrawSpread(DrawingContext dc, double width, double height, int bands)
	{
		double half = width / 2;
		double centerGap = mini ? 2 : Math.Clamp(width * .014, 6, 24);
		double usable = Math.Max(0, half - centerGap - 4);
		// Rows are capped at bands so each row covers at least one band; row 0 sits at the bottom.
		int rows = Math.Clamp((int)(height / (mini ? 4 : 7)), 1, Math.Min(64, bands));
		double slot = height / rows;
		double thickness = Math.Max(1, slot * .68);
		dc.DrawLine(grid, new Point(half, 0), new Point(half, height));
		if (!mini)
			for (int i = 1; i <= 3; i++)
			{
				double offset = usable * i / 4;
				dc.DrawLine(grid, new Point(half - centerGap - offset, 0), new Point(half - centerGap - offset, height));
				dc.DrawLine(grid, new Point(half + centerGap + offset, 0), new Point(half + centerGap + offset, height));
			}
		for (int row = 0; row < rows; row++)
		{
			double y = height - (row + 1) * slot + (slot - thickness) / 2;
			int start = row * bands / rows, end = (row + 1) * bands / rows;
			for (int channel = 0; channel < 2; channel++)
			{
				double level = 0, held = 0;
				for (int band = start; band < end; band++)
				{
					level = Math.Max(level, smooth[channel, band]);
					held = Math.Max(held, peak[channel, band]);
				}
				double origin = half + (channel == 0 ? -centerGap : centerGap);
				// Left-channel bars grow leftward from the centre gap and right-channel bars
				// rightward.
				double length = usable * level, x = channel == 0 ? origin - length : origin;
				if (length > 1)
				{
					if (!mini) dc.DrawRoundedRectangle(glow, null, new Rect(x - 1, y - 1, length + 2, thickness + 2), 3, 3);
					dc.DrawRoundedRectangle(channel == 0 ? spreadLeft : spreadRight, null, new Rect(x, y, length, thickness), 2, 2);
				}
				if (held > .025)
				{
					double peakX = origin + (channel == 0 ? -1 : 1) * usable * held;
					dc.DrawLine(trace, new Point(peakX, y), new Point(peakX, y + thickness));
				}
			}
		}
	}

	double Average(int i) => (smooth[0, i] + smooth[1, i]) * .5;
	void DrawBar(DrawingContext dc, double x, double y, double width, double height, bool below, Brush brush)
	{
		// Bars fill 68% of their slot, are at least 1 high, and grow down from y when below is
		// set, otherwise up.
		var rect = new Rect(x, below ? y : y - Math.Max(1, height), Math.Max(.6, width * .68), Math.Max(1, height));
		if (height > 2 && !mini) dc.DrawRoundedRectangle(glow, null, new Rect(x - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2), 3, 3);
		dc.DrawRoundedRectangle(brush, null, rect, 1.3, 1.3);
	}
	/// <summary>
	/// Builds an unfilled polyline through n points, closed back to the first point when close is
	/// set.
	/// </summary>
	static StreamGeometry Outline(int n, Func<int,Point> point, bool close)
	{ var g = new StreamGeometry(); using var ctx = g.Open(); ctx.BeginFigure(point(0), false, close); for (int i = 1; i < n; i++) ctx.LineTo(point(i), true, false); return g; }
}
