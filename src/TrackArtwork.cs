/*
 * Finds cover art for a track. The first choice is the track's embedded picture, pulled out by
 * running a bundled ffmpeg that writes one PNG frame to its standard output. Only when that yields
 * nothing for a track whose demuxer is "ape" does it try picture files beside the track. Both
 * sources are decoded through ArtworkCache.Decode at the same edge limit. Cancellation is checked
 * between steps and also kills the child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Weldebex.Radio;

static class TrackArtwork
{
    /// <summary>
    /// Names form the outer loop and extensions the inner one, so cover.jpg is tried before
    /// cover.png, and both before folder.jpg.
    /// </summary>
    static readonly string[] FolderNames = { "cover", "folder", "front", "album" };
    static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".png" };

    const int MaxFileBytes = 12_000_000;
    const int CoverEdge = 1000;

    public static async Task<ImageSource?> Read(string track, CancellationToken token)
    {
        var embedded = await Embedded(track, token);
        // For any other format the embedded result is returned as is, even when it is null.
        if (embedded != null || !string.Equals(
            LocalPlaylist.Demuxer(track), "ape", StringComparison.Ordinal))
            return embedded;

        var directory = Path.GetDirectoryName(track);
        if (directory == null) return null;
        foreach (var name in FolderNames)
            foreach (var extension in PictureExtensions)
            {
                token.ThrowIfCancellationRequested();
                string path = Path.Combine(directory, name + extension);

                if (!File.Exists(path)) continue;
                // Files of 4,096 bytes or less, or above 8,000,000 bytes, are skipped before
                // opening; the prefix read below uses the same 8,000,000 cap.
                if (new FileInfo(path).Length is <= 4_096 or > 8_000_000) continue;
                try
                {
                    await using var stream = File.OpenRead(path);
                    var image = ArtworkCache.Decode(
                        await LocalPlaylist.ReadPrefix(stream, 8_000_000, token),
                        CoverEdge, 8_192);
                    if (image != null)
                    {
                        token.ThrowIfCancellationRequested();
                        return image;
                    }
                }
                catch (Exception ex) when (ex is IOException or
                    UnauthorizedAccessException or ArgumentException or
                    NotSupportedException or InvalidOperationException) { }
            }
        return null;
    }

    // Extracts the first attached picture with the bundled ffmpeg; the process
    // is killed on cancellation and once decoding has finished.
    async static Task<ImageSource?> Embedded(string track, CancellationToken token)
    {
        // The executable is expected in a "decoder" folder under the application directory; only
        // standard output is redirected.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
            "decoder", "ffmpeg.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        // Each entry is passed as a separate argument with no manual quoting. Input is limited to
        // local files, and the demuxer is forced. ffmpeg takes the first video stream, emits one
        // frame scaled so neither side exceeds 1000 (3000x2000 becomes 1000x667), and writes it as
        // PNG to the pipe.
        foreach (var argument in new[]{ "-loglevel","quiet","-nostdin",
            "-protocol_whitelist","file","-f",LocalPlaylist.Demuxer(track),
            "-i",track,"-map","0:v:0","-frames:v","1","-filter_threads","1",
            "-vf","scale='min(iw,"+CoverEdge+")':'min(ih,"+CoverEdge+")'"
            +":force_original_aspect_ratio=decrease",
            "-c:v","png","-threads","1","-f","image2pipe","pipe:1"})
            start.ArgumentList.Add(argument);
        // Checking before Process.Start means an already cancelled request spawns nothing.
        token.ThrowIfCancellationRequested();
        using var process = Process.Start(start);
        if (process == null) return null;

        void Kill()
        {
            // The process may exit between the check and Kill, so those failures are ignored.
            try { if (!process.HasExited) process.Kill(); }
            catch (Exception ex) when (ex is InvalidOperationException or
                System.ComponentModel.Win32Exception) { }
        }

        // Declared after the process, the registration is disposed first, so the callback cannot
        // fire on a disposed process.
        using var registration = token.Register(Kill);
        try
        {
            return await Decode(process.StandardOutput.BaseStream, token)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs on success too; by then the output has been read to its end.
            Kill();
        }
    }

    async static Task<ImageSource?> Decode(Stream stream, CancellationToken token)
    {
        using var data = new MemoryStream();
        var buffer = new byte[32_768];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            // A zero-byte read means ffmpeg closed its output.
            if (read <= 0) break;
            // Output beyond 12,000,000 bytes yields null instead of a partial image, and the
            // caller's finally block kills the process.
            if (data.Length + read > MaxFileBytes) return null;
            data.Write(buffer, 0, read);
        }
        return ArtworkCache.Decode(data.ToArray(), CoverEdge, 8_192);
    }
}
