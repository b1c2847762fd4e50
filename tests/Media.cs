using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Weldebex.Radio.Tests;

/// <summary>Short audio made with the program's decoder, and the stand-in device's captured output.</summary>
static class Media
{
    /// <summary>
    /// One folder for the whole run, so a tone made once is reused by its file name.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory("weldebex-media-").FullName;

    /// <summary>A stereo sine; .mp3 files carry no ID3 or Xing header, so they can be looped.</summary>
    internal static string Tone(int hz, double seconds, string extension = ".mp3")
    {
        var path = Path.Combine(Folder, $"tone-{hz}-{seconds}{extension}");
        if (File.Exists(path)) return path;
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "decoder", "ffmpeg.exe")) { RedirectStandardError = true };
        // -nostdin keeps ffmpeg from waiting on console input; errors-only logging leaves just the
        // failure text for the assertion.
        foreach (var argument in new[] { "-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", $"sine=frequency={hz}:duration={seconds}", "-ac", "2" }
            .Concat(extension == ".mp3" ? ["-c:a", "libmp3lame", "-b:a", "128k", "-write_xing", "0", "-id3v2_version", "0"] : Array.Empty<string>()).Append(path))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
        return path;
    }

    /// <summary>
    /// Binds to the C library's setenv, so it loads only where "libc" resolves.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnvironment(string name, string value, int overwrite);

    /// <summary>Points the stand-in device's capture at a new file; Environment.SetEnvironmentVariable does not reach native code.</summary>
    internal static string Capture()
    {
        var path = Path.Combine(Folder, $"capture-{Guid.NewGuid():N}.f32");
        // Overwrite 1 replaces the previous path, so each capture starts in a new file.
        SetEnvironment("BASS_STANDIN_CAPTURE", path, 1);
        return path;
    }

    /// <summary>The RMS of the last seconds of a capture (stereo float at the device rate).</summary>
    internal static double Loudness(string capture, double seconds, int rate = 44100)
    {
        var bytes = File.ReadAllBytes(capture);
        // Trims to whole stereo frames of two 4-byte floats: 1,003 bytes are read as 1,000, which
        // is 250 samples.
        var samples = MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, bytes.Length / 8 * 8));
        // Frames times two channels: .4 s at 44,100 Hz is 35,280 samples; a shorter capture is
        // used whole.
        var tail = samples[Math.Max(0, samples.Length - (int)(seconds * rate) * 2)..];
        double total = 0;
        foreach (var sample in tail) total += sample * sample;
        // An empty capture gives 0 rather than 0 / 0.
        return Math.Sqrt(total / Math.Max(1, tail.Length));
    }

    internal static async Task Until(Func<bool> condition, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out.");
            await Task.Delay(25);
        }
    }

    /// <summary>A loopback port that nothing listens on once this returns.</summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static string ClosedUrl() => $"http://127.0.0.1:{FreePort()}/stream";
}

/// <summary>A station on 127.0.0.1 that loops an MP3 with an ICY title in every metadata block.</summary>
sealed class IcyStation : IDisposable
{
    const int MetaInterval = 8192;
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource stop = new();
    readonly byte[] audio;
    readonly string title;

    internal IcyStation(string mp3, string title)
    {
        audio = File.ReadAllBytes(mp3);
        this.title = title;
        listener.Start();
        _ = Serve();
    }

    internal string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/stream";

    async Task Serve()
    {
        try
        {
            while (true) _ = Play(await listener.AcceptTcpClientAsync(stop.Token));
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    async Task Play(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = new StringBuilder();
                var buffer = new byte[1];
                while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer, stop.Token) == 1) request.Append((char)buffer[0]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\nicy-name: Test\r\nicy-metaint: {MetaInterval}\r\n\r\n"), stop.Token);
                var text = Encoding.UTF8.GetBytes($"StreamTitle='{title}';");
                // The ICY length byte counts 16-byte units, zero-padded: a 30-byte title becomes 1
                // + 32 bytes.
                var meta = new byte[1 + (text.Length + 15) / 16 * 16];
                meta[0] = (byte)((text.Length + 15) / 16);
                text.CopyTo(meta, 1);
                for (long position = 0; ; position += MetaInterval)
                {
                    var block = new byte[MetaInterval];
                    // Indexing modulo the file length loops the MP3 with no gap between blocks.
                    for (int i = 0; i < block.Length; i++) block[i] = audio[(position + i) % audio.Length];
                    await stream.WriteAsync(block, stop.Token);
                    await stream.WriteAsync(meta, stop.Token);
                }
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
