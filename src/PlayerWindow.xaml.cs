/*
 * Builds the colour picker and equalizer drawers in code, and wires the local playlist's
 * selection, queuing and file drops. The picker and the equalizer each hand their controls to a
 * small state object, whose handlers keep those controls in step and pass results on through a
 * commit callback or the equalizer state. A single click or an arrow-key move on a playlist row
 * only queues that track; a double click or Enter plays it. TryPlayQueuedTrack consumes the queued
 * track once and plays it only if its playlist is still open and listed and the file still exists.
 * Dropped files are filtered to existing audio paths and appended up to the playlist limit, after
 * which shuffle order, saving and the cards are updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Weldebex.Radio;

public partial class PlayerWindow : Window
{
    /// <summary>
    /// Set by BuildEqualizer to the response plot it creates, so each rebuild replaces it.
    /// </summary>
    EqualizerPlot eqPlot;
    string localPath;
    PlaylistTab playingPlaylist;
    long lastPlaybackCheckpoint;
    (PlaylistTab Playlist, int Index)? queuedTrack;
    Button playlistFavoriteButton;
    const string StartupEntryName = "WELDEBEX.WebRadio";
    private ComboBox nowModes, settingsModes, fullscreenModes;
    const double FullscreenSpectrumFraction = 0.6;
    const int TimelineHeight = 28;
    bool synchronizingSeek;
    string seekDragPath;
    const int TileGap = 9;
    readonly Store store;
    readonly PlayerPalette palette;
    CancellationTokenSource artworkPage, trackArtworkRequest;
    string artworkTrack;
    TimeSpan? trackDuration;
    readonly Spectrum spectrum;
    readonly Spectrum mini;
    readonly ImageSource brand;
    readonly System.Windows.Forms.NotifyIcon tray;
    TextBox search;
    Station selected, alarmStation;
    DateTime? sleepUntil, alarmAt;
    Group group;
    IReadOnlyList<Station> stations = [];
    int pageIndex;
    double fittedCardWidth;
    bool narrow, compact, full, windowFull, visualizerExpandedWindow;
    bool arranging, layoutPending;
    bool muted, closed, closing, reshaping, refreshing;
    bool libraryRenderDeferred;
    FavoriteDragAdorner favoriteDrag;
    WindowStyle priorWindowStyle;
    WindowState priorWindowState;
    Rect priorBounds;
    internal const int NormalMinimumHeight = 760;
    HwndSource windowSource;
    Windows.Media.SystemMediaTransportControls media;
    (string Track, string Art) mediaMetadata;

    /// <summary>
    /// Writes each channel as two uppercase hex digits and drops alpha, e.g. R=255, G=8, B=0 gives
    /// "#FF0800".
    /// </summary>
    static string ColorHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>Single-field colour picker with an always-visible hex value and a saturation spectrum.</summary>
    FrameworkElement BuildColourPicker(Color initial, string field, string accessibleName, ComboBox selector, int customIndex, Action<Color> commit)
    {
        // Seven characters fit "#" plus six hex digits, the same form ColorHex produces and the
        // preset swatches use.
        var input = new TextBox { Name = field + "Hex", Width = 96, MaxLength = 7, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 8, 6) };
        Tip(input, $"{accessibleName} · {T("hexkleur", "hex colour")}");
        var sample = new Border { Background = new SolidColorBrush(initial), CornerRadius = new(5), Width = 30, Height = 18 };
        var trigger = new Button { Name = field + "PickerButton", Content = sample, Padding = new(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6) };
        Tip(trigger, $"{accessibleName} · {T("kleurenkiezer", "colour picker")}");

        // StaysOpen false closes the popup on a click outside it; AllowsTransparency lets the
        // rounded border's corners show what is behind them.
        var picker = new Popup
        {
            PlacementTarget = trigger,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true
        };
        var panel = new StackPanel { Width = 238 };
        var plane = new AccentPlane { Height = 132, Margin = new(0, 0, 0, 10), Focusable = true, Cursor = System.Windows.Input.Cursors.Cross };
        Tip(plane, T("Verzadiging en helderheid", "Saturation and brightness"));
        var hue = new Slider { Minimum = 0, Maximum = 360, SmallChange = 1, LargeChange = 15, Margin = new(1, 0, 1, 0) };
        Tip(hue, T("Kleurtoon", "Hue"));
        var hueBand = new LinearGradientBrush { StartPoint = new(0, .5), EndPoint = new(1, .5) };
        // Seven stops at 0, 60 … 360 degrees placed at 0, 1/6 … 1, so the band matches the 0–360
        // hue slider above it and ends on red where it began.
        for (var i = 0; i <= 6; i++) hueBand.GradientStops.Add(new(AccentPlane.FromHsv(i * 60, 1, 1), i / 6d));
        var band = new Border { Background = hueBand, CornerRadius = new(4), Height = 6, Margin = new(0, 3, 0, 12) };
        panel.Children.Add(plane);
        panel.Children.Add(hue);
        panel.Children.Add(band);

        // The state holds the shared re-entrancy guard for the plane, the hue slider, the hex box
        // and the selector. Each writes the others, so every cross-update sets this flag first;
        // otherwise a change would echo back and loop, or overwrite the value the user is editing.
        var state = new AccentPickerState { input = input, selector = selector, customIndex = customIndex, customColour = initial, sample = sample, plane = plane, hue = hue, commit = commit, picker = picker, trigger = trigger };
        var presets = new UniformGrid { Rows = 1 };
        foreach (var value in new[] { "#39FF14", "#41C8FF", "#C49AFF", "#FFCB63", "#FF304F", "#FF688E", "#F4F7F6" })
        {
            // The null-forgiving access relies on every literal in this list being a valid hex
            // colour.
            var color = ParseColor(value)!.Value;
            var swatch = new Button
            {
                Padding = new(3),
                Margin = new(0, 0, 3, 0),
                Content = new Border
                {
                    Width = 22,
                    Height = 16,
                    Background = new SolidColorBrush(color),
                    CornerRadius = new(3)
                }
            };
            Tip(swatch, value);
            // Each swatch gets its own state holding its colour and the shared picker state, so a
            // click applies that colour through the same guarded path.
            swatch.Click += new SwatchState { color = color, picker = state }.Click;
            presets.Children.Add(swatch);
        }
        panel.Children.Add(presets);
        picker.Child = new Border { Background = Surface("FieldSurface"), BorderBrush = Accent, BorderThickness = new(1), CornerRadius = new(12), Padding = new(13), Child = panel };
        // The current value is shown once at build, before any handler is hooked, so nothing is
        // committed.
        plane.Select(initial);
        // The slider takes the hue the plane derived from the initial colour, and ValueChanged is
        // not yet hooked, so HueChanged does not run here.
        hue.Value = plane.Hue;
        state.SyncInput();
        trigger.Click += state.TogglePicker;
        picker.Opened += state.PickerOpened;
        panel.PreviewKeyDown += state.PickerKeyDown;
        // Listening on the selector lets the picker react when the combo box changes; the state
        // knows which entry means a custom colour through customIndex.
        selector.SelectionChanged += state.SelectorChanged;
        input.GotKeyboardFocus += state.InputFocusChanged;
        input.LostKeyboardFocus += state.InputFocusChanged;
        input.TextChanged += state.InputChanged;
        plane.Changed += state.PlanePicked;
        hue.ValueChanged += state.HueChanged;
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(input);
        line.Children.Add(trigger);
        // A Popup adds no size to this row; its content opens in its own layer below the trigger.
        line.Children.Add(picker);
        return line;
    }

    void BuildEqualizer(string selectedPreset = null)
    {
        // Clearing first lets the drawer be rebuilt on a later call without stacking a second
        // copy.
        EqualizerContent.Children.Clear();
        var root = new StackPanel();
        var drawer = new Border
        {
            Padding = new(17),
            CornerRadius = new(14),
            BorderThickness = new(1),
            BorderBrush = Line,
            Background = Surface("Panel"),
            Child = root
        };
        EqualizerContent.Children.Add(drawer);
        var controls = new WrapPanel { Margin = new(0, 0, 0, 14) };
        var power = new Button { MinWidth = 98, Margin = new(0, 0, 8, 6) };

        // A null preset name becomes "", so IsSelectedPreset always compares against a string.
        var equalizer = new EqualizerState { owner = this, power = power, selectedPreset = selectedPreset ?? "" };
        // Factory presets come first, then the user's. Index n here is combo item n + 1, because
        // item 0 is the heading.
        equalizer.presetValues = FactoryEq.Select(item => (item.Key, item.Value)).Concat(P.Presets.Select(item => (item.Key, item.Value))).ToArray();
        var names = new[] { T("Voorinstellingen", "Presets") }.Concat(equalizer.presetValues.Select(item => item.Name));
        // A preset just saved under a name is shown by that name; otherwise the first preset whose
        // gains match is shown. FindIndex returns -1 when none matches, so adding 1 gives item 0,
        // the "Presets" heading; a match at n gives item n + 1.
        var initialPreset = Array.FindIndex(equalizer.presetValues, equalizer.IsSelectedPreset) is >= 0 and var named
            ? named + 1
            : Array.FindIndex(equalizer.presetValues, item => EqualizerResponse.Similar(item.Gains, P.Eq)) + 1;
        var preset = equalizer.preset = Combo(names, initialPreset);
        preset.Style = (Style)Resources["StudioCombo"];
        preset.MinWidth = 120;
        Tip(preset, T("Equalizervoorinstelling", "Equalizer preset"));
        controls.Children.Add(power);
        controls.Children.Add(preset);
        controls.Children.Add(ButtonFor(T("Opslaan als…", "Save as…"), equalizer.SavePreset));
        root.Children.Add(controls);

        var graph = new EqualizerPlot(Accent, AccentText, Muted, Line, Surface("InsetSurface"))
        {
            Name = "EqualizerResponsePlot",
            Height = 250,
            ClipToBounds = true
        };
        // The graph is kept both in the state, which updates it from slider and preset changes,
        // and in eqPlot.
        eqPlot = equalizer.graph = graph;
        Tip(graph, T("Sleep een punt om een band te regelen", "Drag a point to adjust a band"));
        var plot = new Border
        {
            Child = graph,
            Background = Surface("InsetSurface"),
            BorderBrush = Line,
            BorderThickness = new(1),
            CornerRadius = new(12),
            Margin = new(0, 0, 0, 15)
        };
        root.Children.Add(plot);

        power.Click += equalizer.PowerClicked;
        var faders = new UniformGrid { Rows = 1 };
        // One slider per gain in P.Eq; band i also reads EqualizerResponse.Centers[i] for its
        // frequency and label.
        equalizer.sliders = new Slider[P.Eq.Length];
        for (var i = 0; i < equalizer.sliders.Length; i++)
        {
            var frequency = EqualizerResponse.Centers[i];
            var label = EqualizerPlot.FrequencyLabel(frequency);
            var fader = new StackPanel { Margin = new Thickness(1, 0, 1, 0) };
            var readout = Label("", 12, AccentText);
            readout.FontFamily = new FontFamily("Consolas");
            readout.HorizontalAlignment = HorizontalAlignment.Center;
            // The range is ±12 dB and values snap to 0.5 steps, so a drag to 3.3 lands on 3.5.
            // Value is set before ValueChanged is hooked, so building reports no change.
            var slider = new Slider
            {
                Name = $"EqualizerBand{i}",
                Style = (Style)Resources["EqualizerFader"],
                Orientation = Orientation.Vertical,
                Height = 128,
                Minimum = -12,
                Maximum = 12,
                Value = P.Eq[i],
                SmallChange = .5,
                LargeChange = 2,
                TickFrequency = .5,
                IsSnapToTickEnabled = true,
                IsMoveToPointEnabled = true,
                Margin = new(0, 5, 0, 5)
            };
            equalizer.sliders[i] = slider;
            Tip(slider, $"{frequency:N0} Hz (dB)");
            // The band state carries its index, so its handler changes only that band and updates
            // its own readout.
            var gain = new EqualizerBandState { readout = readout, slider = slider, index = i, equalizer = equalizer };
            gain.ShowGain(P.Eq[i]);
            slider.ValueChanged += gain.SliderChanged;
            var text = Label(label, 11, Muted);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            fader.Children.Add(readout);
            fader.Children.Add(slider);
            fader.Children.Add(text);
            faders.Children.Add(fader);
        }
        root.Children.Add(faders);

        // Dragging a point on the graph goes through the same equalizer state as the sliders, so
        // both views stay in step.
        graph.BandChanged += equalizer.SetBand;
        controls.Children.Add(ButtonFor(T("Reset naar 0 dB", "Reset to 0 dB"), equalizer.Reset));
        preset.SelectionChanged += equalizer.PresetChanged;
        // Refresh runs after every handler is wired.
        equalizer.Refresh();
    }

    /// <summary>
    /// Requires that P.SelectedPlaylist names an existing tab; First throws
    /// InvalidOperationException when none matches.
    /// </summary>
    PlaylistTab CurrentPlaylist => P.Playlists.First(tab => tab.Id == P.SelectedPlaylist);

    /// <summary>
    /// An empty name falls back to the translated default label.
    /// </summary>
    string PlaylistName(PlaylistTab tab) => tab.Name.Length > 0 ? tab.Name : T("Afspeellijst", "Playlist");

    void InitializePlaylist()
    {
        PlaylistGold.Freeze();
        ShuffleButton.Click += (_, _) => TogglePlaylistShuffle();
        EnablePlaylistDrop(LocalFiles);
        NewPlaylistTab.Click += (_, _) => NewPlaylist();
        LocalFiles.PreviewMouseDown += (_, e) =>
        {
            // Only the first left press queues; a double click is left to MouseDoubleClick, which
            // plays the track.
            if (e.ChangedButton != MouseButton.Left || e.ClickCount > 1) return;
            if (e.OriginalSource is DependencyObject original
                && ItemsControl.ContainerFromElement(LocalFiles, original) is ListBoxItem item)
            {
                // ContainerFromElement finds the row under the click. IndexFromContainer gives -1
                // for an unknown container, which QueueTrack ignores.
                QueueTrack(LocalFiles.ItemContainerGenerator.IndexFromContainer(item));
            }
        };
        LocalFiles.MouseDoubleClick += (_, _) =>
        {
            if (LocalFiles.SelectedIndex >= 0) PlayLocalAt(LocalFiles.SelectedIndex, 1);
        };
        LocalFiles.PreviewKeyUp += (_, e) =>
        {
            // This runs on key up, after the list has moved its selection, so SelectedIndex
            // already points at the new row.
            if (e.Key is Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown)
            {
                QueueTrack(LocalFiles.SelectedIndex);
            }
        };
        LocalFiles.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || LocalFiles.SelectedIndex < 0) return;
            PlayLocalAt(LocalFiles.SelectedIndex, 1);
            // Marking Enter handled stops it from being processed further once it has started
            // playback.
            e.Handled = true;
        };
    }

    /// <summary>
    /// Queues without playing. Indexes outside the current playlist, including -1 from an empty
    /// selection, are ignored.
    /// </summary>
    void QueueTrack(int index)
    {
        var playlist = CurrentPlaylist;
        if (index < 0 || index >= playlist.Tracks.Count) return;
        queuedTrack = (playlist, index);
        UpdatePlaylistSubtitle(playlist);
        UpdateCards();
    }

    /// <summary>
    /// Returns false when nothing is queued or the queued entry can no longer be played.
    /// </summary>
    bool TryPlayQueuedTrack()
    {
        if (queuedTrack is not { } selection) return false;
        // The queue is cleared before the checks, so a stale entry is dropped rather than tried
        // again.
        queuedTrack = null;
        // Since queuing, the tab may have been closed or removed, its list shortened, or the file
        // deleted. A negative index cannot reach here because QueueTrack rejects it.
        if (selection.Playlist.IsOpen && P.Playlists.Contains(selection.Playlist)
            && selection.Index < selection.Playlist.Tracks.Count && File.Exists(selection.Playlist.Tracks[selection.Index]))
        {
            return PlayLocalAt(selection.Index, 1, selection.Playlist);
        }
        // The subtitle is refreshed only while the playlist page is the one shown.
        if (page == "playlist") UpdatePlaylistSubtitle(CurrentPlaylist);
        UpdateCards();
        return false;
    }

    void EnablePlaylistDrop(UIElement target, PlaylistTab playlist = null)
    {
        // A null playlist is passed on as is; AddDroppedMusic treats null as whichever playlist is
        // current when the drop happens.
        var drop = new DropTargetState { playlist = playlist, owner = this };
        target.AllowDrop = true;
        // Enter and Over share one handler, so feedback is set as soon as a drag arrives and kept
        // up to date while it moves.
        target.PreviewDragEnter += drop.DragOver;
        target.PreviewDragOver += drop.DragOver;
        target.PreviewDragLeave += drop.DragLeave;
        target.PreviewDrop += drop.Drop;
    }

    /// <summary>
    /// Data that is not a file list, or not a string array, yields an empty array.
    /// </summary>
    static string[] DroppedFiles(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] ?? [] : [];

    /// <summary>
    /// Keeps paths with audio extensions, normalizes them, drops those that normalize to null, then
    /// keeps only files that exist.
    /// </summary>
    static IEnumerable<string> AudioPaths(IEnumerable<string> paths) =>
        paths.Where(LocalPlaylist.IsAudio).Select(path => LocalPlaylist.Normalize(path)).OfType<string>().Where(File.Exists);

    /// <summary>Appends only file-system drops that resolve to supported audio.</summary>
    internal int AddDroppedMusic(IDataObject data, PlaylistTab playlist = null)
    {
        var tab = playlist ?? CurrentPlaylist;
        // Index of the first appended row, so only the new rows are refreshed.
        var first = tab.Tracks.Count;
        var added = AppendMusic(tab, DroppedFiles(data));
        if (added > 0)
        {
            // The tab is opened and refreshed only when at least one track was added.
            OpenPlaylistTab(tab);
            RefreshPlaylistRows(first);
        }
        return added;
    }

    int AppendMusic(PlaylistTab tab, IEnumerable<string> paths)
    {
        var before = tab.Tracks.Count;
        // Take caps the total at LocalPlaylist.Limit: with before at the limit minus 2 and five
        // files dropped, only two are added. If the playlist is already at or over the limit,
        // nothing is added.
        tab.Tracks.AddRange(AudioPaths(paths).Take(LocalPlaylist.Limit - before));
        if (tab.Tracks.Count != before)
        {
            // New tracks are added to the existing shuffle order.
            if (tab.ShuffleEnabled) PlaylistShuffle.AddNewTracks(tab);
            SaveSoon();
            UpdateCards();
        }
        // The count actually added, which may be less than the number of files dropped.
        return tab.Tracks.Count - before;
    }
}
