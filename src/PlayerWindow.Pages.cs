/*
 * Builds and switches the player window's pages (library tiles, favourites, recent, playlist, now
 * playing, equalizer, settings) and keeps the footer seek timeline in step with the audio engine.
 * The constructor wires every control, tray icon and timer, restores the saved profile, then shows
 * the saved page; later state changes flow through ShowPage, which resets the filters and rebuilds
 * the navigation, filter row and panes. Layout work is funnelled through Responsive and
 * ScheduleTileLayout, so repeated size events collapse into one dispatcher pass. The
 * synchronizingSeek flag is raised around every programmatic slider change, and saveTimer batches
 * profile writes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Weldebex.Radio;

public partial class PlayerWindow
{
    /// <summary>
    /// Maps a pointer x inside the slider to a time, leaving a 7-pixel inset at each end: with
    /// ActualWidth 214 and x 107 the ratio is 100/200 = 0.5, so half of Maximum. Math.Max(1, …)
    /// keeps the divisor positive on sliders narrower than 15 pixels, and the clamp pins points
    /// outside the track to 0 or 1.
    /// </summary>
    private void PreviewSeek(double x)
    {
        var width = SeekSlider.ActualWidth;
        var ratio = Math.Clamp((x - 7) / Math.Max(1, width - 14), 0, 1);
        SetSeekPosition(ratio * SeekSlider.Maximum);
    }

    /// <summary>
    /// synchronizingSeek is true only while Value is assigned, so anything reading it during that
    /// change sees a programmatic update. The label is formatted from SeekSlider.Value rather than
    /// seconds because WPF coerces Value into Minimum..Maximum, so the text matches what the slider
    /// shows. Text is only written when it differs.
    /// </summary>
    private void SetSeekPosition(double seconds)
    {
        synchronizingSeek = true;
        SeekSlider.Value = seconds;
        synchronizingSeek = false;
        var text = DurationText(TimeSpan.FromSeconds(SeekSlider.Value));
        if (SeekElapsed.Text != text) SeekElapsed.Text = text;
    }

    /// <summary>
    /// Periodic redraw handler: it leaves the slider alone while a drag is in progress
    /// (seekDragPath set) or the window is minimized, and does nothing when FilePosition returns
    /// null.
    /// </summary>
    private void DrawSeekPosition(object? sender, EventArgs e)
    {
        if (seekDragPath is not null || WindowState == WindowState.Minimized) return;
        if (audio.FilePosition() is { } seconds) SetSeekPosition(seconds);
    }

    /// <summary>
    /// The timeline is shown only for a local file with a positive duration. When hidden, the
    /// footer row shrinks back to 78 and compact mode's minimum height to 118, so toggling it
    /// resizes the window.
    /// </summary>
    private void SyncSeekTimeline()
    {
        var show = localPath is not null && trackDuration is { TotalSeconds: > 0 };
        SeekPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        FooterRow.Height = new GridLength(78 + (show ? TimelineHeight : 0));
        if (compact)
        {
            var height = 118 + (show ? TimelineHeight : 0);
            // MinHeight and Height are assigned together only on a change, so an unchanged compact
            // height never resets a height the user has set.
            if (MinHeight != height) MinHeight = Height = height;
        }
        if (!show) return;

        var duration = trackDuration!.Value;
        // Changing Maximum can coerce Value, so it is guarded by the same flag as SetSeekPosition.
        synchronizingSeek = true;
        SeekSlider.Maximum = duration.TotalSeconds;
        synchronizingSeek = false;
        SeekTotal.Text = DurationText(duration);
        if (seekDragPath is null && audio.FilePosition() is { } seconds) SetSeekPosition(seconds);
    }
    /// <summary>
    /// Reorder mode always uses full-size cards, whatever the compact-tiles setting.
    /// </summary>
    private bool CompactCards => P.CompactTiles && !arranging;

    /// <summary>
    /// These three pages scroll one continuous catalog; every other library page is split into
    /// fixed-size pages.
    /// </summary>
    private bool ContinuousLibrary => page is "nl" or "de" or "world";
    private int CardWidth => CompactCards ? 149 : 211;
    private int CardHeight => CompactCards ? 76 : 101;

    private Profile P => store.Settings;

    /// <summary>
    /// Every UI string passes through here as a Dutch/English pair, chosen by store.English.
    /// </summary>
    private string T(string nl, string en) => store.English ? en : nl;

    private Brush Accent => (Brush)Resources["Accent"];
    private Brush AccentText => Surface("AccentText");
    private Brush Muted => (Brush)Resources["Muted"];
    private Brush Line => (Brush)Resources["Line"];
    private Brush Surface(string name) => (Brush)Resources[name];

    private readonly RadioEngine audio = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly ArtworkCache artwork = new(null);
    /// <summary>
    /// Drives Tick(false) about three times a second for as long as the window runs.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromMilliseconds(320) };
    /// <summary>
    /// Debounce for profile writes: its Tick stops the timer before calling store.Save, so each run
    /// of the timer ends in one save.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private readonly Dictionary<string, ImageSource> logos = new();
    private readonly List<(Border Frame, TextBlock Heart, Station Station)> visible = new();
    private AudioStatus lastAudio = new(PlayState.Idle, "", "", 0, 0, 0, "", 0, 0, null);
    private string page = "nl";
    private string query = "";
    private string genre = "";
    private string order = "";
    /// <summary>
    /// Starting value only; ScheduleTileLayout replaces it with however many tiles fit the visible
    /// grid.
    /// </summary>
    private int pageSize = 36;
    private Station[] catalogResults = Array.Empty<Station>();
    private int catalogColumns = 1;

    public PlayerWindow(Store store, IReadOnlyList<string>? initialFiles = null)
    {
        this.store = store;
        // Named elements and Resources do not exist until InitializeComponent runs, so everything
        // below depends on this order.
        InitializeComponent();
        MinHeight = NormalMinimumHeight;
        palette = new PlayerPalette(Resources);
        var version = typeof(PlayerWindow).Assembly.GetName().Version!;
        VersionStamp.Text = "v" + version.ToString(version.Build > 0 ? 3 : 2);
        TubeButton.Click += (_, _) =>
        {
            P.TubeEnabled = !P.TubeEnabled;
            audio.SetTube(P.TubeEnabled);
            UpdateTubeLamp();
            SaveSoon();
        };
        InitializePlaylist();
        InitializeSeekTimeline();
        brand = Bitmap(Path.Combine(Store.AssetPath, "logo.png"));
        BrandImage.Source = brand;
        spectrum = new Spectrum(audio, () => P, false);
        mini = new Spectrum(audio, () => P, true);
        SpectrumHost.Content = spectrum;
        MiniHost.Content = mini;
        ConfigureSpectrumInput(spectrum);
        ConfigureSpectrumInput(mini);
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(Path.Combine(Store.AssetPath, "app.ico")),
            Text = "Weldebex (Audio)station",
            Visible = true
        };
        tray.DoubleClick += (_, _) => RaisePlayer();
        stations = store.All();
        // A saved GroupIndex beyond the list is pulled back into range rather than trusted as
        // stored.
        group = P.Groups[Math.Clamp(P.GroupIndex, 0, P.Groups.Count - 1)];
        page = P.Page;
        selected = stations.FirstOrDefault(s => s.Id == P.Last);
        if (P.ResumePlaylist)
        {
            var resume = P.Playlists.FirstOrDefault(tab => tab.Id == P.LastPlaylist);
            if (resume is not null) SelectLocal(resume, resume.Tracks[resume.TrackIndex]);
        }
        Volume.Value = P.Volume;
        Volume.ValueChanged += (_, _) =>
        {
            P.Volume = (float)Volume.Value;
            ApplySound();
            SaveSoon();
        };
        // Wheel steps anywhere inside the footer change volume by a fixed 0.04 per event, using
        // only the sign of Delta, and the event is marked handled so it does not also scroll.
        Footer.PreviewMouseWheel += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && IsIn(source, Footer))
            {
                Volume.Value += Math.Sign(e.Delta) * 0.04;
                e.Handled = true;
            }
        };
        Previous.Click += (_, _) => Step(-1);
        Next.Click += (_, _) => Step(1);
        PlayButton.Click += (_, _) => TogglePlay();
        Mute.Click += (_, _) => ToggleMute();
        FooterArtButton.Click += (_, _) =>
        {
            if (compact) ToggleCompact();
            ShowPage("now", true);
        };
        CompactButton.Click += (_, _) => ToggleCompact();
        FullButton.Click += (_, _) => ToggleWindowFull();
        SizeChanged += (_, _) => Responsive();
        StateChanged += (_, _) => UpdateNowSpectrumWidth();
        NowPane.SizeChanged += (_, _) => UpdateNowSpectrumWidth();
        TileScroll.SizeChanged += (_, _) => ScheduleTileLayout();
        StationGrid.SizeChanged += (_, _) => ScheduleTileLayout();
        PreviewKeyDown += Keyboard;
        // The window handle exists only from SourceInitialized on, so the message hook and media
        // integration are attached here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            windowSource = (HwndSource)PresentationSource.FromVisual(this);
            windowSource.AddHook(WindowMessage);
            SetupWindowsMedia(windowSource.Handle);
        };
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
        statusTimer.Tick += (_, _) => Tick(false);
        saveTimer.Tick += (_, _) =>
        {
            saveTimer.Stop();
            store.Save();
        };
        ApplyTheme();
        Localize();
        ShowPage(page, false);
        UpdateArt();
        statusTimer.Start();
        // Responsive runs on Loaded because it needs real ActualWidth/ActualHeight. Startup
        // playback takes the first that applies: files passed in, then the resumed playlist, then
        // the profile's station to resume; the catalog refresh comes after playback has been
        // started.
        Loaded += async (_, _) =>
        {
            Responsive();
            if (initialFiles is { Count: > 0 }) OpenMedia(initialFiles);
            else if (P.PlayLastStationOnStartup && playingPlaylist is { } playlist) PlayLocalAt(playlist.TrackIndex, 1, playlist, true);
            else if (P.StationToResume(stations) is { } station) Play(station);
            if (store.CatalogDue) await Refresh(false);
        };
    }

    /// <summary>
    /// Reapplies every language-dependent label and is expected to run again after the language
    /// changes. The tray menu is rebuilt whole; the old strip is disposed only after the new one is
    /// assigned, so the icon always has a menu attached.
    /// </summary>
    private void Localize()
    {
        UpdateTubeLamp();
        Tip(CompactButton, T("Compacte speler", "Compact player"));
        UpdateFullscreenButton();
        UpdateSpectrumTips();
        UpdateTransportTips();
        Tip(Mute, T("Dempen · M", "Mute · M"));
        Tip(FooterArtButton, T("Nu afspelen", "Now playing"));
        Tip(TrackCover, T("Albumhoes", "Album artwork"));
        Tip(SeekSlider, T("Spoelen in nummer", "Seek within track"));
        Tip(Volume, T("Volume", "Volume"));
        var previousMenu = tray.ContextMenuStrip;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(T("Speler openen", "Show player"), null, (_, _) => RaisePlayer());
        menu.Items.Add(T("Afspelen / pauzeren", "Play / pause"), null, (_, _) => TogglePlay());
        menu.Items.Add(T("Volgende favoriet", "Next favourite"), null, (_, _) => Step(1));
        menu.Items.Add(T("Afsluiten", "Quit"), null, (_, _) => Close());
        tray.ContextMenuStrip = menu;
        previousMenu?.Dispose();
        Tick(true);
    }

    /// <summary>
    /// Tooltip and automation name are set from the same string, so screen readers announce the
    /// label sighted users see.
    /// </summary>
    private static void Tip(FrameworkElement e, string name)
    {
        e.ToolTip = name;
        AutomationProperties.SetName(e, name);
    }

    /// <summary>
    /// Climbs visual parents for Visual nodes and logical parents otherwise, because content
    /// elements such as text runs have no visual parent; without the fallback, wheel events
    /// starting on such elements would not be recognised as inside the footer.
    /// </summary>
    private static bool IsIn(DependencyObject element, DependencyObject ancestor)
    {
        for (DependencyObject? node = element; node is not null;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node == ancestor) return true;
        }
        return false;
    }

    private void Responsive()
    {
        // While reshaping is set, resize events are ignored entirely.
        if (reshaping) return;
        var isNarrow = ActualWidth < 825;
        // The navigation is rebuilt only when the 825-pixel threshold is crossed, not on every
        // resize.
        if (isNarrow != narrow)
        {
            narrow = isNarrow;
            SideColumn.Width = new GridLength(narrow ? 91 : 273);
            BrandWords.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            TubeWords.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            BuildNav();
        }
        // Outside narrow mode the cover grows one pixel per pixel of height above
        // NormalMinimumHeight, from 100 to 176: 40 pixels above the minimum gives 140.
        TrackCoverFrame.Width = TrackCoverFrame.Height = narrow ? 54 : Math.Clamp(100 + ActualHeight - NormalMinimumHeight, 100, 176);
        // Reads as full || (!compact && width < 845) || minimized: compact mode keeps the mini
        // spectrum however narrow the window is.
        MiniHost.Visibility = full || !compact && ActualWidth < 845 || WindowState == WindowState.Minimized
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Outside compact mode it takes 16% of the width within 92..370: a 1000-pixel window gives
        // 160.
        MiniHost.Width = compact ? 92 : Math.Clamp(ActualWidth * 0.16, 92, 370);
        Volume.Width = ActualWidth < 675 ? 58 : 89;
        UpdateNowSpectrumWidth();
        ScheduleTileLayout();
    }

    /// <summary>
    /// Counts whole cards per row and per column, each at least one, and caps the product at 180.
    /// If cardWidth + TileGap came to 220, a 900-pixel width would fit 4 columns.
    /// </summary>
    internal static int StationGridCapacity(double width, double height, int cardWidth, int cardHeight)
    {
        var columns = Math.Max(1, (int)(width / (cardWidth + TileGap)));
        var rows = Math.Max(1, (int)(height / (cardHeight + TileGap)));
        return Math.Clamp(columns * rows, 1, 180);
    }

    private void ScheduleTileLayout()
    {
        // layoutPending collapses bursts of size events into one queued pass; hidden panes and a
        // closing window schedule nothing.
        if (layoutPending || !LibraryPane.IsVisible || closing) return;
        layoutPending = true;
        // Loaded priority runs after the layout pass, so the host's actual sizes are current;
        // visibility and closing are checked again because they can change before the callback
        // runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            layoutPending = false;
            FrameworkElement host = ContinuousLibrary ? StationGrid : TileScroll;
            if (!LibraryPane.IsVisible || closing || host.ActualWidth < 1 || host.ActualHeight < 1) return;
            // The continuous grid leaves room for its vertical scrollbar.
            var width = Math.Max(1, host.ActualWidth - (ContinuousLibrary ? SystemParameters.VerticalScrollBarWidth : 1));
            var columns = Math.Max(1, (int)(width / (CardWidth + TileGap)));
            // Cards are widened so that the columns fill the row: the leftover width is shared out
            // instead of left as a gap on the right.
            fittedCardWidth = Math.Max(1, Math.Floor(width / columns) - TileGap);
            foreach (var card in visible) card.Frame.Width = fittedCardWidth;
            if (ContinuousLibrary)
            {
                if (columns == catalogColumns) return;
                // Converts the scroll offset to the index of the first visible station using the
                // old column count, so SetCatalogRows can keep the same stations in view after the
                // reflow.
                var first = (int)((CatalogScroll?.VerticalOffset ?? 0) / (CardHeight + TileGap)) * catalogColumns;
                catalogColumns = columns;
                SetCatalogRows(first);
                return;
            }
            var capacity = StationGridCapacity(width, TileScroll.ActualHeight, CardWidth, CardHeight);
            if (capacity == pageSize) return;
            // Keeps the first visible item on screen: page 3 of 36 starts at item 108, and with a
            // capacity of 48 integer division gives page 2, which starts at 96 and so still
            // contains it.
            pageIndex = pageIndex * pageSize / capacity;
            pageSize = capacity;
            RenderLibrary();
        }));
    }

    /// <summary>
    /// Unknown keys fall back to the application title.
    /// </summary>
    private string NameOf(string key) => key switch
    {
        "nl" => T("Nederlandse zenders", "Dutch stations"),
        "de" => T("Duitsland", "Germany"),
        "world" => T("Internationaal", "International"),
        "favs" => T("Favorieten", "Favourites"),
        "recent" => T("Laatst beluisterd", "Recently played"),
        "now" => T("Nu afspelen", "Now playing"),
        "eq" => "Equalizer",
        "playlist" => T("Afspeellijst", "Playlist"),
        "settings" => T("Instellingen", "Settings"),
        _ => "Weldebex (Audio)station"
    };

    /// <summary>
    /// The navigation is rebuilt from scratch on every call, with the active page drawn in accent
    /// colours. NL and DE are drawn as text in Segoe UI, the rest as icon-font glyphs; in narrow
    /// mode only the glyph is shown, and the tooltip still carries the name.
    /// </summary>
    private void BuildNav()
    {
        Nav.Children.Clear();
        (string Key, string Glyph)[] items =
        [
            ("nl", "NL"), ("de", "DE"), ("world", "\uE909"), ("favs", "\uE734"), ("recent", "\uE81C"),
            ("playlist", "\uE142"), ("now", "\uE995"), ("eq", "\uE9E9"), ("settings", "\uE713")
        ];
        foreach (var (key, glyph) in items)
        {
            var active = key == page;
            var button = new Button
            {
                Height = 34,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(10, 5, 10, 5),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = active ? Surface("ActiveSurface") : Brushes.Transparent,
                BorderBrush = active ? Accent : Brushes.Transparent
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var isText = key is "nl" or "de";
            content.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily(isText ? "Segoe UI" : "Segoe Fluent Icons"),
                Width = 20,
                FontSize = isText ? 12 : 16,
                FontWeight = isText ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = active ? AccentText : Muted
            });
            if (!narrow)
            {
                content.Children.Add(new TextBlock
                {
                    Text = NameOf(key),
                    Margin = new Thickness(10, 0, 0, 0),
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal
                });
            }
            button.Content = content;
            Tip(button, NameOf(key));
            button.Click += (_, _) => ShowPage(key, true);
            // Only the playlist button is passed to EnablePlaylistDrop.
            if (key == "playlist") EnablePlaylistDrop(button, null);
            Nav.Children.Add(button);
        }
    }

    /// <summary>
    /// The key is normalised through Profile.LibraryPage before use. Each navigation clears search,
    /// genre, sort and paging, so filters never carry over between pages. Leaving favourites turns
    /// reorder mode off.
    /// </summary>
    private void ShowPage(string key, bool persist = true)
    {
        key = Profile.LibraryPage(key);
        page = key;
        UpdateShuffleButton();
        if (key != "favs") arranging = false;
        CancelArtwork();
        if (persist)
        {
            P.Page = key;
            SaveSoon();
        }
        query = genre = order = "";
        pageIndex = 0;
        PageTitle.Text = NameOf(key);
        BuildNav();
        SettingsPane.Visibility = key == "settings" ? Visibility.Visible : Visibility.Collapsed;
        EqualizerPane.Visibility = key == "eq" ? Visibility.Visible : Visibility.Collapsed;
        PlaylistPane.Visibility = key == "playlist" ? Visibility.Visible : Visibility.Collapsed;
        NowPane.Visibility = key == "now" ? Visibility.Visible : Visibility.Collapsed;
        // Every key not named here counts as a library page.
        LibraryPane.Visibility = key is "now" or "eq" or "settings" or "playlist" ? Visibility.Collapsed : Visibility.Visible;
        if (key == "settings")
        {
            Subtitle.Text = T("Audio, taal en voorkeuren", "Audio, language and preferences");
            BuildSettings();
            return;
        }
        if (key == "now")
        {
            Subtitle.Text = T("Live radio en spectrum", "Live radio and spectrum");
            BuildNowControls();
            return;
        }
        if (key == "eq")
        {
            Subtitle.Text = T("10 frequentiebanden · 31 Hz – 16 kHz", "10 frequency bands · 31 Hz – 16 kHz");
            BuildEqualizer(null);
            return;
        }
        // The playlist page leaves Subtitle as it was.
        if (key == "playlist")
        {
            BuildPlaylist();
            return;
        }
        // Only library pages reach this point: filters first, since RenderLibrary reads query,
        // genre and order, then a layout pass to refit the tiles.
        BuildFilters();
        RenderLibrary();
        ScheduleTileLayout();
    }

    /// <summary>
    /// Recreates the filter row on every call; the search box is refilled from query so a rebuild
    /// (for example toggling reorder) keeps the typed text. Favourites get group controls, recent
    /// gets search only, and the catalogue pages get genre, sort and add-station controls.
    /// </summary>
    private void BuildFilters()
    {
        Filters.Children.Clear();
        search = new TextBox { Width = 218, Margin = new Thickness(0, 0, 8, 6), Text = query };
        Tip(search, T("Zoek op naam, website, genre of regio · Ctrl+F", "Search by name, website, genre or region · Ctrl+F"));
        search.TextChanged += (_, _) =>
        {
            // Each keystroke trims the text, returns to the first page and re-renders.
            query = search.Text.Trim();
            pageIndex = 0;
            RenderLibrary();
        };
        Filters.Children.Add(search);

        if (page == "favs")
        {
            var picker = Combo(P.Groups.Select(g => GroupName(g)), P.Groups.IndexOf(group));
            picker.Width = 150;
            picker.SelectionChanged += (_, _) =>
            {
                // A negative SelectedIndex means nothing is selected, so the group is left
                // unchanged.
                if (picker.SelectedIndex < 0) return;
                group = P.Groups[picker.SelectedIndex];
                P.GroupIndex = picker.SelectedIndex;
                pageIndex = 0;
                SaveSoon();
                RenderLibrary();
            };
            Filters.Children.Add(picker);
            Filters.Children.Add(ButtonFor(T("Groep toevoegen", "Add group"), () => EditGroup(false)));
            Filters.Children.Add(ButtonFor(T("Hernoemen", "Rename"), () => EditGroup(true)));
            // Toggling rebuilds this row so the button label switches between Reorder and Done,
            // then re-renders and refits, since CompactCards depends on arranging.
            var arrange = ButtonFor(arranging ? T("Klaar", "Done") : T("Schikken", "Reorder"), () =>
            {
                arranging = !arranging;
                BuildFilters();
                RenderLibrary();
                ScheduleTileLayout();
            });
            if (arranging) arrange.BorderBrush = Accent;
            Filters.Children.Add(arrange);
            return;
        }
        if (page == "recent") return;

        // Entry 0 is the empty key meaning no genre filter; it is labelled "All genres".
        string[] genres =
        [
            "", "chill", "dance", "trance", "techno", "drum and bass", "jazz", "blues", "rock", "pop", "classical",
            "news", "oldies", "lounge", "country", "bluegrass", "banjo", "americana", "folk"
        ];
        var category = Combo(genres.Select(g => g.Length == 0 ? T("Alle genres", "All genres") : GenreName(g)), 0);
        category.Width = 144;
        category.SelectionChanged += (_, _) =>
        {
            // Math.Max turns a cleared selection (-1) into the all-genres entry.
            genre = genres[Math.Max(0, category.SelectedIndex)];
            pageIndex = 0;
            RenderLibrary();
        };
        Filters.Children.Add(category);

        var sort = Combo(new[] { T("Aanbevolen", "Featured"), T("Naam A–Z", "Name A–Z"), T("Land en naam", "Country and name") }, 0);
        sort.SelectionChanged += (_, _) =>
        {
            // order holds the selected index as text: "0" featured, "1" name, "2" country and
            // name.
            order = sort.SelectedIndex.ToString();
            pageIndex = 0;
            RenderLibrary();
        };
        Filters.Children.Add(sort);
        Filters.Children.Add(ButtonFor(T("+ Zender", "+ Station"), () => EditStation(null)));
    }

    private string GenreName(string key) => key switch
    {
        "classical" => T("Klassiek", "Classical"),
        "news" => T("Nieuws", "News"),
        "chill" => "Chillout",
        _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key)
    };

    /// <summary>
    /// A blank or whitespace-only group name is shown as the default favourites label.
    /// </summary>
    private string GroupName(Group g) =>
        string.IsNullOrWhiteSpace(g.Name) ? T("Mijn favorieten", "My favourites") : g.Name;
}
