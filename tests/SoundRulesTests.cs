/*
 * Tests the DSP blocks on their own, outside the engine: TubeTone, StudioEqualizer and the
 * EqualizerResponse design behind them. Each is fed an interleaved stereo 1 kHz sine at 48 kHz,
 * and once the filters settle its peak is compared with the expected gain in decibels.
 */
namespace Weldebex.Radio.Tests;

/// <summary>The DSP rules the engine's equalizer and tube rest on, on a stereo 1 kHz sine at 48 kHz.</summary>
public sealed class SoundRulesTests
{
    const int Rate = 48_000;

    static float[] Sine(double seconds, float amplitude = .1f, int hz = 1000)
    {
        // The array holds frames times two channels, and i / 2 gives the frame index, so left and
        // right carry the same sample.
        var pcm = new float[(int)(seconds * Rate) * 2];
        for (int i = 0; i < pcm.Length; i++) pcm[i] = amplitude * MathF.Sin(2 * MathF.PI * hz * (i / 2) / Rate);
        return pcm;
    }

    /// <summary>
    /// Skips the settling time as frames times two for the interleaving, then returns the largest
    /// absolute sample that remains.
    /// </summary>
    static double Peak(float[] pcm, double fromSeconds) => pcm.Skip((int)(fromSeconds * Rate) * 2).Max(Math.Abs);

    [Fact]
    public void TubeLiftsOneKilohertzByTenDecibelsAndFadesOutToDry()
    {
        var tube = new TubeTone(Rate, 2) { Enabled = true };
        var pcm = Sine(.5);
        tube.Process(pcm);
        // +10 dB is √10 ≈ 3.16 times the 0.1 amplitude, so the peak should be about 0.316; it is
        // measured from 0.25 s on, after the filter has settled.
        Assert.Equal(Math.Sqrt(10) * .1, Peak(pcm, .25), .012);
        tube.Enabled = false;
        var after = Sine(.5);
        tube.Process(after);
        Assert.Equal(Sine(.5).Skip(Rate).ToArray(), after.Skip(Rate).ToArray());
        // NaN and infinity in the input must not spread: every output sample has to stay finite.
        var broken = new float[] { float.NaN, float.PositiveInfinity, .5f, .5f };
        new TubeTone(Rate, 2) { Enabled = true }.Process(broken);
        Assert.All(broken, sample => Assert.True(float.IsFinite(sample)));
    }

    [Fact]
    public void EqualizerBoostsItsBandAndBypassesWhenFlat()
    {
        var equalizer = new StudioEqualizer(Rate, 2);
        var flat = Sine(.2);
        equalizer.Process(flat);
        // With no bands configured, Process leaves the samples exactly as they were.
        Assert.Equal(Sine(.2), flat);
        var levels = new float[10];
        levels[5] = 12;
        equalizer.Configure(true, levels);
        var boosted = Sine(.5);
        equalizer.Process(boosted);
        // +12 dB on 0.1 gives 0.1 × 10^(12/20) ≈ 0.398, so band 5 has to act on 1 kHz.
        Assert.Equal(.4, Peak(boosted, .3), .02);
    }

    [Fact]
    public void EqualizerLimiterHoldsPeaksUnderTheCeiling()
    {
        var equalizer = new StudioEqualizer(Rate, 2);
        var levels = Enumerable.Repeat(12f, 10).ToArray();
        equalizer.Configure(true, levels);
        var loud = Sine(.5, .9f);
        loud[4_000] = float.NaN;
        equalizer.Process(loud);
        // Ten bands at +12 dB push a 0.9 sine far over 1, and the single NaN must not leak; the
        // limiter keeps every sample finite and at most 0.9951 while the peak still stays above
        // 0.9.
        Assert.All(loud, sample => Assert.True(float.IsFinite(sample) && Math.Abs(sample) <= .9951f));
        Assert.True(Peak(loud, .3) > .9);
    }

    [Fact]
    public void ResponseMatchesEachBandGainAndLeavesOutWhatHasNoEffect()
    {
        var levels = new float[10];
        // An all-zero setting returns the shared Flat instance instead of a new design.
        Assert.Same(EqualizerResponse.Flat, EqualizerResponse.Design(Rate, levels));
        levels[3] = -6;
        levels[9] = 9;
        var response = EqualizerResponse.Design(Rate, levels);
        // Only the two nonzero bands get a filter.
        Assert.Equal(2, response.Filters.Length);
        Assert.Equal(-6, response.DecibelsAt(250, Rate), .1);
        Assert.Equal(9, response.DecibelsAt(16_000, Rate), .1);
        // At 2 kHz, between the two bands, the response stays within 0.2 dB of zero.
        Assert.Equal(0, response.DecibelsAt(2_000, Rate), .2);
        // At 22.05 kHz the 16 kHz band lies above Nyquist and is left out.
        Assert.Single(EqualizerResponse.Design(22_050, levels).Filters);
        // Similar tolerates a 0.01 dB change in every band but not a 0.5 dB change, and level
        // arrays of different length are never similar.
        Assert.True(EqualizerResponse.Similar(levels, levels.Select(level => level + .01f).ToArray()));
        Assert.False(EqualizerResponse.Similar(levels, levels.Select(level => level + .5f).ToArray()));
        Assert.False(EqualizerResponse.Similar(levels, new float[9]));
    }
}
