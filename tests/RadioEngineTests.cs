/*
 * Drives RadioEngine through the calls the window makes: Play over a station's list of stream
 * URLs, PlayFile, Pause, Resume, SeekFile, Sound, ReadSignal and Outputs. After each call the test
 * waits on Media.Until for the Status the engine publishes. Local sockets and tones generated by
 * Media give each test a known input, so codec, rate, duration, loudness and spectrum can be
 * checked against exact numbers.
 */
using System.Net;
using System.Net.Sockets;

namespace Weldebex.Radio.Tests;

/// <summary>
/// Through RadioEngine as the window drives it, on the BASS stand-in. One class, so the tests run
/// one at a time: BASS is one per process.
/// </summary>
public sealed class RadioEngineTests
{
    /// <summary>
    /// Only the ordered stream list varies between stations; the first test shows the engine moving
    /// on to the next URL when one fails.
    /// </summary>
    static Station Station(params string[] streams) => new("test", "Test FM", "NL", "", "", streams);

    [Fact]
    public async Task PlaysTheSecondStreamAfterTheFirstFailsWithItsIcyTitle()
    {
        using var station = new IcyStation(Media.Tone(440, 4), "Artist - Song");
        // The first URL takes the connection (the kernel accepts it) and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        await using var engine = new RadioEngine();
        engine.Play(Station($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/stream", station.Url), -1, 1500);
        // The decoder's 10 s read timeout ends the silent URL before the next is tried.
        await Media.Until(() => engine.Status is { State: PlayState.Playing, Track: "Artist - Song" }, 25);
        // Status names the URL that actually plays, which is the second one, and reports its
        // format as MP3 at 44.1 kHz stereo.
        Assert.Equal((station.Url, "mp3", 44100, 2), (engine.Status.Url, engine.Status.Codec, engine.Status.Rate, engine.Status.Channels));
        engine.Stop();
        // Stop sets Idle before it returns, because the state is read straight after the call with
        // no wait.
        Assert.Equal(PlayState.Idle, engine.Status.State);
    }

    [Fact]
    public async Task FailsAfterARoundInWhichNoStreamPlays()
    {
        await using var engine = new RadioEngine();
        // Both URLs refuse the connection, so one round through the list ends in Failed and leaves
        // a nonzero error code in Status.
        engine.Play(Station(Media.ClosedUrl(), Media.ClosedUrl()), -1, 1500);
        await Media.Until(() => engine.Status.State == PlayState.Failed);
        Assert.NotEqual(0, engine.Status.Error);
    }

    [Fact]
    public async Task PlaysAFileToFinished()
    {
        var file = Media.Tone(440, 1.5);
        await using var engine = new RadioEngine();
        engine.PlayFile(file, -1, 1500);
        await Media.Until(() => engine.Status.State == PlayState.Finished);
        // The 1.5 s tone must report a duration within 0.1 s of that length, and at Finished the
        // position must sit at the end within 0.01 s.
        Assert.Equal(1.5, engine.Status.Duration!.Value.TotalSeconds, 0.1);
        Assert.Equal(engine.Status.Duration.Value.TotalSeconds, engine.FilePosition()!.Value, 0.01);
    }

    [Fact]
    public async Task PausesResumesAndSeeksAFile()
    {
        var file = Media.Tone(440, 6);
        await using var engine = new RadioEngine();
        engine.PlayFile(file, -1, 1500);
        // Waiting until playback is past 0.3 s ensures the position is moving before the pause, so
        // a frozen position is a real result.
        await Media.Until(() => engine.Status.State == PlayState.Playing && engine.FilePosition() > .3);
        engine.Pause();
        Assert.Equal(PlayState.Paused, engine.Status.State);
        var paused = engine.FilePosition()!.Value;
        // During 300 ms of pause the position may drift no more than 0.05 s.
        await Task.Delay(300);
        Assert.Equal(paused, engine.FilePosition()!.Value, 0.05);
        Assert.True(engine.Resume());
        await Media.Until(() => engine.FilePosition() > paused + .2);
        // SeekFile takes the file path as well as the target second; it returns true, and playback
        // continues from 4 s of the 6 s tone.
        Assert.True(engine.SeekFile(file, 4));
        await Media.Until(() => engine.Status.State == PlayState.Playing && engine.FilePosition() >= 4);
        Assert.Equal(6, engine.Status.Duration!.Value.TotalSeconds, 0.1);
    }

    [Fact]
    public async Task EqualizerAndTubeAreHeardOnTheDeviceOutput()
    {
        await using var engine = new RadioEngine();
        var flat = new float[10];
        var boost = new float[10];
        // Only the band centred on 1000 Hz gets +12 dB, so the whole boost lands on the 1 kHz test
        // tone.
        boost[Array.IndexOf(EqualizerResponse.Centers, 1000)] = 12;
        // The third argument switches the equalizer on and the optional fifth switches the tube
        // on; this first call sets a flat, dry chain for the baseline.
        engine.Sound(1, 0, false, flat);
        engine.PlayFile(Media.Tone(1000, 6), -1, 1500);
        await Media.Until(() => engine.Status.State == PlayState.Playing);
        // Captures the device output for 700 ms and measures its loudness, so each reading
        // reflects the Sound call made just before it.
        async Task<double> Heard()
        {
            var capture = Media.Capture();
            await Task.Delay(700);
            return Media.Loudness(capture, .4);
        }
        var plain = await Heard();
        engine.Sound(1, 0, true, boost);
        var equalized = await Heard();
        engine.Sound(1, 0, false, flat, true);
        var tube = await Heard();
        // +12 dB is four times the amplitude; the tube's make-up lifts 1 kHz by about 10 dB.
        Assert.InRange(equalized / plain, 3.5, 4.5);
        // 10 dB is about 3.16 times the amplitude, which falls inside 2.5 to 3.8; 12 dB is about
        // 3.98, inside 3.5 to 4.5.
        Assert.InRange(tube / plain, 2.5, 3.8);
    }

    [Fact]
    public async Task ReadSignalPeaksAtTheToneBin()
    {
        await using var engine = new RadioEngine();
        engine.PlayFile(Media.Tone(1000, 4), -1, 1500);
        await Media.Until(() => engine.Status.State == PlayState.Playing && engine.FilePosition() > .3);
        // ReadSignal fills the spectrum array interleaved by channel, so bin b of the left channel
        // sits at index b times the channel count.
        float[] fft = new float[16384], wave = new float[4096];
        Assert.True(engine.ReadSignal(fft, wave, true, out var channels, out var samples));
        var left = Enumerable.Range(0, 2048).Select(bin => fft[bin * channels]).ToArray();
        // 4096 points at 44.1 kHz: 1 kHz lands on bin 1000 * 4096 / 44100, about 92.9.
        Assert.InRange(Array.IndexOf(left, left.Max()), 92, 94);
        // Stereo with a 4096-sample window gives 2048 usable bins per channel, which is the range
        // scanned above.
        Assert.Equal((2, 4096), (channels, samples));
    }

    [Fact]
    public void OutputsListTheDevicesWithADriver() =>
        Assert.Equal([new OutputDevice(1, "Stand-in output", "standin")], RadioEngine.Outputs());
}
