using System.Numerics;

namespace Weldebex.Radio;

/// <summary>
/// The filter cascade for one set of band gains: a peaking biquad per band, normalised to a0 = 1,
/// then a linear output gain.
/// </summary>
sealed class EqualizerResponse
{
    // One octave per band; Q = 1.41 gives each bell a bandwidth of about one octave.
    const double Q = 1.41;

    internal static readonly int[] Centers = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>
    /// The one response without filters; StudioEqualizer compares against it by reference to
    /// bypass.
    /// </summary>
    internal static readonly EqualizerResponse Flat = new([], 1d);

    EqualizerResponse(Biquad[] filters, double gain)
    {
        Filters = filters;
        Gain = gain;
    }

    internal Biquad[] Filters { get; }

    internal double Gain { get; }

    internal readonly record struct Biquad(double B0, double B1, double B2, double A1, double A2);

    internal static EqualizerResponse Design(int rate, float[] levels)
    {
        var filters = new List<Biquad>();
        for (int band = 0; band < Centers.Length && band < levels.Length; band++)
        {
            // A band at 0 dB has no effect, and one at or above Nyquist cannot be realised.
            if (levels[band] == 0f || Centers[band] >= rate / 2) continue;
            // Peaking filter from the audio EQ cookbook.
            double a = Math.Pow(10d, levels[band] / 40d), w0 = 2d * Math.PI * Centers[band] / rate;
            double alpha = Math.Sin(w0) / (2d * Q), cos = Math.Cos(w0), a0 = 1d + alpha / a;
            filters.Add(new((1d + alpha * a) / a0, -2d * cos / a0, (1d - alpha * a) / a0, -2d * cos / a0, (1d - alpha / a) / a0));
        }
        return filters.Count == 0 ? Flat : new([.. filters], 1d);
    }

    internal double DecibelsAt(double hz, int rate)
    {
        var z = Complex.FromPolarCoordinates(1d, -2d * Math.PI * hz / rate);
        double magnitude = Gain;
        foreach (var f in Filters)
            magnitude *= Complex.Abs((f.B0 + f.B1 * z + f.B2 * z * z) / (1d + f.A1 * z + f.A2 * z * z));
        return 20d * Math.Log10(magnitude);
    }

    /// <summary>
    /// Gains snap to 0.5 dB, so anything closer than a tenth of that is the same setting.
    /// </summary>
    internal static bool Similar(float[] a, float[] b) =>
        a.Length == b.Length && a.Zip(b).All(pair => Math.Abs(pair.First - pair.Second) < .05f);
}
