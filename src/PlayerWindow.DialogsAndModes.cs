/*
 * Implements the player window's dialogs and display modes: a guarded catalogue refresh, profile
 * backup import and export, a station editor, text prompt, sleep timer and alarm dialogs built on
 * one shared dialog builder, and the three layout modes (visualizer overlay, compact mini-player,
 * borderless window-full). The mode methods share the full, compact and windowFull flags and call
 * each other to leave one mode before entering another. Leaving first matters because
 * ToggleCompact and SetWindowFull both save to priorWindowState. The seek timeline setup turns
 * slider drags on a local file into one seek at release and sends other slider changes through
 * immediately.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using FileDialogs = Microsoft.Win32;
using Forms = System.Windows.Forms;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace Weldebex.Radio;

public partial class PlayerWindow : Window
{
    /// <summary>
    /// Reloads the catalogue through the store, re-reads all stations, and re-points the current
    /// selection at the fresh object with the same Id. When announce is true, the result is
    /// reported in a message box.
    /// </summary>
    async Task Refresh(bool announce)
    {
        // A call made while a refresh is still pending returns at once and is not queued. The
        // finally block clears the flag on every exit path.
        if (refreshing) return; refreshing = true;
        // A cancellation caused by the window's lifetime token is swallowed silently. Any other
        // exception is logged and, when announcing, its message is shown.
        try
        {
            // RefreshAsync throws InvalidDataException when every mirror failed or came back
            // empty; that is the unavailable case, announced below like an empty result.
            int loaded;
            try { loaded = await store.RefreshAsync(lifetime.Token); }
            catch (InvalidDataException ex) { Log.Write(ex); loaded = 0; }
            // The await may finish after the window has started shutting down, so no UI state is
            // touched then.
            if (lifetime.IsCancellationRequested) return;
            stations = store.All();
            // If the selected Id is no longer in the catalogue, the old Station object is kept
            // rather than clearing the selection.
            if (selected is not null) selected = stations.FirstOrDefault(s => s.Id == selected.Id) ?? selected;
            // A positive count is formatted with N0, so 1234 shows as "1,234" in an English
            // culture. A count of zero shows the unavailable text, the same as the
            // InvalidDataException case.
            UpdateArt(); RenderLibrary(); if (announce) System.Windows.MessageBox.Show(this, loaded > 0 ? T($"{loaded:N0} catalogusitems opgehaald.", $"Loaded {loaded:N0} directory entries.") : T("De catalogusdienst is tijdelijk niet bereikbaar.", "The directory service is temporarily unavailable."), "Weldebex (Audio)station");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { Log.Write(ex); if (announce) System.Windows.MessageBox.Show(this, ex.Message, "Weldebex (Audio)station"); }
        finally { refreshing = false; }
    }

    /// <summary>
    /// With import true, the store loads a chosen JSON profile and every setting is re-applied from
    /// it. With import false, the current profile is written to a chosen file. Any failure in
    /// either direction is logged and reported with a single generic message.
    /// </summary>
    void Backup(bool import)
    {
        try
        {
            if (import)
            {
                var dialog = new FileDialogs.OpenFileDialog { Filter = "Weldebex (Audio)station JSON|*.json", CheckFileExists = true };
                if (dialog.ShowDialog(this) != true) return;
                store.Import(dialog.FileName);
                stations = store.All();
                // Clamping keeps a stored index that is out of range inside the imported group
                // list, e.g. index 5 with 3 groups selects index 2.
                group = P.Groups[Math.Clamp(P.GroupIndex, 0, P.Groups.Count - 1)];
                // A running local playlist is stopped, and the selection is rebuilt from the
                // imported Last and LastPlaylist values.
                if (playingPlaylist is not null)
                {
                    audio.Stop();
                    playingPlaylist = null;
                    localPath = null;
                    selected = stations.FirstOrDefault(station => station.Id == P.Last);
                    // Playback resumes only when ResumePlaylist is set and a playlist with the
                    // stored Id exists. Its own TrackIndex picks the track.
                    if (P.ResumePlaylist && P.Playlists.FirstOrDefault(tab => tab.Id == P.LastPlaylist) is { } restored)
                        SelectLocal(restored, restored.Tracks[restored.TrackIndex]);
                    UpdateArt();
                    UpdateCards();
                }
                // Volume, sound, theme, language and page all come from the imported profile, so
                // they are applied only after the import succeeded.
                Volume.Value = P.Volume; ApplySound(); ApplyTheme(); Localize(); ShowPage(P.Page, false);
            }
            else
            {
                var dialog = new FileDialogs.SaveFileDialog { Filter = "Weldebex (Audio)station JSON|*.json", FileName = "Weldebex-Audiostation-profile.json" };
                // When RememberLocalPlayback returns true, SaveSoon is called before Export writes
                // the file.
                if (dialog.ShowDialog(this) == true) { if (RememberLocalPlayback()) SaveSoon(); store.Export(dialog.FileName); }
            }
        }
        catch (Exception ex) { Log.Write(ex); System.Windows.MessageBox.Show(this, T("De back-up kon niet worden verwerkt.", "The backup could not be processed."), "Weldebex (Audio)station"); }
    }

    /// <summary>
    /// Opens a modal station form. The StationEditorState object owns the input fields and the logo
    /// path, and its Save handler decides the dialog result.
    /// </summary>
    void EditStation(Station? existing)
    {
        var dialog = Dialog(existing is null ? T("Zender toevoegen", "Add station") : T("Zender bewerken", "Edit station"), out var panel, 545);
        var editor = new StationEditorState { panel = panel, owner = this, dialog = dialog, existing = existing, logo = existing?.Logo ?? "" };
        editor.name = editor.AddField(T("Naam", "Name"), existing?.Name ?? "", 140);
        // The first stored stream fills the main URL and the second fills the alternate. An empty
        // string is used when a stream is absent.
        editor.url = editor.AddField(T("Stream-URL", "Stream URL"), existing?.Streams.FirstOrDefault() ?? "", 1200);
        editor.alt = editor.AddField(T("Alternatieve stream-URL", "Alternate stream URL"), existing?.Streams.Skip(1).FirstOrDefault() ?? "", 1200);
        editor.tags = editor.AddField(T("Genres", "Genres"), existing?.Tags ?? "", 220);
        editor.region = editor.AddField(T("Regio", "Region"), existing?.Region ?? "", 160);
        // A station without a country defaults to "NL", except on the "world" page, where it
        // starts blank.
        editor.country = editor.AddField(T("Landcode · bijvoorbeeld NL of US", "Country code · e.g. NL or US"), existing?.Country ?? (page == "world" ? "" : "NL"), 2);
        panel.Children.Add(ButtonFor(T("Lokaal logo kiezen", "Choose local artwork"), editor.ChooseLogo));
        // The dialog stays open until the name and stream URLs are valid.
        var save = ButtonFor(T("Opslaan", "Save"), editor.SaveStation); save.IsDefault = true; panel.Children.Add(save);
        // Stations are reloaded only after a confirmed save. The selection is refreshed only when
        // the edited station is the selected one. Adding a station while nothing is selected makes
        // both Ids null, and the null check stops that case from counting as a match.
        if (dialog.ShowDialog() == true) { stations = store.All(); if (selected?.Id == existing?.Id && selected is not null) { selected = stations.FirstOrDefault(s => s.Id == selected.Id); UpdateArt(); Tick(true); } RenderLibrary(); }
    }

    /// <summary>
    /// Builds an owned, centred, fixed-width modal whose height follows its content. Height is
    /// capped at the work area minus 40, but never below 420: a 1040 work area caps at 1000, and a
    /// 400 one caps at 420. The owner's resources are merged so named styles resolve, and the
    /// ScrollViewer lets tall forms scroll.
    /// </summary>
    Window Dialog(string title, out StackPanel panel, double width = 420)
    {
        var dialog = new Window { Title = title, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, Width = width, SizeToContent = SizeToContent.Height, MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height - 40), ResizeMode = ResizeMode.NoResize, Background = this.Background, Foreground = this.Foreground, ShowInTaskbar = false };
        dialog.Resources.MergedDictionaries.Add(Resources);
        panel = new StackPanel { Margin = new(19) };
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return dialog;
    }
    /// <summary>
    /// Returns the entered text when Save (or Enter, through IsDefault) sets DialogResult. Closing
    /// the dialog any other way returns null. The text is focused and fully selected on load so it
    /// can be overwritten by typing.
    /// </summary>
    string? Prompt(string title, string caption, string initial)
    {
        var dialog = Dialog(title, out var panel);
        panel.Children.Add(Label(caption, 14, Muted));
        var input = new TextBox { Text = initial, MaxLength = 120, Margin = new(0, 7, 0, 9) };
        panel.Children.Add(input);
        var save = ButtonFor(T("Opslaan", "Save"), () => dialog.DialogResult = true);
        save.IsDefault = true;
        panel.Children.Add(save);
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return dialog.ShowDialog() == true ? input.Text : null;
    }
    /// <summary>
    /// Every choice sets sleepUntil relative to DateTime.Now when clicked and closes the dialog.
    /// The caption shows the current stop time when a timer is already set.
    /// </summary>
    void ConfigureSleep()
    {
        var dialog = Dialog(T("Slaaptimer", "Sleep timer"), out var panel);
        panel.Children.Add(Label(sleepUntil is { } until ? T($"Stopt om {until:t}", $"Stops at {until:t}") : T("Stop de radio na dit aantal minuten.", "Stop the radio after this many minutes."), 14, Muted));
        var row = new WrapPanel { Margin = new(0, 9, 0, 0) };
        int[] durations = { 15, 30, 45, 60, 90 };
        // Each lambda gets its own copy of the foreach variable, so each button sets its own
        // duration.
        foreach (var minutes in durations) row.Children.Add(ButtonFor($"{minutes} min", () => { sleepUntil = DateTime.Now.AddMinutes(minutes); dialog.Close(); }));
        panel.Children.Add(row);
        var input = new TextBox { Text = "45", MaxLength = 4, Margin = new(0, 0, 0, 6) };
        panel.Children.Add(input);
        // Valid custom input runs from 1 minute up to one day (1440). Anything else shows a
        // message and leaves the dialog open.
        panel.Children.Add(ButtonFor(T("Eigen tijd instellen", "Set custom time"), () => { if (int.TryParse(input.Text, out var minutes) && minutes is > 0 and <= 1440) { sleepUntil = DateTime.Now.AddMinutes(minutes); dialog.Close(); } else System.Windows.MessageBox.Show(dialog, T("Gebruik 1 tot 1440 minuten.", "Enter 1 to 1440 minutes."), "Weldebex (Audio)station"); }));
        panel.Children.Add(ButtonFor(T("Timer uitschakelen", "Disable timer"), () => { sleepUntil = null; dialog.Close(); }));
        dialog.ShowDialog();
    }
    /// <summary>
    /// Lets the user pick a station and a HH:mm time for a one-shot alarm stored in alarmAt and
    /// alarmStation, or clear both.
    /// </summary>
    void ConfigureAlarm()
    {
        var dialog = Dialog(T("Radioalarm", "Radio alarm"), out var panel);
        panel.Children.Add(Label(alarmAt is { } alarm ? $"{alarm:g} · {alarmStation?.Name}" : T("Speelt op het volgende gekozen tijdstip terwijl de app open is.", "Plays at the next selected time while the app is running."), 14, Muted));
        // Candidates are the group's stations in order, then the selection, then the first 34
        // catalogue stations. DistinctBy keeps the first occurrence of each Id, so group order
        // wins.
        var options = OrderedIds(group.Ids).Concat(selected is null ? [] : [selected]).Concat(stations.Take(34)).DistinctBy(x => x.Id).ToArray();
        // The picker starts on the selected station, or on the first entry when the selection is
        // absent from the list.
        var picker = Combo(options.Select(s => s.Name), Math.Max(0, Array.FindIndex(options, s => s.Id == selected?.Id)));
        var time = new TextBox { Text = "07:00", MaxLength = 5, Margin = new(0, 4, 0, 8) };
        panel.Children.Add(picker); panel.Children.Add(time);
        panel.Children.Add(ButtonFor(T("Alarm instellen", "Set alarm"), () => {
            if (picker.SelectedIndex < 0 || !TimeOnly.TryParseExact(time.Text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) { System.Windows.MessageBox.Show(dialog, T("Kies een zender en voer een tijd in als 07:00.", "Choose a station and enter a time like 07:00."), "Weldebex (Audio)station"); return; }
            // The alarm is placed on the next occurrence of that time. At 08:15, an entry of 07:00
            // becomes tomorrow 07:00, and a time equal to now also rolls over to the next day.
            var next = DateOnly.FromDateTime(DateTime.Now).ToDateTime(at); alarmAt = next <= DateTime.Now ? next.AddDays(1) : next; alarmStation = options[picker.SelectedIndex]; dialog.Close();
        }));
        panel.Children.Add(ButtonFor(T("Alarm uitschakelen", "Disable alarm"), () => { alarmAt = null; alarmStation = null; dialog.Close(); }));
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds or tears down the visualizer overlay in FullHost, leaving compact mode first.
    /// visualizerExpandedWindow records whether this call switched window-full on, so exiting only
    /// undoes window-full that it started itself.
    /// </summary>
    void ToggleFull()
    {
        if (compact) ToggleCompact();
        if (!full)
        {
            full = true;
            visualizerExpandedWindow = !windowFull;
            SetWindowFull(true);
            Side.Visibility = Main.Visibility = Footer.Visibility = Visibility.Collapsed;
            var fullGrid = CreateFullscreenSpectrumLayout();
            fullGrid.Background = Surface("Backdrop");
            // The frame and the spectrum share one margin so the border lines up with the drawing.
            // The frame and logo are not hit-testable, so clicks reach the spectrum underneath.
            var fullSpectrumMargin = new Thickness(0, 81, 0, 83);
            var frame = new Border { Margin = fullSpectrumMargin, Background = Surface("InsetSurface"), BorderThickness = new(1), BorderBrush = Line, CornerRadius = new(18), IsHitTestVisible = false };
            Grid.SetColumn(frame, 1);
            fullGrid.Children.Add(frame);
            var spectrum = new Spectrum(audio, () => P, false) { Margin = fullSpectrumMargin };
            Grid.SetColumn(spectrum, 1);
            ConfigureSpectrumInput(spectrum);
            if (AccentText is SolidColorBrush accent) spectrum.SetAccent(accent.Color);
            fullGrid.Children.Add(spectrum);
            // The logo's source and visibility are copied once when the overlay opens and do not
            // follow later changes.
            var logo = new Image { Source = NowLogo.Source, Width = 127, Height = 127, Visibility = CircularLogo.Visibility, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            Grid.SetColumn(logo, 1);
            fullGrid.Children.Add(logo);
            var header = Label(selected?.Name ?? "Weldebex (Audio)station", 33, AccentText); header.Margin = new(34, 27, 94, 0); header.VerticalAlignment = VerticalAlignment.Top; Grid.SetColumnSpan(header, 3); fullGrid.Children.Add(header);
            var close = ButtonFor(T("Sluiten · F11", "Close · F11"), () => ToggleFull()); close.HorizontalAlignment = HorizontalAlignment.Right; close.VerticalAlignment = VerticalAlignment.Top; close.Margin = new(25); Grid.SetColumnSpan(close, 3); fullGrid.Children.Add(close);
            var players = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(20) };
            Grid.SetColumnSpan(players, 3);
            // The selector is kept in fullscreenModes while the overlay exists, and the field is
            // nulled on exit.
            fullscreenModes = ModeSelector();
            players.Children.Add(fullscreenModes);
            players.Children.Add(ButtonFor(T("Afspelen / pauzeren", "Play / pause"), TogglePlay));
            // The header is a local label, so it is updated by hand after each Step.
            players.Children.Add(ButtonFor(T("Vorige favoriet", "Previous favourite"), () => { Step(-1); header.Text = selected?.Name ?? "Weldebex (Audio)station"; }));
            players.Children.Add(ButtonFor(T("Volgende favoriet", "Next favourite"), () => { Step(1); header.Text = selected?.Name ?? "Weldebex (Audio)station"; }));
            fullGrid.Children.Add(players);
            FullHost.Content = fullGrid;
            FullHost.Visibility = Visibility.Visible;
            UpdateSpectrumTips();
        }
        else
        {
            full = false;
            FullHost.Visibility = Visibility.Collapsed;
            // Clearing Content drops the overlay grid together with its Spectrum instance.
            FullHost.Content = null;
            fullscreenModes = null;
            Side.Visibility = Main.Visibility = Footer.Visibility = Visibility.Visible;
            if (visualizerExpandedWindow) SetWindowFull(false);
            Responsive();
        }
    }
    /// <summary>
    /// Takes FullscreenSpectrumFraction of the window width, no wider than the available pane and
    /// never negative. For a 1600-wide window and a 900-wide pane, the result is the smaller of
    /// 1600 × the fraction and 900.
    /// </summary>
    internal static double FullscreenSpectrumWidth(double windowWidth, double availableWidth) =>
        Math.Max(0, Math.Min(windowWidth * FullscreenSpectrumFraction, availableWidth));
    /// <summary>
    /// Builds three star columns in the ratio 0.2 : fraction : 0.2, so the middle spectrum column
    /// gets fraction / (fraction + 0.4) of the width.
    /// </summary>
    internal static Grid CreateFullscreenSpectrumLayout()
    {
        var layout = new Grid();
        double flankingWidth = 0.2;
        foreach (var width in new[] { flankingWidth, FullscreenSpectrumFraction, flankingWidth })
            layout.ColumnDefinitions.Add(new() { Width = new(width, GridUnitType.Star) });
        return layout;
    }
    void UpdateNowSpectrumWidth()
    {
        // The centred width is applied only when the layout has been measured. Before that,
        // ActualWidth is 0, and NaN makes the frame stretch automatically.
        bool cover = (windowFull || WindowState == WindowState.Maximized) && Root.ActualWidth > 0 && NowPane.ActualWidth > 0;
        SpectrumFrame.HorizontalAlignment = cover ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        SpectrumFrame.Width = cover ? FullscreenSpectrumWidth(Root.ActualWidth, NowPane.ActualWidth) : double.NaN;
    }
    /// <summary>
    /// Switches between the mini-player and the full layout. The overlay and window-full are closed
    /// first, so priorWindowState saved here holds the ordinary window state, because SetWindowFull
    /// also writes that field. reshaping stays raised until every size change is made, and only
    /// then do SyncSeekTimeline and Responsive run.
    /// </summary>
    void ToggleCompact()
    {
        if (full) ToggleFull();
        if (windowFull) SetWindowFull(false);
        reshaping = true;
        if (!compact)
        {
            // RestoreBounds is read before forcing Normal, so a maximized window keeps its
            // unmaximized size for the way back.
            priorWindowState = WindowState; priorBounds = RestoreBounds; WindowState = WindowState.Normal;
            MinHeight = 118; MinWidth = 475; ResizeMode = ResizeMode.CanMinimize;
            // With row 0 at zero height, only the footer row remains inside the 118-pixel window.
            Side.Visibility = Main.Visibility = Visibility.Collapsed; Root.RowDefinitions[0].Height = new GridLength(0); Height = 118; Width = 570;
            compact = true; Topmost = P.AlwaysOnTop;
            // The tag "restore" is how the exit branch finds this button again to remove it.
            var restore = new Button { Content = "\uE73F", Style = (Style)Resources["Round"], Tag = "restore", Margin = new(6, 0, 0, 0) };
            restore.Click += (_, _) => ToggleCompact();
            Tip(restore, T("Volledige speler herstellen", "Restore full player"));
            FooterControls.Children.Add(restore);
        }
        else
        {
            // Restored size never goes below the normal minimums. Position is restored only when
            // the saved top-left is not left of or above the virtual screen origin.
            compact = false; Topmost = false; MinHeight = NormalMinimumHeight; MinWidth = 540; ResizeMode = ResizeMode.CanResize; Height = Math.Max(MinHeight, priorBounds.Height); Width = Math.Max(MinWidth, priorBounds.Width);
            if (priorBounds.Left >= SystemParameters.VirtualScreenLeft && priorBounds.Top >= SystemParameters.VirtualScreenTop) { Left = priorBounds.Left; Top = priorBounds.Top; }
            // The window state is applied last, after size and position, so a maximized window
            // returns maximized with its old normal bounds.
            Side.Visibility = Main.Visibility = Visibility.Visible; Root.RowDefinitions[0].Height = new(1, GridUnitType.Star); WindowState = priorWindowState;
            var restore = FooterControls.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "restore")); if (restore is not null) FooterControls.Children.Remove(restore);
        }
        reshaping = false; SyncSeekTimeline(); Responsive();
    }
    void UpdateFullscreenButton()
    {
        FullButton.Content = windowFull ? "\uE73F" : "\uE740";
        Tip(FullButton, windowFull
            ? T("Schermvullend sluiten · F11", "Exit fullscreen · F11")
            : T("Schermvullend · F11", "Fullscreen · F11"));
    }
    /// <summary>
    /// While the visualizer overlay is open, this key only closes it.
    /// </summary>
    void ToggleWindowFull()
    {
        if (full) { ToggleFull(); return; }
        if (compact) ToggleCompact();
        SetWindowFull(!windowFull);
    }
    void SetWindowFull(bool enable)
    {
        // A repeated request returns here, so priorWindowStyle and priorWindowState are not
        // overwritten with the borderless values.
        if (windowFull == enable) return;
        windowFull = enable;
        if (enable)
        {
            priorWindowStyle = WindowStyle; priorWindowState = WindowState;
            // The window is dropped to Normal before the style changes, so the later maximize is
            // applied with the borderless style in place.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            // Restoring follows the same Normal → style → state order in reverse.
            WindowState = WindowState.Normal;
            WindowStyle = priorWindowStyle;
            WindowState = priorWindowState;
        }
        UpdateFullscreenButton(); Responsive();
    }
    /// <summary>
    /// Hooks the seek slider events once. Per-frame drawing is subscribed only while the panel is
    /// visible, and removing before adding keeps at most one subscription.
    /// </summary>
    void InitializeSeekTimeline()
    {
        SeekPanel.IsVisibleChanged += (_, _) =>
        {
            CompositionTarget.Rendering -= DrawSeekPosition;
            if (SeekPanel.IsVisible) CompositionTarget.Rendering += DrawSeekPosition;
        };
        SeekSlider.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Only local files can be sought. The dragged path is remembered so a track change
            // during the drag can be detected on release.
            if (localPath is null) return;
            seekDragPath = localPath;
            SeekSlider.Focus();
            SeekSlider.CaptureMouse();
            PreviewSeek(e.GetPosition(SeekSlider).X);
            // Marking the event handled stops the slider's own click handling. Mouse capture keeps
            // move events coming when the pointer leaves the slider.
            e.Handled = true;
        };
        SeekSlider.PreviewMouseMove += (_, e) => { if (seekDragPath is not null && e.LeftButton == MouseButtonState.Pressed) PreviewSeek(e.GetPosition(SeekSlider).X); };
        SeekSlider.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (seekDragPath is not { } draggedPath) return;
            PreviewSeek(e.GetPosition(SeekSlider).X);
            seekDragPath = null;
            SeekSlider.ReleaseMouseCapture();
            // The seek happens only if the same file, compared with PathComparer, is still the
            // current one.
            if (LocalPlaylist.PathComparer.Equals(draggedPath, localPath)) audio.SeekFile(draggedPath, SeekSlider.Value);
            e.Handled = true;
        };
        // Losing capture ends the drag without seeking.
        SeekSlider.LostMouseCapture += (_, _) => seekDragPath = null;
        // Non-drag changes such as the keyboard seek at once. Changes during a drag or while
        // synchronizingSeek is set do not, because drags seek on release.
        SeekSlider.ValueChanged += (_, _) => { if (!synchronizingSeek && seekDragPath is null && localPath is { } path) audio.SeekFile(path, SeekSlider.Value); };
    }
}
