/*
 * Colours interleaved float PCM in place. Each channel runs two one-pole lowpass filters, at 285
 * Hz and 4.7 kHz, and their outputs shape a body boost and a presence cut. An output gain fixes
 * the coloured level at 1 kHz. The volatile Enabled flag may be set from another thread; Process
 * moves the blend toward it one frame step at a time, so switching never clicks.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Weldebex.Radio;

// Tube-style coloration without an external plugin: a low body boost, a slight
// presence cut and, for stereo, a gentle side lift, faded in and out smoothly.
sealed class TubeTone
{
    const float BodyGain = .47f;
    const float PresenceCut = .15f;
    const float SideGain = .16f;
    readonly FilterState[] filters;
    readonly float bodyCoefficient;
    readonly float presenceCoefficient;
    readonly float sideCoefficient;
    readonly float outputGain;
    readonly float blendStep;
    float blend;
    float sideBass;
    volatile bool enabled;

    public TubeTone(int rate, int channels)
    {
        filters = new FilterState[channels];
        // This is the one-pole coefficient 1 - exp(-2π fc / rate); at 44100 Hz, 285 Hz gives about
        // 0.0398.
        bodyCoefficient = 1f - MathF.Exp(-2f * MathF.PI * 285f / rate);
        presenceCoefficient = 1f - MathF.Exp(-2f * MathF.PI * 4_700f / rate);
        sideCoefficient = 1f - MathF.Exp(-2f * MathF.PI * 240f / rate);
        // z is e^(-jω) at 1 kHz, used to evaluate each lowpass response a / (1 - (1 - a) z).
        var z = Complex.FromPolarCoordinates(1d, -2d * Math.PI * 1_000d / rate);
        var body = bodyCoefficient / (1d - (1f - bodyCoefficient) * z);
        var presence = presenceCoefficient / (1d - (1f - presenceCoefficient) * z);
        // Dividing sqrt(10) by the combined magnitude makes the coloured path 10 dB louder than
        // raw at 1 kHz.
        outputGain = (float)(Math.Pow(10d, .5d) / Complex.Abs(
            1d + BodyGain * body -
            PresenceCut * (1d - presence)));
        // The fade takes rate / 60 frames; at 48000 Hz that is 800 frames, a step of 0.00125.
        blendStep = 1f / Math.Max(1, rate / 60);
    }

    public bool Enabled { get => enabled; set => enabled = value; }

    public void Process(Span<float> pcm)
    {
        bool target = enabled;
        if (!target && blend == 0f) return;
        int channels = filters.Length;
        for (int i = 0; i <= pcm.Length - channels; i += channels)
        {
            blend = target ? Math.Min(1f, blend + blendStep)
                           : Math.Max(0f, blend - blendStep);
            // Once fully faded out, the state is cleared and the rest of the block is left raw, so
            // the next enable starts from silence.
            if (blend == 0f) { Array.Clear(filters); sideBass = 0f; return; }
            for (int channel = 0; channel < channels; channel++)
            {
                ref var state = ref filters[channel];
                ref float sample = ref pcm[i + channel];
                // The zero replacement also feeds the dry mix, so NaN input comes out as zero
                // while the blend is above zero.
                float raw = float.IsFinite(sample) ? sample : 0f;
                state.Body += bodyCoefficient * (raw - state.Body);
                state.Presence += presenceCoefficient * (raw - state.Presence);
                float colored = outputGain * (raw + BodyGain * state.Body -
                    PresenceCut * (raw - state.Presence));
                sample = (1f - blend) * raw + blend * colored;
            }

            // Stereo only: lift the side signal above about 240 Hz a little.
            // Mono and every surround layout skip this entire branch.
            if (channels == 2)
            {
                // The side signal is taken from the already coloured samples. Subtracting its 240
                // Hz lowpass leaves the highs, which are added to left and subtracted from right.
                float side = (pcm[i] - pcm[i + 1]) * .5f;
                sideBass += sideCoefficient * (side - sideBass);
                float restored = blend * SideGain * (side - sideBass);
                pcm[i] += restored;
                pcm[i + 1] -= restored;
            }
        }
    }

    /// <summary>
    /// Holds one pair of lowpass states per channel.
    /// </summary>
    struct FilterState { internal float Body, Presence; }
}
