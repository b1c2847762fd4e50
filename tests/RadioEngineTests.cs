namespace Weldebex.Radio.Tests;

/// <summary>
/// Through RadioEngine as the window drives it, on the BASS stand-in. One class, so the tests run
/// one at a time: BASS is one per process.
/// </summary>
public sealed class RadioEngineTests
{
    static Station Station(params string[] streams) => new("test", "Test FM", "NL", "", "", streams);

    [Fact]
    public async Task PlaysTheSecondStreamAfterTheFirstFailsWithItsIcyTitle()
    {
        using var station = new IcyStation(Media.Tone(440, 4), "Artist - Song");
        await using var engine = new RadioEngine();
        engine.Play(Station(Media.ClosedUrl(), station.Url), -1, 1500);
        await Media.Until(() => engine.Status is { State: PlayState.Playing, Track: "Artist - Song" });
        Assert.Equal((station.Url, "mp3", 44100, 2), (engine.Status.Url, engine.Status.Codec, engine.Status.Rate, engine.Status.Channels));
        engine.Stop();
        Assert.Equal(PlayState.Idle, engine.Status.State);
    }

    [Fact]
    public async Task FailsAfterARoundInWhichNoStreamPlays()
    {
        await using var engine = new RadioEngine();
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
        Assert.Equal(1.5, engine.Status.Duration!.Value.TotalSeconds, 0.1);
        Assert.Equal(engine.Status.Duration.Value.TotalSeconds, engine.FilePosition()!.Value, 0.01);
    }
}
