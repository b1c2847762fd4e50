/*
 * Decides which files count as playable audio or playlists, turns user-given text into absolute
 * local paths, and reads and writes M3U playlists with those rules. MediaLaunch sends a launch's
 * paths to an already running instance over a named pipe, using a 4-byte little-endian length
 * followed by a UTF-8 JSON string array. The receiver validates the length, deserializes the array
 * and filters it again through the same path rules before handing it to its callback.
 */
using System.Text;
using System.Text.Json;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;

namespace Weldebex.Radio;

// Shared filtering so drag, picker, and command line behave identically.
internal static class LocalPlaylist {
    // Large enough for serious libraries, small enough that a hostile playlist
    // cannot turn into an unbounded memory allocation.
    internal const int Limit = 5_000;

    /// <summary>
    /// Keys are matched case-insensitively; the value is what Demuxer returns, and several
    /// extensions share one value.
    /// </summary>
    static readonly Dictionary<string, string> Formats = new(StringComparer.OrdinalIgnoreCase) {
        [".mp3"] = "mp3", [".flac"] = "flac", [".wav"] = "wav", [".m4a"] = "mov",
        [".aac"] = "aac", [".ogg"] = "ogg", [".opus"] = "ogg", [".wma"] = "asf", [".aif"] = "aiff", [".aiff"] = "aiff",
    };

    internal static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// File dialog pattern built from every key, such as "*.mp3" items joined by semicolons.
    /// </summary>
    internal static string AudioFilter { get; } = string.Join(';', Formats.Keys.Select(extension => $"*{extension}"));

    /// <summary>
    /// An extension without an entry, or no extension, yields null, so IsAudio is false.
    /// </summary>
    internal static string? Demuxer(string path) => Formats.GetValueOrDefault(Path.GetExtension(path));
    internal static bool IsAudio(string path) => Demuxer(path) != null;
    internal static bool IsPlaylist(string path) => Path.GetExtension(path).ToLowerInvariant() is ".m3u" or ".m3u8";

    /// <summary>
    /// Strips surrounding whitespace and quotes, turns file: URIs into local paths and rejects any
    /// other scheme. Relative paths resolve against the given directory or the current one.
    /// Malformed paths give null instead of throwing.
    /// </summary>
    internal static string? Normalize(string path, string? directory = null) {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try {
            path = path.Trim().Trim('"');
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(path, UriKind.Absolute, out Uri? uri) && uri.IsFile)
                path = uri.LocalPath;
            if (path.Contains("://", StringComparison.Ordinal)) return null;
            return Path.GetFullPath(path, directory ?? Environment.CurrentDirectory);
        } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) {
            return null;
        }
    }

    internal static List<string> Read(string path) {
        var info = new FileInfo(path);
        // The file size is checked before any content is read.
        if (info.Length > 8_000_000) throw new InvalidDataException("Playlist size.");
        string? directory = System.IO.Path.GetDirectoryName(path);
        string[] lines;
        try {
            // The encoding is set to throw on invalid bytes, so a .m3u that is not valid UTF-8
            // takes the fallback below.
            lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
        } catch (DecoderFallbackException) when (Path.GetExtension(path).Equals(".m3u", StringComparison.OrdinalIgnoreCase)) {
            // Legacy M3U files may use Windows-1252; M3U8 remains strict UTF-8.
            lines = File.ReadAllLines(path, System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252)!);
        }

        // Blank and '#' lines are skipped, entries resolve relative to the playlist's folder, and
        // only existing audio files are kept, capped at Limit.
        return lines.Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => Normalize(line, directory)).OfType<string>()
            .Where(a => IsAudio(a) && File.Exists(a)).Take(Limit).ToList();
    }

    internal static void Write(string path, IEnumerable<string> tracks) {
        string? directory = System.IO.Path.GetDirectoryName(path);
        var entries = tracks.Select(track => Path.GetRelativePath(directory!, track))
            .Select(track => track.StartsWith('#') ? $".\\{track}" : track);
        File.WriteAllLines(path, new[] { "#EXTM3U" }.Concat(entries), new UTF8Encoding(true));
    }

    // Reads at most max bytes of the stream, so an oversized file cannot grow the result further.
    internal static async Task<byte[]> ReadPrefix(Stream stream, int max, CancellationToken token) {
        var buffer = new byte[max];
        // With end-of-stream errors turned off, a short stream returns fewer bytes, and the buffer
        // is trimmed to that count.
        int read = await stream.ReadAtLeastAsync(buffer, max, false, token).ConfigureAwait(false);
        Array.Resize(ref buffer, read);
        return buffer;
    }
}

// Delivers a launch's media paths to the running instance.
internal static class MediaLaunch {
    const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// The session id in the name keeps separate logon sessions on separate pipes.
    /// </summary>
    static readonly string PipeName = $"WELDEBEX.Audiostation.OpenMedia.{Process.GetCurrentProcess().SessionId}";

    /// <summary>
    /// Arguments starting with '-' count as options. Only the first 64 candidates are examined, and
    /// unusable ones are then dropped.
    /// </summary>
    internal static string[] MediaPaths(IEnumerable<string> args) => args.Where(arg => !string.IsNullOrWhiteSpace(arg) && !arg.StartsWith('-'))
        .Take(64).Select(arg => LocalPlaylist.Normalize(arg)).OfType<string>()
        .Where(path => LocalPlaylist.IsAudio(path) || LocalPlaylist.IsPlaylist(path)).ToArray();

    internal static async Task Send(string[] paths, string? endpoint = null) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(paths);
        if (payload.Length > MaximumBytes) throw new InvalidDataException("Too many media paths.");
        using var pipe = new NamedPipeClientStream(".", endpoint ?? PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // One 4-second budget covers the connect and all writes together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
        byte[] header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await pipe.WriteAsync(header, timeout.Token).ConfigureAwait(false);
        await pipe.WriteAsync(payload, timeout.Token).ConfigureAwait(false);
        await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Serves one launch at a time until the token is cancelled. A malformed or oversized message
    /// is logged and dropped, and received paths are filtered again as if given on this command
    /// line.
    /// </summary>
    internal static async Task Receive(Action<string[]> open, CancellationToken token, string? endpoint = null) {
        while (true) {
            // A fresh single-instance pipe is created per connection and disposed at the end of
            // each loop pass. Cancellation throws out of the loop because it is not among the
            // caught exceptions.
            using var pipe = new NamedPipeServerStream(endpoint ?? PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            try {
                byte[] header = new byte[4];
                await pipe.ReadExactlyAsync(header, token).ConfigureAwait(false);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                // The length is validated before allocating, so a bad header cannot request a huge
                // buffer.
                if (length is < 0 or > MaximumBytes) throw new InvalidDataException("Media message size.");
                byte[] payload = new byte[length];
                await pipe.ReadExactlyAsync(payload, token).ConfigureAwait(false);
                // A JSON null becomes an empty array.
                open(MediaPaths(JsonSerializer.Deserialize<string[]>(payload) ?? []));
            } catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) {
                Log.Write(ex);
            }
        }
    }
}
