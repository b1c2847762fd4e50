namespace Weldebex.Radio;

internal sealed partial class RadioEngine
{
    /// <summary>
    /// Plays the station's streams in order. A stream that fails or ends hands over to the next
    /// after a short pause that grows while nothing plays; a whole round in which none played ends
    /// in Failed.
    /// </summary>
    async Task Monitor(Station station, int device, int buffer, CancellationToken token)
    {
        // The session is held for the whole run, so the next session starts only after this one
        // has released its channel, and DisposeAsync can wait for it.
        try { await session.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            int attempt = 0;
            while (true)
            {
                bool played = false;
                Exception? failure = null;
                for (int index = 0; index < station.Streams.Length; index++)
                {
                    var url = station.Streams[index];
                    try { await Pump(url, device, buffer, token).ConfigureAwait(false); }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        // A read cancelled by the 10 s bound arrives here too: only the caller's
                        // token means stop.
                        failure = ex;
                        if (ex is IOException { Message: "Audio device changed" })
                        {
                            // The same stream is tried again at once on a freshly opened output.
                            lock (sync) FreeOutput();
                            index--;
                            continue;
                        }
                    }
                    lock (sync)
                    {
                        if (token.IsCancellationRequested) return;
                        if (status.State == PlayState.Playing) { played = true; attempt = 0; }
                        status = new(PlayState.Reconnecting, url);
                    }
                    await Task.Delay(Math.Min(5000, 250 * ++attempt), token).ConfigureAwait(false);
                }
                if (played) continue;
                lock (sync)
                {
                    if (token.IsCancellationRequested) return;
                    status = new(PlayState.Failed, station.Streams.LastOrDefault() ?? "", Error: failure?.HResult ?? -1);
                }
                if (failure is not null) Log.Write(failure);
                return;
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        finally { session.Release(); }
    }

    async Task MonitorFile(string file, int device, int buffer, double offset, CancellationToken token)
    {
        try { await session.WaitAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            await Pump(file, device, buffer, token, true, offset).ConfigureAwait(false);
            // The duration stays, so the timeline shows the finished track in full.
            lock (sync) if (!token.IsCancellationRequested) status = status with { State = PlayState.Finished, BufferMs = 0 };
        }
        catch (Exception ex)
        {
            lock (sync)
            {
                if (token.IsCancellationRequested) return;
                status = new(PlayState.Failed, file, Error: ex.HResult, Duration: status.Duration);
            }
            Log.Write(ex);
        }
        finally { session.Release(); }
    }
}
