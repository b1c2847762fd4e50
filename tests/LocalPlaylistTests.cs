using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace Weldebex.Radio.Tests;

public sealed class LocalPlaylistTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, deleted with everything in it on Dispose.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("weldebex-playlist-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    string Track(string name)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // One byte is enough; reading checks that a track exists, not what it holds.
        File.WriteAllBytes(path, [0]);
        return path;
    }

    [Fact]
    public void WrittenPlaylistReadsBackWithOnlyExistingLocalAudio()
    {
        string[] tracks = [Track("music/a.mp3"), Track("b.flac")];
        var playlist = Path.Combine(folder, "list.m3u8");
        LocalPlaylist.Write(playlist, tracks);
        Assert.Contains("music/a.mp3", File.ReadAllText(playlist));
        // Comments, URLs, missing files, non-audio files and blank lines are all skipped on read.
        File.AppendAllLines(playlist, ["# a comment", "http://example.org/stream.mp3", "missing.mp3", Track("notes.txt"), "  "]);
        Assert.Equal(tracks, LocalPlaylist.Read(playlist));
    }

    [Fact]
    public void LegacyM3uFallsBackToWindows1252ButM3u8StaysStrict()
    {
        var track = Track("café.mp3");
        // Latin-1 "é" is a lone byte that is not valid UTF-8.
        var bytes = Encoding.Latin1.GetBytes("#EXTM3U\ncafé.mp3\n");
        File.WriteAllBytes(Path.Combine(folder, "old.m3u"), bytes);
        File.WriteAllBytes(Path.Combine(folder, "old.m3u8"), bytes);
        Assert.Equal([track], LocalPlaylist.Read(Path.Combine(folder, "old.m3u")));
        Assert.Throws<DecoderFallbackException>(() => LocalPlaylist.Read(Path.Combine(folder, "old.m3u8")));
    }

    [Fact]
    public void OversizedPlaylistIsRefusedBeforeReading()
    {
        var playlist = Path.Combine(folder, "huge.m3u8");
        // One byte over 8,000,000, sized without writing any content.
        using (var file = File.Create(playlist)) file.SetLength(8_000_001);
        Assert.Throws<InvalidDataException>(() => LocalPlaylist.Read(playlist));
    }

    [Fact]
    public void MediaPathsKeepOnlyAudioAndPlaylistsAndSkipSwitches()
    {
        var track = Track("song.mp3");
        // The .m3u is kept although no such file exists.
        Assert.Equal([track, Path.Combine(folder, "list.m3u")], MediaLaunch.MediaPaths(["--autostart", track, "", "https://example.org/a.mp3", Path.Combine(folder, "list.m3u"), Track("cover.jpg")]));
    }

    [Fact]
    public async Task SentPathsArriveAndAnOversizedMessageIsRefused()
    {
        var endpoint = $"weldebex-test-{Guid.NewGuid():N}";
        var track = Track("sent.mp3");
        var received = new TaskCompletionSource<string[]>();
        using var stop = new CancellationTokenSource();
        var receiving = MediaLaunch.Receive(paths => received.TrySetResult(paths), stop.Token, endpoint);
        // Two thousand temp paths run far past the 64 KiB limit, so Send throws.
        await Assert.ThrowsAsync<InvalidDataException>(() => MediaLaunch.Send(Enumerable.Repeat(track, 2_000).ToArray(), endpoint));
        // A raw header announcing more than 64 KiB is dropped; the next launch still gets through.
        using (var pipe = new NamedPipeClientStream(".", endpoint, PipeDirection.Out, PipeOptions.CurrentUserOnly))
        {
            await pipe.ConnectAsync(4_000);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, 70_000);
            await pipe.WriteAsync(header);
            // Writing on until the receiver hangs up starts the next launch only after this one is dropped.
            await Assert.ThrowsAsync<IOException>(async () => { while (true) await pipe.WriteAsync(new byte[1024]); }).WaitAsync(TimeSpan.FromSeconds(10));
        }
        await MediaLaunch.Send([track, "--switch", "readme.txt"], endpoint);
        // Only the audio path arrives; the switch and the text file are dropped.
        Assert.Equal([track], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        stop.Cancel();
        // Cancelling ends the receive loop with a cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => receiving);
    }
}
