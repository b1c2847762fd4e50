/*
 * Applies a multi-band equalizer to interleaved float PCM in place, with a peak limiter behind it.
 * Configure can run on another thread: it designs an EqualizerResponse and publishes it through
 * the volatile target field. Process picks up that target at the start of each block. When the
 * target differs from the current bank's response, it crossfades from the current filter bank to a
 * freshly reset second bank over rampFrames frames and then swaps the two banks. The limiter
 * engages only while the equalizer is non-flat, ramping, or under tube protection. It cuts
 * instantly, holds, then releases smoothly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;

namespace Weldebex.Radio;

sealed class StudioEqualizer
{
    const double Ceiling = 0.995;
    readonly int rate;
    readonly int channels;
    readonly int rampFrames;
    readonly int holdFrames;
    readonly double release;
    volatile bool protectTube;
    bool enabled;
    volatile EqualizerResponse target = EqualizerResponse.Flat;
    readonly float[] lastLevels = new float[EqualizerResponse.Centers.Length];
    Bank current;
    Bank next;
    bool transitioning;
    int progress;
    double envelope = 1d;
    int limiterHold;
    int protectionTail;

    public StudioEqualizer(int rate, int channels)
    {
        this.rate = rate;
        this.channels = channels;
        // At 44100 Hz the crossfade lasts 44100 / 40 = 1102 frames (about 25 ms), and the limiter
        // hold is 44100 / 20 = 2205 frames (50 ms).
        rampFrames = Math.Max(1, rate / 40);
        holdFrames = Math.Max(1, rate / 20);
        // This is a one-pole release coefficient with an 85 ms time constant; at 44100 Hz it is 1
        // - exp(-1 / 3748.5), about 0.000267 per frame.
        release = 1d - Math.Exp(-1d / (rate * .085));
        current = new Bank(channels);
        next = new Bank(channels);
    }

    public void Configure(bool active, float[] levels, bool tube = false)
    {
        protectTube = tube;
        // The tube flag is stored even when nothing else changed. A disabled equalizer ignores its
        // levels. Levels longer than lastLevels would make CopyTo throw.
        if (active == enabled && (!active || levels.AsSpan().SequenceEqual(lastLevels))) return;
        enabled = active;
        levels.CopyTo(lastLevels, 0);
        target = active ? EqualizerResponse.Design(rate, lastLevels)
                        : EqualizerResponse.Flat;
    }

    public void Process(Span<float> pcm)
    {
        // The volatile target is read once, so a whole block works against one response even if
        // Configure runs meanwhile.
        var desired = target;
        // A change that arrives mid-ramp waits; once the swap happens, the next block sees the
        // mismatch and starts another ramp.
        if (!transitioning && !ReferenceEquals(current.Response, desired))
        {
            next.Reset(desired);
            transitioning = true;
            progress = 0;
        }

        var protection = protectTube;
        // This is the bypass path, which leaves pcm untouched. It requires the exact value 1 for
        // envelope, which the snap below guarantees.
        if (!transitioning && ReferenceEquals(current.Response, EqualizerResponse.Flat) &&
            !protection && protectionTail == 0 && envelope == 1d)
            return;

        // Only whole frames are processed, and a trailing partial frame is left as it was.
        for (int index = 0; index <= pcm.Length - channels; index += channels)
        {
            double peak = 0d;
            // The mix goes linearly from 0 toward 1; with 1102 ramp frames, progress 551 gives a
            // mix of 0.5.
            double mix = transitioning ? (double)progress / rampFrames : 0d;
            for (int channel = 0; channel < channels; channel++)
            {
                ref float sample = ref pcm[index + channel];
                // Non-finite input is filtered as zero so NaN or infinity cannot poison the filter
                // state.
                double value = float.IsFinite(sample) ? sample : 0f;
                double output = current.Filter(value, channel);
                if (transitioning)
                    output += (next.Filter(value, channel) - output) * mix;
                sample = (float)output;
                peak = Math.Max(peak, Math.Abs(output));
            }

            bool active = protection || protectionTail > 0 || transitioning ||
                !ReferenceEquals(current.Response, EqualizerResponse.Flat);
            // The tail keeps the limiter engaged for rampFrames frames after tube protection
            // switches off. The active flag was computed before this update.
            protectionTail = protection ? rampFrames : Math.Max(0, protectionTail - 1);
            // The attack is instant: a peak of 1.2 sets envelope to 0.995 / 1.2 ≈ 0.829, and the
            // hold counter then delays release.
            if (active && peak * envelope >= Ceiling)
            {
                envelope = Math.Min(envelope, Ceiling / peak);
                limiterHold = holdFrames;
            }
            else if (limiterHold > 0) limiterHold--;
            else envelope += (1d - envelope) * release;
            if (envelope > .99999) envelope = 1d;
            if (envelope < 1d)
            {
                for (int channel = 0; channel < channels; channel++)
                    pcm[index + channel] *= (float)envelope;
            }

            // After the swap, the old bank sits in next until the next transition resets it.
            if (transitioning && ++progress >= rampFrames)
            {
                (current, next) = (next, current);
                transitioning = false;
            }
        }
        // Exponential filters can leave denormals after volume collapses to
        // zero. Ordinary music immediately overwrites these few doubles.
        current.ClearTinyStates();
        if (transitioning) next.ClearTinyStates();
    }

    /// <summary>
    /// Keeps the delay state of a cascade of biquads, one set per band and channel, stored at band
    /// * channelCount + channel.
    /// </summary>
    sealed class Bank
    {
        int channelCount;
        readonly double[] z1;
        readonly double[] z2;

        public Bank(int channels)
        {
            channelCount = channels;
            z1 = new double[channelCount * EqualizerResponse.Centers.Length];
            z2 = new double[channelCount * EqualizerResponse.Centers.Length];
            Response = EqualizerResponse.Flat;
        }

        public EqualizerResponse Response { get; private set; }

        public void Reset(EqualizerResponse response)
        {
            // State is cleared, so a new bank starts from silence; the crossfade masks its
            // start-up.
            Response = response;
            Array.Clear(z1);
            Array.Clear(z2);
        }

        public double Filter(double sample, int channel)
        {
            var filters = Response.Filters;
            for (int i = 0; i < filters.Length; i++)
            {
                int s = i * channelCount + channel;
                var band = filters[i];
                // This is transposed direct form II with coefficients used as if a0 were 1; each
                // band's output feeds the next band.
                double y = band.B0 * sample + z1[s];
                z1[s] = band.B1 * sample - band.A1 * y + z2[s];
                z2[s] = band.B2 * sample - band.A2 * y;
                sample = y;
            }
            return sample * Response.Gain;
        }

        public void ClearTinyStates()
        {
            // This only scans the slots of the current response's bands. It relies on
            // Filters.Length not exceeding Centers.Length, the count the arrays were sized for.
            for (int i = 0; i < channelCount * Response.Filters.Length; i++)
            {
                if (Math.Abs(z1[i]) < 1e-25) z1[i] = 0d;
                if (Math.Abs(z2[i]) < 1e-25) z2[i] = 0d;
            }
        }
    }
}
