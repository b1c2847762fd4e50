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

    internal Grid Root;
    internal RowDefinition FooterRow;
    internal ColumnDefinition SideColumn;
    internal Border Side;
    internal Image BrandImage;
    internal StackPanel BrandWords;
    internal StackPanel Nav;
    internal Grid TrackCoverFrame;
    internal Image TrackCover;
    internal Button TubeButton;
    internal TubeLamp Lamp;
    internal StackPanel TubeWords;
    internal TextBlock TubeTitle;
    internal TextBlock TubeStatus;
    internal TextBlock VersionStamp;
    internal Grid Main;
    internal Grid Heading;
    internal TextBlock PageTitle;
    internal TextBlock Subtitle;
    internal Button CompactButton;
    internal Button FullButton;
    internal Grid LibraryPane;
    internal WrapPanel Filters;
    internal ScrollViewer FavoritePlaylistStrip;
    internal StackPanel FavoritePlaylistCards;
    internal ScrollViewer TileScroll;
    internal WrapPanel Tiles;
    internal StationCatalogGrid StationGrid;
    internal DockPanel Paging;
    internal ScrollViewer SettingsPane;
    internal StackPanel SettingsContent;
    internal ScrollViewer EqualizerPane;
    internal StackPanel EqualizerContent;
    internal Grid PlaylistPane;
    internal Button NewPlaylistTab;
    internal ScrollViewer PlaylistTabScroll;
    internal StackPanel PlaylistTabs;
    internal WrapPanel PlaylistButtons;
    internal ListBox LocalFiles;
    internal TextBlock PlaylistDropHint;
    internal Grid NowPane;
    internal Grid NowDetails;
    internal Border NowStationArtwork;
    internal Image NowLogo;
    internal TextBlock NowStation;
    internal TextBlock NowTrack;
    internal TextBlock NowQuality;
    internal Border SpectrumFrame;
    internal ContentControl SpectrumHost;
    internal Image CircularLogo;
    internal WrapPanel NowControls;
    internal Border Footer;
    internal Button FooterArtButton;
    internal Image FooterArt;
    internal TextBlock PlayerName;
    internal TextBlock PlayerState;
    internal Button Previous;
    internal Button PlayButton;
    internal Button Next;
    internal Button ShuffleButton;
    internal StackPanel FooterControls;
    internal ContentControl MiniHost;
    internal Button Mute;
    internal Slider Volume;
    internal Grid SeekPanel;
    internal TextBlock SeekElapsed;
    internal Slider SeekSlider;
    internal TextBlock SeekTotal;
    internal ContentControl FullHost;

    static string ColorHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>Single-field colour picker with an always-visible hex value and a saturation spectrum.</summary>
    FrameworkElement BuildColourPicker(Color initial, string field, string accessibleName, ComboBox selector, int customIndex, Action<Color> commit)
    {
        var input = new TextBox { Name = field + "Hex", Width = 96, MaxLength = 7, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 8, 6) };
        Tip(input, $"{accessibleName} · {T("hexkleur", "hex colour")}");
        var sample = new Border { Background = new SolidColorBrush(initial), CornerRadius = new(5), Width = 30, Height = 18 };
        var trigger = new Button { Name = field + "PickerButton", Content = sample, Padding = new(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 6) };
        Tip(trigger, $"{accessibleName} · {T("kleurenkiezer", "colour picker")}");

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
        for (var i = 0; i <= 6; i++) hueBand.GradientStops.Add(new(AccentPlane.FromHsv(i * 60, 1, 1), i / 6d));
        var band = new Border { Background = hueBand, CornerRadius = new(4), Height = 6, Margin = new(0, 3, 0, 12) };
        panel.Children.Add(plane);
        panel.Children.Add(hue);
        panel.Children.Add(band);

        // Shared re-entrancy guard for the plane, the hue slider, the hex box and the selector.
        // Each writes the others, so every cross-update sets this flag first; otherwise a change
        // would echo back and loop, or overwrite the value the user is editing.
        var synchronizing = false;
        var customColour = initial;
        var presets = new UniformGrid { Rows = 1 };
        foreach (var value in new[] { "#39FF14", "#41C8FF", "#C49AFF", "#FFCB63", "#FF304F", "#FF688E", "#F4F7F6" })
        {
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
            swatch.Click += (_, _) => plane.Select(color);
            presets.Children.Add(swatch);
        }
        panel.Children.Add(presets);
        picker.Child = new Border { Background = Surface("FieldSurface"), BorderBrush = Accent, BorderThickness = new(1), CornerRadius = new(12), Padding = new(13), Child = panel };
        plane.Select(initial);
        hue.Value = plane.Hue;

        void SetColour(Color colour)
        {
            customColour = colour;
            sample.Background = new SolidColorBrush(colour);
            // While another control is driving the change, the hex box is left alone so that text
            // typed there is not reformatted under the caret, for example "#abc" being rewritten
            // while the user is still typing.
            if (!synchronizing) input.Text = ColorHex(colour);
            var custom = ColorHex(colour);
            // The custom slot always holds the hex of the most recent colour; it is rewritten only
            // when the text differs, which avoids raising a needless change on the selector.
            if (selector.Items[customIndex] is not string item || item != custom)
            {
                selector.Items[customIndex] = custom;
            }
            // The custom slot is the last selector item, so the scan stops before it; a preset
            // whose value equals the colour is selected instead of the custom entry. This assumes
            // every other item parses as a colour.
            for (var i = 0; i < selector.Items.Count - 1; i++)
            {
                if (ParseColor(selector.Items[i] as string)!.Value == colour)
                {
                    selector.SelectedIndex = i;
                    return;
                }
            }
            selector.SelectedIndex = customIndex;
        }
        trigger.Click += (_, _) =>
        {
            // The plane is reset to the last chosen colour before opening, so abandoned pointer
            // moves from an earlier session do not carry over.
            synchronizing = true;
            plane.Select(customColour);
            hue.Value = plane.Hue;
            synchronizing = false;
            picker.IsOpen = true;
        };
        picker.Opened += (_, _) => plane.Focus();
        panel.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                picker.IsOpen = false;
                trigger.Focus();
                e.Handled = true;
            }
        };

        void PointerChanged()
        {
            if (synchronizing) return;
            synchronizing = true;
            hue.Value = plane.Hue;
            synchronizing = false;
            SetColour(plane.Color);
        }
        // Runs once at build time so the sample, the hex box and the selector start in agreement
        // with the initial colour.
        PointerChanged();
        selector.SelectionChanged += (_, _) =>
        {
            if (synchronizing) return;
            // Choosing the custom entry only opens the picker; the colour is committed later from
            // the hex box or a preset choice.
            if (selector.SelectedIndex == customIndex)
            {
                picker.IsOpen = true;
            }
            else
            {
                var selected = ParseColor(selector.SelectedItem as string)!.Value;
                picker.IsOpen = false;
                synchronizing = true;
                plane.Select(selected);
                hue.Value = plane.Hue;
                synchronizing = false;
                SetColour(selected);
                commit(selected);
                trigger.Focus();
            }
        };
        input.LostKeyboardFocus += (_, _) =>
        {
            if (synchronizing) return;
            var colour = ParseColor(input.Text);
            // Text that does not parse reverts the box to the last good colour, and nothing is
            // committed.
            if (colour is null) SetColour(customColour);
            else
            {
                synchronizing = true;
                plane.Select(colour.Value);
                hue.Value = plane.Hue;
                synchronizing = false;
                SetColour(colour.Value);
                commit(colour.Value);
            }
        };
        // Live preview only: the colour is committed when focus leaves the box, not on each
        // keystroke. Text that does not parse yet is ignored.
        input.TextChanged += (_, _) =>
        {
            var colour = ParseColor(input.Text);
            if (colour is null || synchronizing) return;
            synchronizing = true;
            plane.Select(colour.Value);
            hue.Value = plane.Hue;
            synchronizing = false;
            SetColour(colour.Value);
        };
        plane.Changed += _ => PointerChanged();
        hue.ValueChanged += (_, _) =>
        {
            // A plane with no width yet has no layout to map hue onto, so hue changes before the
            // first measure are ignored.
            if (synchronizing || plane.ActualWidth <= 0) return;
            synchronizing = true;
            // The hue comes from the slider while saturation and brightness are kept from the
            // plane, so moving the hue keeps the pointer's position in the square.
            plane.Select(AccentPlane.FromHsv(hue.Value, plane.Saturation, plane.Brightness));
            synchronizing = false;
            PointerChanged();
        };
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(input);
        line.Children.Add(trigger);
        line.Children.Add(picker);
        return line;
    }

    void BuildEqualizer(string selectedPreset = null)
    {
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

        var presetValues = FactoryEq.Select(item => (item.Key, item.Value)).Concat(P.Presets.Select(item => (item.Key, item.Value))).ToArray();
        // Item 0 is a heading rather than a preset, so every preset index is offset by one against
        // presetValues.
        var names = new[] { T("Voorinstellingen", "Presets") }.Concat(presetValues.Select(item => item.Item1));
        // FindIndex returns -1 when no preset matches, so adding 1 gives item 0, the "Presets"
        // heading; a match at n gives item n + 1.
        var initialPreset = Array.FindIndex(presetValues, item => EqualizerResponse.Similar(item.Value, P.Eq)) + 1;
        var preset = Combo(names, initialPreset);
        preset.Style = (Style)Resources["StudioCombo"];
        preset.MinWidth = 120;
        Tip(preset, T("Equalizervoorinstelling", "Equalizer preset"));
        controls.Children.Add(power);
        controls.Children.Add(preset);
        controls.Children.Add(ButtonFor(T("Opslaan als…", "Save as…"), SaveCurrentEqualizerPreset));
        root.Children.Add(controls);

        var graph = new EqualizerPlot(Accent, AccentText, Muted, Line, Surface("InsetSurface"))
        {
            Name = "EqualizerResponsePlot",
            Height = 250,
            ClipToBounds = true
        };
        eqPlot = graph;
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

        power.Click += (_, _) => P.EqualizerEnabled = !P.EqualizerEnabled;
        var faders = new UniformGrid { Rows = 1 };
        var sliders = new Slider[P.Eq.Length];
        var loadingPreset = false;
        for (var i = 0; i < sliders.Length; i++)
        {
            var index = i;
            var frequency = EqualizerResponse.Centers[i];
            var label = EqualizerPlot.FrequencyLabel(frequency);
            var fader = new StackPanel { Margin = new Thickness(1, 0, 1, 0) };
            var readout = Label("", 12, AccentText);
            readout.FontFamily = new FontFamily("Consolas");
            readout.HorizontalAlignment = HorizontalAlignment.Center;
            Readout(P.Eq[i]);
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
            sliders[i] = slider;
            Tip(slider, $"{frequency:N0} Hz (dB)");
            slider.ValueChanged += (_, _) =>
            {
                P.Eq[index] = (float)slider.Value;
                Readout((float)slider.Value);
                // A manual slider move makes the preset choice stale, so it falls back to the
                // heading. While a preset is loading, the flag keeps the chosen preset selected.
                if (!loadingPreset) preset.SelectedIndex = 0;
                graph.Invalidate();
                SaveSoon();
            };
            var text = Label(label, 11, Muted);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            fader.Children.Add(readout);
            fader.Children.Add(slider);
            fader.Children.Add(text);
            faders.Children.Add(fader);

            void Readout(float gain) => readout.Text = gain.ToString("0.0", CultureInfo.InvariantCulture);
        }
        root.Children.Add(faders);

        // The plot writes through the slider, so a drag on the plot follows the same save, readout
        // and preset-reset path as a slider move.
        graph.BandChanged += (index, gain) => sliders[index].Value = gain;
        controls.Children.Add(ButtonFor(T("Reset naar 0 dB", "Reset to 0 dB"), () =>
        {
            for (var i = 0; i < P.Eq.Length; i++)
            {
                P.Eq[i] = 0;
                sliders[i].Value = 0;
            }
            graph.Invalidate();
            preset.SelectedIndex = 0;
            SaveSoon();
        }));
        preset.SelectionChanged += (_, _) =>
        {
            // Index 0 is the heading and carries no values, so it is ignored.
            if (loadingPreset || preset.SelectedIndex <= 0) return;
            var values = presetValues[preset.SelectedIndex - 1].Value;
            loadingPreset = true;
            // Writing each slider also stores the gain in P.Eq through the slider's handler. This
            // assumes every preset has at least as many values as there are bands.
            for (var i = 0; i < sliders.Length; i++) sliders[i].Value = values[i];
            loadingPreset = false;
            graph.Invalidate();
            SaveSoon();
        };
        UpdateEqResponse(EqualizerResponseMode.Combined);
    }

    PlaylistTab CurrentPlaylist => P.Playlists.First(tab => tab.Id == P.SelectedPlaylist);

    string PlaylistName(PlaylistTab tab) => tab.Name.Length > 0 ? tab.Name : T("Afspeellijst", "Playlist");

    void InitializePlaylist()
    {
        PlaylistGold.Freeze();
        ShuffleButton.Click += (_, _) => TogglePlaylistShuffle();
        EnablePlaylistDrop(LocalFiles);
        NewPlaylistTab.Click += (_, _) => NewPlaylist();
        LocalFiles.PreviewMouseDown += (_, e) =>
        {
            // Only a single left click queues a track; a double click is left to MouseDoubleClick,
            // which plays it.
            if (e.ChangedButton != MouseButton.Left || e.ClickCount > 1) return;
            if (e.OriginalSource is DependencyObject original
                && ItemsControl.ContainerFromElement(LocalFiles, original) is ListBoxItem item)
            {
                // The container is resolved from the clicked element, so the track is queued
                // before the click changes the ListBox selection.
                QueueTrack(LocalFiles.ItemContainerGenerator.IndexFromContainer(item));
            }
        };
        LocalFiles.MouseDoubleClick += (_, _) =>
        {
            if (LocalFiles.SelectedIndex >= 0) PlayLocalAt(LocalFiles.SelectedIndex, 1);
        };
        LocalFiles.PreviewKeyUp += (_, e) =>
        {
            // Keyboard navigation queues the newly selected row, matching what a click does.
            // PreviewKeyUp is used so SelectedIndex has already moved.
            if (e.Key is Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown)
            {
                QueueTrack(LocalFiles.SelectedIndex);
            }
        };
        LocalFiles.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || LocalFiles.SelectedIndex < 0) return;
            PlayLocalAt(LocalFiles.SelectedIndex, 1);
            e.Handled = true;
        };
    }

    void QueueTrack(int index)
    {
        var playlist = CurrentPlaylist;
        if (index < 0 || index >= playlist.Tracks.Count) return;
        queuedTrack = (playlist, index);
        UpdatePlaylistSubtitle(playlist);
        UpdateCards();
    }

    bool TryPlayQueuedTrack()
    {
        // The queue is consumed whether or not playback succeeds, so a stale entry is never
        // retried.
        if (queuedTrack is not { } selection) return false;
        queuedTrack = null;
        // The queued tab may have been closed, removed or shortened, or its file deleted, since it
        // was queued. Each of these is checked before playing.
        if (selection.Playlist.IsOpen && P.Playlists.Contains(selection.Playlist)
            && selection.Index < selection.Playlist.Tracks.Count && File.Exists(selection.Playlist.Tracks[selection.Index]))
        {
            return PlayLocalAt(selection.Index, 1, selection.Playlist);
        }
        // On failure the subtitle and cards are refreshed so the queued marker disappears.
        if (page == "playlist") UpdatePlaylistSubtitle(CurrentPlaylist);
        UpdateCards();
        return false;
    }

    void EnablePlaylistDrop(UIElement target, PlaylistTab playlist = null)
    {
        target.AllowDrop = true;
        target.PreviewDragEnter += OverMusic;
        target.PreviewDragOver += OverMusic;
        target.PreviewDragLeave += (_, _) => FavoriteDrag?.Clear();
        target.PreviewDrop += (_, e) =>
        {
            // Audio files take priority; favourite drops are tried only when no audio file was
            // added.
            if (AddDroppedMusic(e.Data, playlist) > 0)
            {
                e.Handled = true;
                return;
            }
            if (TryAddDroppedFavorite(e, playlist)) e.Handled = true;
        };
    }

    static string[] DroppedFiles(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] ?? [] : [];

    static IEnumerable<string> AudioPaths(IEnumerable<string> paths) =>
        paths.Where(LocalPlaylist.IsAudio).Select(path => LocalPlaylist.Normalize(path)).OfType<string>().Where(File.Exists);

    /// <summary>Appends only file-system drops that resolve to supported audio.</summary>
    internal int AddDroppedMusic(IDataObject data, PlaylistTab playlist = null)
    {
        var tab = playlist ?? CurrentPlaylist;
        // The old count marks where the new rows start, so only the appended rows are refreshed.
        var first = tab.Tracks.Count;
        var added = AppendMusic(tab, DroppedFiles(data));
        if (added > 0)
        {
            OpenPlaylistTab(tab);
            RefreshPlaylistRows(first);
        }
        return added;
    }

    int AppendMusic(PlaylistTab tab, IEnumerable<string> paths)
    {
        var before = tab.Tracks.Count;
        // Each playlist is capped at 5000 tracks; files beyond the free space are dropped
        // silently. Take with a zero or negative count adds nothing.
        tab.Tracks.AddRange(AudioPaths(paths).Take(5000 - before));
        if (tab.Tracks.Count != before)
        {
            // A shuffled playlist must add the new tracks to its shuffle order, or they would
            // never come up in shuffle.
            if (tab.ShuffleEnabled) PlaylistShuffle.AddNewTracks(tab);
            SaveSoon();
            UpdateCards();
        }
        // Returns only how many tracks were added, after the cap and the filters, so zero means
        // nothing was accepted.
        return tab.Tracks.Count - before;
    }
}
