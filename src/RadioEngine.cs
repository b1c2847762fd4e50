/*
 * Plays internet radio stations and local audio files through BASS, with one background worker per
 * play request. Start cancels the previous worker and launches a new one; that worker ends up in
 * Pump, which reads PCM from a StreamDecoder into a BASS push stream and keeps the queue between a
 * start threshold and a target size. All output effects (tube and equalizer) run as one DSP on the
 * device's final mix, not on each stream. Every piece of shared state (channel, status, last,
 * pause flag, offset, cancellation source) is changed under the sync lock. Status, FilePosition
 * and ReadSignal read that state without blocking.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Weldebex.Radio;

internal sealed partial class RadioEngine : IAsyncDisposable
{
    const uint Float = 0x100;
    const uint Fft4096Stereo = 0x8000_0014;
    static readonly nint Push = new(-1), DeviceMix = new(-2);
    readonly object sync = new();
    readonly SemaphoreSlim session = new(1);
    CancellationTokenSource? cancel;
    Task worker = Task.CompletedTask;
    /// <summary>
    /// channel is the current push stream handle, or 0 when there is none. The value -2 means no
    /// output is initialised, so a device request of -1 can still be told apart.
    /// </summary>
    int channel, activeDevice = -2, activeRequest = -2;
    bool disposed;
    (Station Item, string? File, int Device, int Buffer)? last;
    bool filePaused;
    /// <summary>
    /// The position in seconds where decoding of the current file began. ReadFilePosition adds the
    /// audio heard since then.
    /// </summary>
    double fileOffset;
    /// <summary>
    /// Volatile so the Status property can be read without taking the lock.
    /// </summary>
    volatile AudioStatus status = new(PlayState.Idle, "", "", 0, 0, 0, "");
    float gain = 0.72f, balance;
    bool eqEnabled, tubeEnabled;
    /// <summary>
    /// Volatile because EqualizerSampleRate and OutputMix read it without the lock.
    /// </summary>
    volatile OutputEffects? outputEffects;
    readonly float[] eqValues = new float[EqualizerResponse.Centers.Length];
    public AudioStatus Status => status;

    internal int EqualizerSampleRate => outputEffects?.Rate ?? 48000;

    internal int OutputMix => outputEffects?.Handle ?? 0;

    sealed class OutputEffects
    {
        /// <summary>
        /// Tube and equalizer processing state, sized for the output mix's sample rate and channel
        /// count.
        /// </summary>
        readonly TubeTone tube;
        readonly StudioEqualizer equalizer;

        internal OutputEffects(int handle, Bass.ChannelInfo format)
        {
            Handle = handle;
            Rate = format.Rate;
            tube = new TubeTone(Rate, format.Channels);
            equalizer = new StudioEqualizer(Rate, format.Channels);
            // Stored as a property so the delegate stays reachable while native code holds it as
            // the DSP callback.
            Callback = Process;
        }

        internal int Handle { get; }

        internal int Rate { get; }

        internal Bass.DspProcedure Callback { get; }

        internal void Configure(bool eqEnabled, float[] levels, bool tubeEnabled)
        {
            equalizer.Configure(eqEnabled, levels, tubeEnabled);
            tube.Enabled = tubeEnabled;
        }

        unsafe void Process(int handle, int channel, nint buffer, int length, nint user)
        {
            // length is in bytes of 32-bit float samples, so 4096 bytes becomes 1024 floats. The
            // tube stage runs before the equalizer.
            if (buffer == 0 || length <= 0) return;
            var pcm = new Span<float>(buffer.ToPointer(), length / 4);
            tube.Process(pcm);
            equalizer.Process(pcm);
        }
    }

    public static List<OutputDevice> Outputs()
    {
        var list = new List<OutputDevice>();
        // Enumeration starts at index 1 and stops at the first index BASS rejects. A device is
        // kept only if the lowest flag bit is set and it reports a non-empty driver.
        for (int index = 1; Bass.BASS_GetDeviceInfo(index, out var info); index++)
        {
            var driver = Marshal.PtrToStringUTF8(info.Driver) ?? "";
            if ((info.Flags & 1u) != 0 && driver.Length > 0) list.Add(new(index, Marshal.PtrToStringUTF8(info.Name) ?? index.ToString(), driver));
        }
        return list;
    }
    public void Play(Station station, int device, int buffer) => Start(station, null, device, buffer);
    public void PlayFile(string path, int device, int buffer, double offset = 0, bool paused = false) => Start(null, path, device, buffer, offset, paused);
    void Start(Station? station, string? file, int device, int buffer, double offset = 0, bool paused = false, TimeSpan? duration = null)
    {
        CancellationTokenSource source;
        lock (sync)
        {
            if (disposed) return;
            CancelPrevious(); ReleaseChannel();
            // station may be null here when a file is played. Its duration is carried over so seek
            // and resume keep the known length.
            last = (station!, file, device, buffer);
            filePaused = paused; fileOffset = offset;
            source = new();
            cancel = source;
            status = new(paused ? PlayState.Paused : PlayState.Connecting, "", "", 0, 0, 0, "", 0, 0, duration);
            worker = Task.Run(async () =>
            {
                try
                {
                    // Monitor and MonitorFile run outside the lock and must recheck the token
                    // after each await.
                    if (file is not null) await MonitorFile(file, device, buffer, offset, source.Token).ConfigureAwait(false);
                    else await Monitor(station!, device, buffer, source.Token).ConfigureAwait(false);
                }
                finally { lock (sync) if (!ReferenceEquals(cancel, source)) source.Dispose(); }
            });
        }
    }

    internal bool SeekFile(string path, double seconds)
    {
        lock (sync)
        {
            // Seeking needs the same file as the last request, a known duration and a finite
            // target.
            if (disposed || last is not {File: { } current} previous || !LocalPlaylist.PathComparer.Equals(current, path) || status.Duration is not { } duration || !double.IsFinite(seconds)) return false;
            // The clamp keeps the target just before the end. For example, with a 180 s duration,
            // 200 becomes 179.95 and -3 becomes 0.
            var target = Math.Clamp(seconds, 0, Math.Max(0, duration.TotalSeconds - .05));
            // Playback restarts at the target. It stays paused if the state was idle, paused or
            // finished.
            Start(null, current, previous.Device, previous.Buffer, target, status.State is PlayState.Idle or PlayState.Paused or PlayState.Finished, duration);
            return true;
        }
    }

    internal double? FilePosition()
    {
        // Returns null instead of waiting while the worker holds the lock.
        if (!System.Threading.Monitor.TryEnter(sync)) return null;
        try { return ReadFilePosition(); }
        finally { System.Threading.Monitor.Exit(sync); }
    }

    internal (PlayState State, double Position)? FileCheckpoint(string path)
    {
        lock (sync)
        {
            if (!LocalPlaylist.PathComparer.Equals(last?.File, path) || status.State is PlayState.Idle or PlayState.Failed || ReadFilePosition() is not { } seconds) return null;
            return (status.State, seconds);
        }
    }

    double? ReadFilePosition()
    {
        if (last is not { File: not null }) return null;
        if (status.State is PlayState.Finished) return status.Duration?.TotalSeconds ?? 0;
        // When the state is Playing but there is no channel, the position is unknown. With no
        // channel in other states, the position falls back to fileOffset.
        if (channel == 0 && status.State == PlayState.Playing) return null;
        // Mode 0 reads the playback position of the float stream in bytes.
        long queued = channel == 0 ? 0 : Bass.BASS_ChannelGetPosition(channel, 0);
        // For example, 1,764,000 bytes at 44100 Hz stereo is 1764000 / (4·44100·2) = 5 s. Starting
        // from a 30 s offset, that gives 35 s, capped at the duration.
        double heard = status.Rate > 0 && status.Channels > 0 && queued > 0 ? queued / (4d * status.Rate * status.Channels) : 0;
        return Math.Min(status.Duration?.TotalSeconds ?? double.MaxValue, fileOffset + heard);
    }

    void CancelPrevious()
    {
        var previous = cancel;
        cancel = null;
        previous?.Cancel();
        // A worker that is still running disposes this source in its own finally block instead.
        if (previous is not null && worker.IsCompleted) previous.Dispose();
    }
    public void Stop()
    {
        // For files, the duration is kept so the length can still be shown after stopping.
        lock (sync) { CancelPrevious(); ReleaseChannel(); fileOffset = 0; status = new(PlayState.Idle, "", "", 0, 0, 0, "", 0, 0, last?.File is null ? null : status.Duration); }
    }
    public void Pause()
    {
        lock (sync)
        {
            // A file worker keeps running and simply holds back from playing. Pump and DrainFile
            // read filePaused and restart the channel once it is cleared.
            if (last?.File is not null) { filePaused = true; if (channel != 0) Bass.BASS_ChannelPause(channel); status = status with { State = PlayState.Paused }; return; }
            // A live stream is torn down instead. Resume reconnects through Start.
            CancelPrevious(); ReleaseChannel(); status = status with { State = PlayState.Paused, Track = "", BufferMs = 0 };
        }
    }

    public bool Resume()
    {
        lock (sync)
        {
            if (disposed || status.State != PlayState.Paused || last is not { } restart) return false;
            // If the file worker is still alive, clearing the flag is enough for it to continue
            // playback on its own.
            if (restart.File is not null && !worker.IsCompleted)
            {
                filePaused = false;
                status = status with { State = PlayState.Buffering };
                return true;
            }
            // Otherwise the last request is started again from fileOffset. For stations the offset
            // is not used.
            Start(restart.Item, restart.File, restart.Device, restart.Buffer, fileOffset, false, status.Duration);
            return true;
        }
    }

    void InitOutput(int device)
    {
        // Requesting a different device frees BASS and initialises it again. Because of this,
        // outputEffects and channel handles from the old device stop being valid.
        if (activeDevice != -2 && activeRequest != device) FreeOutput();
        if (activeDevice == -2)
        {
            if (!Bass.BASS_Init(device, 44100, 0, 0, 0)) throw new IOException($"BASS output {Bass.BASS_ErrorGetCode()}");
            // The actual device index is stored, because the requested value may be a default
            // selector.
            activeDevice = Bass.BASS_GetDevice();
            activeRequest = device;
        }
        Bass.BASS_SetDevice(activeDevice);
    }

    void EnsureOutputEffects()
    {
        var active = outputEffects;
        // The existing mix is reused while its handle is still valid. After the device is
        // initialised again, a new mix is created.
        if (active is not null && Bass.BASS_ChannelGetInfo(active.Handle, out _)) return;
        Bass.BASS_SetDevice(activeDevice);
        // A device-mix stream gives access to the final output. The DSP set on it processes every
        // stream playing on the device.
        int handle = Bass.BASS_StreamCreate(0, 0, 0, DeviceMix, 0);
        if (handle == 0 || !Bass.BASS_ChannelGetInfo(handle, out var info)) throw new IOException($"BASS output format {Bass.BASS_ErrorGetCode()}");
        var effects = new OutputEffects(handle, info);
        // The current settings are applied before the DSP is attached, so the first processed
        // block already uses them.
        effects.Configure(eqEnabled, eqValues, tubeEnabled);
        if (Bass.BASS_ChannelSetDSP(handle, effects.Callback, 0, 0) == 0) throw new IOException($"BASS output DSP {Bass.BASS_ErrorGetCode()}");
        outputEffects = effects;
    }

    void FreeOutput()
    {
        if (activeDevice == -2) return;
        Bass.BASS_SetDevice(activeDevice);
        Bass.BASS_Free();
        outputEffects = null;
        activeDevice = -2;
    }

    /// <summary>
    /// The worker thread comes here. It ends by returning when a file has drained, or by throwing
    /// on cancellation, end of a live stream, read timeout or a device change.
    /// </summary>
    async Task Pump(string url, int device, int buffer, CancellationToken token, bool file = false, double offset = 0)
    {
        token.ThrowIfCancellationRequested();
        await using var decoder = new StreamDecoder(url, file, offset);
        // Cancellation kills the decoder, so a pending read on its PCM stream stops.
        using var registration = token.Register(decoder.Kill);
        await decoder.ReadHeader(token).ConfigureAwait(false);
        // With stereo at 44100 Hz and buffer = 2000 ms: frame = 8, rate = 352800 B/s, target =
        // 705600 B, start = min(88200, 235200) = 88200 B (a quarter second).
        int frame = decoder.Channels * 4, rate = decoder.Rate * frame, target = (int)((long)rate * buffer / 1000), start = Math.Min(rate / 4, target / 3);
        var bytes = new byte[frame * 1024];
        int handle;
        lock (sync)
        {
            // The token is checked again under the lock, because Start may have superseded this
            // worker during the await.
            token.ThrowIfCancellationRequested();
            InitOutput(device);
            EnsureOutputEffects();
            handle = Bass.BASS_StreamCreate(decoder.Rate, decoder.Channels, Float,
                Push, 0);
            if (handle == 0) throw new IOException($"BASS stream {Bass.BASS_ErrorGetCode()}");
            channel = handle;
            ApplySound();
            status = new(file && filePaused ? PlayState.Paused : PlayState.Buffering, url, decoder.Codec,
                decoder.Rate, decoder.Channels, decoder.Bitrate, decoder.Track, 0, 0,
                file ? decoder.Duration ?? status.Duration : null);
        }
        bool started = false; var stopwatch = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int queued;
                lock (sync)
                {
                    token.ThrowIfCancellationRequested();
                    // Pushing null with length 0 only returns the number of bytes still queued.
                    queued = Bass.BASS_StreamPutData(handle, null, 0);
                    if (queued < 0) throw new IOException("Audio queue");
                    // A file whose queue was already filled while paused starts here once it is
                    // unpaused.
                    if (file && !filePaused && !started && queued >= start)
                    {
                        if (!Bass.BASS_ChannelPlay(handle, false)) throw new IOException("Start local audio.");
                        started = true;
                    }
                    // A channel reported as paused (state 3), as left by Pause, is played again
                    // once filePaused is cleared.
                    if (file && !filePaused && started && Bass.BASS_ChannelIsActive(handle) == 3) Bass.BASS_ChannelPlay(handle, false);
                    // Roughly every 210 ms, the output mix is checked and the status is refreshed.
                    // BufferMs is queued·1000/rate, so 88200 B at 352800 B/s gives 250 ms.
                    if (stopwatch.ElapsedMilliseconds >= 210)
                    {
                        EnsureOutputEffects();
                        int active = Bass.BASS_ChannelIsActive(handle);
                        if (active == 4) throw new IOException("Audio device changed");
                        status = new(file && filePaused ? PlayState.Paused : active == 1 ? PlayState.Playing : PlayState.Buffering, url, decoder.Codec,
                            decoder.Rate, decoder.Channels, decoder.Bitrate, decoder.Track, queued * 1000d / rate, 0,
                            file ? decoder.Duration ?? status.Duration : null);
                        stopwatch.Restart();
                    }
                }
                // Once the queue reaches the target, the loop polls every 45 ms instead of reading
                // more.
                if (queued >= target)
                {
                    await Task.Delay(45, token).ConfigureAwait(false);
                    continue;
                }
                using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
                // A read that delivers nothing within 10 s kills the decoder, and the loop fails
                // through cancellation.
                bounded.CancelAfter(TimeSpan.FromSeconds(10));
                using var kill = bounded.Token.Register(decoder.Kill);
                int read = await decoder.Pcm.ReadAtLeastAsync(bytes, bytes.Length, false, bounded.Token).ConfigureAwait(false);
                // Only whole frames are pushed. Any partial frame left over is dropped.
                read -= read % frame;
                if (read == 0)
                {
                    if (file)
                    {
                        lock (sync)
                        {
                            token.ThrowIfCancellationRequested();
                            status = status with { Duration = decoder.Duration ?? status.Duration };
                        }
                        await DrainFile(handle, started, token).ConfigureAwait(false);
                        return;
                    }
                    // A live stream lets up to 5 s of queued audio play out before reporting its
                    // end.
                    if (started && queued > 0) await Task.Delay(Math.Min(5000, (int)(queued * 1000d / rate)), token).ConfigureAwait(false);
                    throw new EndOfStreamException();
                }
                lock (sync)
                {
                    token.ThrowIfCancellationRequested();
                    queued = Bass.BASS_StreamPutData(handle, bytes, read);
                    if (queued < 0) throw new IOException("Push PCM");
                    // Live streams ignore filePaused. Playback starts once the queue reaches the
                    // start threshold.
                    if ((!file || !filePaused) && !started && queued >= start)
                    {
                        if (!Bass.BASS_ChannelPlay(handle, false)) throw new IOException($"BASS play {Bass.BASS_ErrorGetCode()}");
                        started = true;
                    }
                    if (started && Bass.BASS_ChannelIsActive(handle) == 1 && status.State != PlayState.Playing) status = status with { State = PlayState.Playing };
                }
            }
        }
        finally { lock (sync) if (channel == handle) ReleaseChannel(); }
    }

    async Task DrainFile(int handle, bool started, CancellationToken token)
    {
        lock (sync)
        {
            token.ThrowIfCancellationRequested();
            // A file that never started and queued no bytes is treated as empty.
            if (!started && Bass.BASS_StreamPutData(handle, null, 0) <= 0) throw new EndOfStreamException("Empty audio file.");
            // int.MinValue marks the end of the push data, so the channel stops once its queue has
            // played.
            if (Bass.BASS_StreamPutData(handle, null, int.MinValue) < 0) throw new IOException("End of PCM stream.");
        }
        while (true)
        {
            lock (sync)
            {
                token.ThrowIfCancellationRequested();
                if (!filePaused)
                {
                    int active = Bass.BASS_ChannelIsActive(handle);
                    // A channel that had started and is now inactive has finished playing its
                    // queue.
                    if (started && active == 0) return;
                    if (active == 4) throw new IOException("Audio device changed");
                    // This also starts short files that ended before reaching the start threshold,
                    // and files that have just been resumed.
                    if (active != 1 && !Bass.BASS_ChannelPlay(handle, false)) throw new IOException("Resume local audio.");
                    started = true;
                    status = status with { State = PlayState.Playing };
                }
            }
            await Task.Delay(30, token).ConfigureAwait(false);
        }
    }

    public void Sound(float volume, float pan, bool enabled, float[] eq, bool tube = false)
    {
        lock (sync) 
        { 
            gain = volume; 
            balance = pan; 
            eqEnabled = enabled; 
            // eq is copied into the fixed-size array, so it may not be longer than
            // EqualizerResponse.Centers.
            eq.CopyTo(eqValues, 0); 
            tubeEnabled = tube; 
            ApplySound(); 
        }
    }
    /// <summary>
    /// Changes only the output effects. Gain and balance of the channel are left as they are.
    /// </summary>
    public void SetTube(bool enabled) { lock (sync) { tubeEnabled = enabled; outputEffects?.Configure(eqEnabled, eqValues, enabled); } }

    /// <summary>
    /// Attributes 2 and 3 receive gain and balance. Effects are configured even when no channel
    /// exists.
    /// </summary>
    void ApplySound() { if (channel != 0) { Bass.BASS_ChannelSetAttribute(channel, 2, gain); Bass.BASS_ChannelSetAttribute(channel, 3, balance); } outputEffects?.Configure(eqEnabled, eqValues, tubeEnabled); }
    public bool ReadSignal(float[] fft, float[] wave, bool waveform, out int channels, out int sampleCount)
    {
        channels = 1; sampleCount = 0;
        // Called without blocking, so a drawing loop skips a frame instead of waiting for the
        // worker.
        if (!System.Threading.Monitor.TryEnter(sync)) return false;
        try
        {
            if (status.State != PlayState.Playing || channel == 0) return false;
            channels = Math.Clamp(status.Channels, 1, 8);
            bool spectrum = Bass.BASS_ChannelGetData(channel, fft, Fft4096Stereo) > 0;
            // The requested length is in bytes, and the returned byte count divided by 4 gives
            // float samples. A negative result becomes 0.
            if (waveform) sampleCount = Math.Max(0, Bass.BASS_ChannelGetData(channel, wave, (uint)(0x4000_0000 | wave.Length * 4))) / 4;
            return spectrum;
        }
        finally { System.Threading.Monitor.Exit(sync); }
    }
    void ReleaseChannel()
    {
        if (channel != 0) Bass.BASS_StreamFree(channel);
        channel = 0;
    }
    public async ValueTask DisposeAsync()
    {
        // disposed is set first, so Start, SeekFile and Resume refuse new work while the last
        // worker is awaited.
        lock (sync) disposed = true; Stop(); await worker.ConfigureAwait(false);
        // Waits for any current holder of session before BASS is freed.
        await session.WaitAsync().ConfigureAwait(false);
        lock (sync) FreeOutput();
        session.Dispose();
    }
}
