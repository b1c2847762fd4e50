/*
 * Drives the player's transport and status display: play/pause toggling, stepping through a
 * playlist or the favourite stations, and a Tick routine that turns the audio engine's status into
 * labels, tooltips, glyphs and system media metadata. Tick runs the sleep timer and the alarm,
 * advances playlists when a track finishes, and compares each status with lastAudio so the display
 * is rebuilt only on change or when forced. Station logos and local track covers load
 * asynchronously, and later requests or window shutdown cancel them through linked tokens.
 * Keyboard shortcuts, window command messages and system media buttons all route into TogglePlay,
 * Step and StopPlayback. Closing runs in two passes: it cancels the first request, tears
 * everything down, then closes again.
 */
using System.Globalization; using System.Diagnostics; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Media.Effects; using System.Windows.Media.Imaging; using System.Windows.Threading; using Microsoft.Win32; using Windows.Media; namespace Weldebex.Radio; public partial class PlayerWindow {
    /// <summary>
    /// Any active or pending state pauses. Otherwise the fallbacks run in order: resume a pause,
    /// restart a finished shuffled playlist at its TrackIndex, start the shown playlist at the
    /// selected row (SelectedIndex -1 becomes 0), restart the selected station, or play the first
    /// station whose Country is "NL". Tick(true) refreshes the display even if the status looks
    /// unchanged.
    /// </summary>
    private void TogglePlay() { switch (audio.Status.State) { case PlayState.Playing: case PlayState.Buffering: case PlayState.Connecting: case PlayState.Reconnecting: audio.Pause(); break; default: if (audio.Status.State == PlayState.Paused && audio.Resume()) break; if (audio.Status.State == PlayState.Finished && playingPlaylist is { ShuffleEnabled: true } shuffled) StartPlaylist(shuffled, shuffled.TrackIndex); else if (page == "playlist" && playingPlaylist == null && CurrentPlaylist.Tracks.Count > 0) StartPlaylist(CurrentPlaylist, Math.Max(0, LocalFiles.SelectedIndex)); else if (selected != null) RestartCurrent(); else if (stations.FirstOrDefault(s => s.Country == "NL") is { } first) Play(first); break; } Tick(true); }
    /// <summary>
    /// Only a forward step takes a queued track first. Among favourites the index wraps: with 5
    /// stations, current 0 and offset -1 gives (0 - 1 + 5) % 5 = 4. A station that is not in the
    /// list starts at the first entry going forward and at the last going back.
    /// </summary>
    void Step(int offset) { if (offset > 0 && TryPlayQueuedTrack()) return; if (playingPlaylist is { } tab) { if (tab.ShuffleEnabled) PlayNextShuffled(tab, offset, false); else PlayLocalAt(tab.TrackIndex + offset, offset, tab, false); return; } List<Station> ids = OrderedIds(group.Ids).ToList(); if (ids.Count == 0) return; int current = ids.FindIndex(s => s.Id == selected?.Id), next = current < 0 ? (offset > 0 ? 0 : ids.Count - 1) : (current + offset + ids.Count) % ids.Count; Play(ids[next]); }
    void UpdateTransportTips() { Tip(Previous, localPath != null ? T("Vorig nummer", "Previous track") : T("Vorige favoriet", "Previous favourite")); Tip(Next, localPath != null ? T("Volgend nummer", "Next track") : T("Volgende favoriet", "Next favourite")); }
    private void ToggleMute() { muted = !muted; ApplySound(); Tick(true); }
    /// <summary>
    /// Muting sends volume 0 but leaves P.Volume unchanged, so unmuting restores the previous
    /// level.
    /// </summary>
    void ApplySound() => audio.Sound(muted ? 0f : P.Volume, P.Balance, P.EqEnabled, P.Eq, P.TubeEnabled);
    /// <summary>
    /// Restarting the timer debounces saves, so a burst of calls leads to a single save one
    /// interval after the last call.
    /// </summary>
    void SaveSoon() { saveTimer.Stop(); saveTimer.Start(); }
    void Tick(bool force = false) {
        // The deadline is cleared before stopping, so the sleep timer fires once.
        if (sleepUntil is { } until && DateTime.Now >= until) { sleepUntil = null; StopPlayback(); }
        // The alarm clears even when alarmStation is null, so it never fires again on later ticks.
        if (alarmAt is { } alarm && DateTime.Now >= alarm) { alarmAt = null; if (alarmStation != null) Play(alarmStation); }
        AudioStatus a = audio.Status; CheckpointLocalPlayback(a.State);
        // Comparing with lastAudio catches only the change into Finished, so the playlist advances
        // once per finished track and not on every tick.
        if (playingPlaylist is { } playlist && a.State == PlayState.Finished && lastAudio.State != PlayState.Finished) {
            if (TryPlayQueuedTrack()) return;
            // When a next track starts, the display update is skipped and the next tick shows the
            // new state; if none starts, the code falls through and shows "Playlist finished".
            if (playlist.ShuffleEnabled ? PlayNextShuffled(playlist, 1, true) : PlayLocalAt(playlist.TrackIndex + 1, 1, playlist, false)) return;
        }
        // A station is recorded as recent only after it actually plays, and the P.Last check stops
        // it from being recorded again on every tick.
        if (a.State == PlayState.Playing && localPath == null && selected != null && P.Last != selected.Id) { store.Remember(selected.Id); if (page == "recent") RenderLibrary(); }
        if (page == "eq") eqPlot?.UpdateSampleRate(audio.EqualizerSampleRate);
        // Everything above runs on every tick; the display work below runs only when the status
        // differs from lastAudio or force is set.
        if (!force && a == lastAudio) return; lastAudio = a;
        string state = a.State switch {
            PlayState.Playing => localPath != null ? T("Afspelen", "Playing") : T("Live", "Live"),
            PlayState.Buffering => T("Bufferen…", "Buffering…"),
            PlayState.Connecting => T("Verbinden…", "Connecting…"),
            PlayState.Reconnecting => T("Opnieuw verbinden…", "Reconnecting…"),
            PlayState.Paused => T("Gepauzeerd", "Paused"),
            PlayState.Failed => T("Tijdelijk niet beschikbaar", "Temporarily unavailable"),
            PlayState.Finished => T("Afspeellijst afgelopen", "Playlist finished"),
            _ => T("Gereed", "Ready") };
        // Pending states count as playing, so the button offers pause while a stream is still
        // connecting.
        bool playing = a.State is PlayState.Playing or PlayState.Buffering or PlayState.Connecting or PlayState.Reconnecting;
        PlayButton.Content = playing ? "\uE769" : "\uE768";
        Tip(PlayButton, playing ? T("Pauzeren · Spatie", "Pause · Space") : T("Afspelen · Spatie", "Play · Space"));
        Mute.Content = muted ? "\uE74F" : "\uE995";
    PlayerName.Text = selected?.Name ?? T("Kies een zender", "Choose a station");
    // The last known duration is kept when the status has none; UpdateArt resets it to null when
    // the local track changes.
    if (localPath != null && a.Duration is { } currentDuration)
      trackDuration = currentDuration;
    SyncSeekTimeline();
    string? durationLabel = localPath != null && trackDuration is { } duration ? DurationText(duration) : null;
    string line = a.Track.Length > 0 ? a.Track : "●  " + state;
    PlayerState.Text = durationLabel == null ? line : line + " · " + durationLabel;
    PlayerState.Foreground = a.State == PlayState.Playing ? AccentText : Muted;
        NowStation.Text = PlayerName.Text;
    NowTrack.Text = a.Track;
    // Only known values are listed: Rate 44100 gives "44.1 kHz", Channels 2 gives "Stereo" and 6
    // gives "6 ch", and the buffer is shown without decimals.
    List<string> details = [state]; if (durationLabel != null) details.Add(T("Duur", "Duration") + " " + durationLabel); if (a.Codec.Length > 0) details.Add(a.Codec); if (a.Bitrate > 0) details.Add($"{a.Bitrate} kbps"); if (a.Rate > 0) details.Add($"{a.Rate / 1000.0:0.###} kHz"); if (a.Channels > 0) details.Add(a.Channels == 1 ? "Mono" : a.Channels == 2 ? "Stereo" : $"{a.Channels} ch"); if (a.BufferMs > 0) details.Add($"{a.BufferMs:0} ms buffer");
        if (localPath == null && Uri.TryCreate(a.Url, UriKind.Absolute, out Uri? link)) details.Add(link.Host);
        NowQuality.Text = string.Join("  ·  ", details);
    UpdateWindowsMedia(a);
  }
  /// <summary>
  /// Hours come from TotalHours, so 3725 s gives "1:02:05", 185 s gives "3:05" and 26 h still shows
  /// 26 hours.
  /// </summary>
  internal static string DurationText(TimeSpan duration) => duration.TotalHours >= 1
    ? $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}" : $"{duration.Minutes}:{duration.Seconds:00}";
  /// <summary>
  /// Setting the field to null after cancel and dispose makes later calls do nothing.
  /// </summary>
  private void CancelArtwork() { artworkPage?.Cancel(); artworkPage?.Dispose(); artworkPage = null; }
  /// <summary>
  /// Task.Yield lets the caller continue before any loading starts. A late result is dropped if the
  /// token was cancelled, and only cancellation caused by this token is swallowed.
  /// </summary>
  private async Task LoadTileArtwork(Station station, Image target, CancellationToken token) {
        try {
            await Task.Yield();
            ImageSource? logo = await LoadStationArtwork(station, token);
            if (logo != null && !token.IsCancellationRequested) target.Source = logo;
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    private async Task<ImageSource?> LoadStationArtwork(Station station, CancellationToken token) {
        // Candidates are tried in this order and the first image that loads wins.
        string?[] paths = [station.ArtworkUrl, station.SharedArtwork,
            StationFamilies.WebsiteIcon(station)];
        // Empty entries are skipped and duplicates that differ only in case are removed, so one
        // address is fetched once.
        foreach (string path in paths.Where(value => value!.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)) {
            ImageSource? image = await artwork.GetAsync(path, token);
            if (image != null) return image;
        }
        return null;
    }
    /// <summary>
    /// Clears or restores artwork depending on whether a local file or a station is current, then
    /// loads a track cover or a network logo without blocking the UI.
    /// </summary>
    private async void UpdateArt() {
        bool local = localPath != null;
        FooterArtButton.Visibility = NowStationArtwork.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        CircularLogo.Visibility = !local && P.Mode == "Circular" ? Visibility.Visible : Visibility.Collapsed;
        // The cover is reloaded only when the local path changes, so ticks during the same track
        // don't restart it.
        if (!LocalPlaylist.PathComparer.Equals(localPath, artworkTrack)) {
            trackArtworkRequest?.Cancel();
            artworkTrack = localPath;
            trackDuration = null;
            SetTrackCover(null);
            if (localPath is { } path) {
                FooterArt.Source = NowLogo.Source = CircularLogo.Source = null;
                if (FullHost.Content is Grid fixedGrid && fixedGrid.Children.OfType<Image>().FirstOrDefault() is { } fixedImage) fixedImage.Source = null;
                using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                trackArtworkRequest = request;
                try {
                    ImageSource? cover = await Task.Run(() => TrackArtwork.Read(path, request.Token), request.Token);
                    // The identity check stops an older read that finishes late from replacing the
                    // cover of a newer track.
                    if (!request.IsCancellationRequested && trackArtworkRequest == request) SetTrackCover(cover);
                } catch (OperationCanceledException) when (request.IsCancellationRequested) {
                    // A quick skip superseded this file.
                } finally { if (trackArtworkRequest == request) trackArtworkRequest = null; }
            }
        } if (local) return;
        // The brand image, or the cached logo or monogram, shows at once, before any network
        // fetch.
        Station? station = selected; ImageSource? fallback = station == null ? brand : Logo(station);
        FooterArt.Source = NowLogo.Source = CircularLogo.Source = fallback;
        if (FullHost.Content is Grid fallbackGrid && fallbackGrid.Children.OfType<Image>().FirstOrDefault() is { } fallbackImage) fallbackImage.Source = fallback;
        // Network artwork is fetched only when enabled, for a selected station without its own
        // logo.
        if (!P.NetworkArtwork || station == null || station.Logo.Length > 0) return;
        try {
            ImageSource? current = await LoadStationArtwork(station, lifetime.Token);
            // Conditions are checked again after the await, because the setting, the window state
            // or the selection may have changed meanwhile.
            if (current != null && P.NetworkArtwork && !closing && selected?.Id == station.Id) {
                FooterArt.Source = NowLogo.Source = CircularLogo.Source = current;
                if (FullHost.Content is Grid grid && grid.Children.OfType<Image>().FirstOrDefault() is { } image) image.Source = current;
            }
        } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }
    void SetTrackCover(ImageSource? cover) { TrackCover.Source = cover; TrackCoverFrame.Visibility = cover == null ? Visibility.Collapsed : Visibility.Visible; }
    /// <summary>
    /// Cache keys are the logo path, or "monogram\" plus the name when there is no logo. A logo
    /// path that is not fully qualified also falls back to a monogram. At 128 entries the whole
    /// cache is emptied instead of removing single entries.
    /// </summary>
    ImageSource Logo(Station s) { string key = s.Logo.Length > 0 ? s.Logo : "monogram\\" + s.Name; if (logos.TryGetValue(key, out ImageSource? raster)) return raster; raster = s.Logo.Length > 0 && Path.IsPathFullyQualified(s.Logo) ? Bitmap(s.Logo) : null; raster ??= ArtworkCache.Monogram(s.Name); if (logos.Count >= 128) logos.Clear(); return logos[key] = raster; }
    private static ImageSource? Bitmap(string path) { try { if (!File.Exists(path)) return null;
        // A .png next to a .webp file is used instead of the .webp.
        if (Path.GetExtension(path).Equals(".webp", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.ChangeExtension(path, ".png")))
          path = Path.ChangeExtension(path, ".png");
    // OnLoad reads the file fully so it is not left open, DecodePixelWidth 192 limits the decoded
    // size, and Freeze makes the image usable across threads. Listed load errors give null.
    BitmapImage image = new(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 192; image.UriSource = new Uri(path, UriKind.Absolute); image.EndInit(); image.Freeze(); return image; } catch (Exception ex) when (ex is IOException or NotSupportedException or System.IO.FileFormatException or ArgumentException) { return null; } }
    /// <summary>
    /// The order of checks matters. F11, and Escape in full modes, toggle full screen. Ctrl+F
    /// leaves compact mode and moves from some pages to "nl" before focusing search. Ctrl+1…9 plays
    /// favourite 0…8. Text inputs, combo boxes and any other modifiers stop handling before Delete,
    /// Space and M. Delete ignores auto-repeat, and Space is left to focused buttons and the
    /// spectrum.
    /// </summary>
    private void Keyboard(object sender, KeyEventArgs e) { bool ctrl = (KeyboardModifiers() & ModifierKeys.Control) != 0; if (e.Key == Key.F11 || e.Key == Key.Escape && (full || windowFull)) { ToggleWindowFull(); e.Handled = true; return; } if (ctrl && e.Key == Key.F) { if (compact) ToggleCompact(); if (page is "settings" or "now" or "eq" or "playlist") ShowPage("nl", true); search?.Focus(); search?.SelectAll(); e.Handled = true; return; } if (ctrl && e.Key >= Key.D1 && e.Key <= Key.D9) { if (OrderedIds(group.Ids).ElementAtOrDefault((int)e.Key - (int)Key.D1) is { } s) Play(s); e.Handled = true; return; } if (e.OriginalSource is TextBoxBase or ComboBox || KeyboardModifiers() != ModifierKeys.None) return; if (page == "playlist" && e.Key == Key.Delete) { if (!e.IsRepeat) RemoveMusic(); e.Handled = true; return; } if (e.Key == Key.Space && e.OriginalSource is not ButtonBase and not Spectrum) { TogglePlay(); e.Handled = true; } if (e.Key == Key.M) { ToggleMute(); e.Handled = true; } }
    private static ModifierKeys KeyboardModifiers() => System.Windows.Input.Keyboard.Modifiers;
    /// <summary>
    /// Handles only one message number; the command code is taken from bits 16 to 26 of lParam.
    /// Command 46 only resumes a pause, so it never pauses. Unknown commands return zero with
    /// handled left unset.
    /// </summary>
    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled) { if (message != 0x0319) return nint.Zero; long command = (lParam.ToInt64() >> 16) & 0x7ff; switch (command) { case 11: Step(1); break; case 12: Step(-1); break; case 13: StopPlayback(); break; case 14: TogglePlay(); break; case 46: if (audio.Status.State == PlayState.Paused) TogglePlay(); break; case 47: audio.Pause(); break; default: return nint.Zero; } handled = true; return new nint(1); }
    /// <summary>
    /// A minimized window is restored first, because Show and Activate alone leave it minimized.
    /// </summary>
    internal void RaisePlayer() { if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Show(); Activate(); }
    /// <summary>
    /// InvokeAsync moves the work onto the window's dispatcher. After wake-up the current station
    /// restarts only if playback was active.
    /// </summary>
    void PowerChanged(object? sender, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Resume) Dispatcher.InvokeAsync(() => { if (selected != null && PlaybackActive()) RestartCurrent(); }); }
    /// <summary>
    /// The first close request is cancelled so teardown can await the audio dispose. Setting closed
    /// and calling Close again then lets that second call pass straight to the base class. The
    /// closing flag ignores repeat requests, and state is saved before audio is disposed. Failures
    /// are logged and do not stop the close.
    /// </summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e) { if (closed) { base.OnClosing(e); return; } e.Cancel = true; if (closing) return; closing = true; CompositionTarget.Rendering -= DrawSeekPosition; CloseWindowsMedia(); statusTimer.Stop(); saveTimer.Stop(); lifetime.Cancel(); CancelArtwork(); SystemEvents.PowerModeChanged -= PowerChanged; try { RememberLocalPlayback(); store.Save(); } catch (Exception ex) { Log.Write(ex); } tray.Visible = false; tray.ContextMenuStrip?.Dispose(); tray.Dispose(); windowSource?.RemoveHook(WindowMessage); Hide(); try { await audio.DisposeAsync(); } catch (Exception ex) { Log.Write(ex); } closed = true; Close(); }
    /// <summary>
    /// Controls start disabled until UpdateWindowsMedia enables them. If setup fails, media stays
    /// null and every later update is skipped.
    /// </summary>
    private void SetupWindowsMedia(nint window) { try { media = SystemMediaTransportControlsInterop.GetForWindow(window); media.IsEnabled = false; media.IsPlayEnabled = media.IsPauseEnabled = media.IsStopEnabled = true; media.ButtonPressed += MediaButtonPressed; } catch (Exception ex) { media = null; Log.Write(ex); } }
    /// <summary>
    /// Buttons are handled on the dispatcher and ignored once closing has begun. Play toggles only
    /// when playback is inactive or paused, so it never pauses.
    /// </summary>
    private void MediaButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs e) { _ = Dispatcher.InvokeAsync(() => { if (closed || closing) return; switch (e.Button) { case SystemMediaTransportControlsButton.Play: if (!PlaybackActive() || audio.Status.State == PlayState.Paused) TogglePlay(); break; case SystemMediaTransportControlsButton.Pause: if (PlaybackActive()) audio.Pause(); break; case SystemMediaTransportControlsButton.Stop: StopPlayback(); break; case SystemMediaTransportControlsButton.Next: Step(1); break; case SystemMediaTransportControlsButton.Previous: Step(-1); break; } }); }
    /// <summary>
    /// Controls are shown only while a station is selected and the state is not Idle or Failed;
    /// Next and Previous follow the window's own buttons.
    /// </summary>
    private void UpdateWindowsMedia(AudioStatus current) { if (media == null) return; try { media.IsEnabled = selected != null && current.State is not PlayState.Idle and not PlayState.Failed; if (!media.IsEnabled) return; media.IsNextEnabled = Next.IsEnabled; media.IsPreviousEnabled = Previous.IsEnabled;
            media.PlaybackStatus = current.State switch { PlayState.Playing => MediaPlaybackStatus.Playing, PlayState.Paused => MediaPlaybackStatus.Paused, PlayState.Connecting or PlayState.Buffering or PlayState.Reconnecting => MediaPlaybackStatus.Changing, _ => MediaPlaybackStatus.Stopped };
        // The display updater runs only when the station name or track text changes. The title
        // falls back to the station name when there is no track.
        var metadata = (selected!.Name, current.Track);
        if (mediaMetadata == metadata) return;
        SystemMediaTransportControlsDisplayUpdater updater = media.DisplayUpdater;
        updater.Type = MediaPlaybackType.Music;
        updater.MusicProperties.Title = current.Track.Length == 0 ? selected.Name : current.Track;
        updater.MusicProperties.Artist = selected.Name;
        updater.Update();
        mediaMetadata = metadata;
        } catch (Exception ex) { Log.Write(ex); CloseWindowsMedia(); } }
    /// <summary>
    /// The field is cleared before unhooking, so a failure while unhooking still leaves media null.
    /// </summary>
    private void CloseWindowsMedia() { SystemMediaTransportControls? controls = media; media = null; if (controls == null) return; try { controls.ButtonPressed -= MediaButtonPressed; controls.IsEnabled = false; } catch (Exception ex) { Log.Write(ex); } }
}
