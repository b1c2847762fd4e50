/*
 * Runs the playlist page of the player window: the tab strip, the toolbar, the track rows, the
 * favourite playlist cards, m3u/m3u8 import and export, track editing and the start of local
 * playback. Each user action changes a PlaylistTab held in P.Playlists (Tracks, TrackIndex,
 * IsOpen, HasSavedName, ShuffleEnabled), then calls SaveSoon and redraws through BuildPlaylist,
 * RefreshPlaylistRows or UpdateCards. The queuedTrack pair of playlist and index is shared state
 * that every removal, reorder or close has to keep pointing at the same file. Playback goes
 * through PlayLocalAt or PlayNextShuffled to PlayTrack, and PlayTrack calls SelectLocal to set
 * playingPlaylist, localPath and selected.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace Weldebex.Radio;

public partial class PlayerWindow : Window
{
    /// <summary>
    /// Rebuilds the tab strip and toolbar from scratch, so it is called again whenever a tab name
    /// or favourite state changes; clearing PlaylistButtons first keeps repeated calls from
    /// stacking duplicate buttons.
    /// </summary>
    void BuildPlaylist()
    {
        Tip(NewPlaylistTab, T("Nieuw afspeellijsttabblad", "New playlist tab"));
        BuildPlaylistTabs();
        PlaylistButtons.Children.Clear();
        PlaylistButtons.Children.Add(ButtonFor(T("Bestanden toevoegen", "Add files"),
            () => AddMusic()));
        PlaylistButtons.Children.Add(ButtonFor(T("Afspeellijst openen", "Open playlist"),
            () => OpenPlaylist()));
        PlaylistButtons.Children.Add(ButtonFor(T("Opslaan als…", "Save as…"),
            () => SavePlaylist()));
        // Play starts at the selected row, and falls back to the tab's remembered TrackIndex when
        // no row is selected (SelectedIndex is -1).
        PlaylistButtons.Children.Add(ButtonFor(T("Afspelen", "Play"), () =>
            StartPlaylist(CurrentPlaylist,
                LocalFiles.SelectedIndex >= 0 ? LocalFiles.SelectedIndex : CurrentPlaylist.TrackIndex)));
        PlaylistButtons.Children.Add(ButtonFor(T("Verwijderen", "Remove"),
            () => RemoveMusic()));
        var moveUp = ButtonFor("↑", () => MoveMusic(-1));
        Tip(moveUp, T("Omhoog verplaatsen", "Move up"));
        var moveDown = ButtonFor("↓", () => MoveMusic(1));
        Tip(moveDown, T("Omlaag verplaatsen", "Move down"));
        PlaylistButtons.Children.Add(moveUp);
        PlaylistButtons.Children.Add(moveDown);
        // The favourite label depends on whether the current tab's Id is in group.PlaylistIds; the
        // button is also kept in playlistFavoriteButton so RefreshPlaylistRows can enable or
        // disable it later.
        bool isFavorite = group.PlaylistIds.Contains(CurrentPlaylist.Id);
        var favoriteButton = playlistFavoriteButton = ButtonFor(
            isFavorite ? T("★ Afspeellijst in favorieten", "★ Playlist in favourites")
                       : T("☆ Hele afspeellijst bewaren", "☆ Save entire playlist"),
            () =>
        {
            // The toolbar is rebuilt only when the toggle reports a change, so the star label
            // flips; a blank name prompt or an empty tab returns false and leaves the toolbar as
            // it was.
            if (TogglePlaylistFavorite(CurrentPlaylist))
                BuildPlaylist();
        });
        favoriteButton.Foreground = Surface("GoldText");
        Tip(favoriteButton, T("Afspeellijst toevoegen aan of verwijderen uit favorieten",
            "Add playlist to or remove it from favourites"));
        PlaylistButtons.Children.Add(favoriteButton);
        RefreshPlaylistRows(CurrentPlaylist.TrackIndex);
    }

    /// <summary>
    /// Adds one button per open tab in P.Playlists order; tabs that are closed but kept for
    /// favourite groups are skipped.
    /// </summary>
    void BuildPlaylistTabs()
    {
        PlaylistTabs.Children.Clear();
        foreach (PlaylistTab tab in P.Playlists.Where(playlist => playlist.IsOpen))
        {
            string name = PlaylistName(tab);
            var label = Label(name, 13);
            // Long names are cut with an ellipsis at 155 pixels, and the tooltip set below still
            // shows the full name.
            label.MaxWidth = 155;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            Button button = ButtonFor(name,
                () => OpenPlaylistTab(tab));
            button.Content = label;
            button.Margin = new Thickness(0, 0, 5, 0);
            if (tab.Id == P.SelectedPlaylist)
            {
                button.BorderBrush = Accent;
                label.Foreground = AccentText;
                // BringIntoView waits for Loaded because the new button has no layout until it is
                // in the visual tree.
                button.Loaded += delegate { button.BringIntoView(); };
            }
            Tip(button, name);
            EnablePlaylistDrop(button, tab);
            var menu = new ContextMenu();
            var rename = new MenuItem { Header = T("Naam wijzigen", "Rename") };
            rename.Click += delegate
            {
                string value = Prompt(T("Afspeellijst hernoemen", "Rename playlist"),
                    T("Naam", "Name"), PlaylistName(tab));
                // A blank or whitespace answer leaves the name unchanged; a real answer is trimmed
                // and marked as user-chosen.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    tab.Name = value.Trim();
                    // HasSavedName tells TogglePlaylistFavorite to skip its name prompt and
                    // SavePlaylist to keep this name instead of taking the file name.
                    tab.HasSavedName = true;
                    SaveSoon();
                    BuildPlaylist();
                }
            };
            var close = new MenuItem { Header = T("Tabblad sluiten", "Close tab") };
            close.Click += delegate { ClosePlaylistTab(tab); };
            menu.Items.Add(rename);
            menu.Items.Add(close);
            button.ContextMenu = menu;
            PlaylistTabs.Children.Add(button);
        }
    }

    /// <summary>
    /// With no name given, picks the first free numbered name, compared case-insensitively against
    /// every tab including closed ones; with "Playlist" and "Playlist 2" taken, the loop tries
    /// "Playlist 2" and then settles on "Playlist 3".
    /// </summary>
    void NewPlaylist(string name = null, List<string> tracks = null, bool named = false)
    {
        if (name == null)
        {
            string baseName = T("Afspeellijst", "Playlist");
            var names = P.Playlists.Select(PlaylistName).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            name = baseName;
            int number = 2;
            while (names.Contains(name))
            {
                name = $"{baseName} {number}";
                number++;
            }
        }
        OpenPlaylistTab(new PlaylistTab
        {
            Name = name,
            Tracks = tracks ?? new List<string>(),
            HasSavedName = named
        });
    }

    /// <summary>
    /// The Contains check lets an existing closed tab, such as one opened from a favourite card, be
    /// reopened without being added twice.
    /// </summary>
    void OpenPlaylistTab(PlaylistTab tab)
    {
        if (!P.Playlists.Contains(tab))
            P.Playlists.Add(tab);
        tab.IsOpen = true;
        P.SelectedPlaylist = tab.Id;
        // Compact mode is left first so the playlist page can be seen; ShowPage is used when
        // switching pages, and otherwise only the page contents are rebuilt.
        if (compact)
            ToggleCompact();
        if (page != "playlist")
            ShowPage("playlist", true);
        else
            BuildPlaylist();
        SaveSoon();
    }

    void ClosePlaylistTab(PlaylistTab tab)
    {
        // A queued track in this tab is dropped because its index would refer to a list that is no
        // longer open.
        if (queuedTrack?.Playlist == tab)
            queuedTrack = null;
        if (tab == playingPlaylist)
            StopLocalSelection();
        // A tab referenced by any group stays in P.Playlists, only hidden, so its favourite card
        // can still open it; any other tab is discarded.
        if (P.Groups.Any(folder => folder.PlaylistIds.Contains(tab.Id)))
            tab.IsOpen = false;
        else
            P.Playlists.Remove(tab);
        // At least one open tab must remain, and this also keeps the First call below from finding
        // no match.
        if (P.Playlists.All(playlist => !playlist.IsOpen))
            P.Playlists.Add(new PlaylistTab());
        if (tab.Id == P.SelectedPlaylist)
            P.SelectedPlaylist = P.Playlists.First(playlist => playlist.IsOpen).Id;
        SaveSoon();
        BuildPlaylist();
        UpdateCards();
    }

    /// <summary>
    /// Returns true when something changed. Removal happens only for a favourite that is named or
    /// empty; a favourite with tracks but no saved name goes on to the name prompt, gets named and
    /// stays a favourite. An empty tab that is not a favourite returns false.
    /// </summary>
    bool TogglePlaylistFavorite(PlaylistTab tab)
    {
        var ids = group.PlaylistIds;
        if (ids.Contains(tab.Id) && (tab.HasSavedName || tab.Tracks.Count == 0))
        {
            RemovePlaylistFavorite(tab);
            return true;
        }
        if (tab.Tracks.Count == 0)
            return false;
        if (!tab.HasSavedName)
        {
            string value = Prompt(T("Afspeellijst als favoriet bewaren", "Save playlist to favourites"),
                T("Naam voor de hele afspeellijst", "Name for the entire playlist"), PlaylistName(tab));
            if (string.IsNullOrWhiteSpace(value))
                return false;
            tab.Name = value.Trim();
            tab.HasSavedName = true;
        }
        if (!ids.Contains(tab.Id))
            ids.Add(tab.Id);
        SaveSoon();
        return true;
    }

    /// <summary>
    /// The tab is dropped from P.Playlists only when it is closed and no group refers to it, so it
    /// does not linger with nothing pointing at it.
    /// </summary>
    void RemovePlaylistFavorite(PlaylistTab tab)
    {
        group.PlaylistIds.Remove(tab.Id);
        if (!tab.IsOpen && !P.Groups.Any(folder => folder.PlaylistIds.Contains(tab.Id)))
            P.Playlists.Remove(tab);
        SaveSoon();
    }

    /// <summary>
    /// Cards are built only on the "favs" page, but the list is cleared on every call, so on other
    /// pages the strip collapses. Ids in P.Playlists must be unique, because ToDictionary throws on
    /// a duplicate key; group ids with no matching tab are skipped.
    /// </summary>
    void RenderFavoritePlaylists()
    {
        FavoritePlaylistCards.Children.Clear();
        if (page == "favs")
        {
            var tabs = P.Playlists.ToDictionary(tab => tab.Id);
            foreach (Guid id in group.PlaylistIds)
            {
                if (!tabs.TryGetValue(id, out var tab))
                    continue;
                string name = PlaylistName(tab);
                // The search query filters by a case-insensitive substring of the playlist name.
                if (query.Length > 0 && !name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                    continue;
                var button = ButtonFor(name, () =>
                {
                    OpenPlaylistTab(tab);
                    // If the tab's current track has a stored position it resumes there; otherwise
                    // StartPlaylist begins from the first track, or from the shuffle order when
                    // shuffle is on.
                    if (tab.Tracks.Count > 0 &&
                        tab.PlaybackPositions.ContainsKey(tab.Tracks[tab.TrackIndex]))
                        PlayLocalAt(tab.TrackIndex, playlist: tab);
                    else
                        StartPlaylist(tab, 0);
                });
                var card = new StackPanel { Orientation = Orientation.Horizontal };
                card.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(52, 39, 19)),
                    CornerRadius = new CornerRadius(8),
                    Width = 38,
                    Height = 38,
                    Margin = new Thickness(0, 0, 9, 0),
                    Child = new TextBlock
                    {
                        Text = "☆",
                        FontSize = 28,
                        Foreground = PlaylistGold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
                var label = Label(name, 13);
                label.MaxWidth = 165;
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                card.Children.Add(new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        label,
                        Label($"{tab.Tracks.Count:N0} {T("nummers", "tracks")}", 11, Muted)
                    }
                });
                button.Content = card;
                button.Padding = new Thickness(7, 5, 11, 5);
                Tip(button, name + " · " + $"{tab.Tracks.Count:N0} {T("nummers", "tracks")}");
                var menu = new ContextMenu();
                var remove = new MenuItem { Header = T("Uit favorieten verwijderen", "Remove from favourites") };
                remove.Click += delegate
                {
                    RemovePlaylistFavorite(tab);
                    RenderFavoritePlaylists();
                };
                menu.Items.Add(remove);
                button.ContextMenu = menu;
                FavoritePlaylistCards.Children.Add(button);
            }
        }
        FavoritePlaylistStrip.Visibility = FavoritePlaylistCards.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing off the playlist page. Each row shows a two-digit number (index 0 becomes "01",
    /// index 9 becomes "10") or "▶" for the playing track, then the file name and the extension
    /// uppercased without its dot ("a.mp3" gives "MP3").
    /// </summary>
    void RefreshPlaylistRows(int selectedIndex)
    {
        if (page != "playlist")
            return;
        PlaylistTab tab = CurrentPlaylist;
        LocalFiles.ItemsSource = tab.Tracks
            .Select((file, index) => new PlaylistRow(tab == playingPlaylist && index == tab.TrackIndex ? "▶" : $"{index + 1:00}",
                Path.GetFileNameWithoutExtension(file),
                Path.GetExtension(file).TrimStart('.').ToUpperInvariant(), file))
            .ToArray();
        // An out-of-range index, such as the -1 passed after removing the last track, clears the
        // selection.
        LocalFiles.SelectedIndex = selectedIndex < tab.Tracks.Count ? selectedIndex : -1;
        PlaylistDropHint.Text = T("Sleep muziekbestanden hierheen", "Drop audio files here");
        PlaylistDropHint.Visibility = tab.Tracks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The favourite button stays enabled for an empty tab that is already a favourite, so it
        // can still be removed.
        if (playlistFavoriteButton != null)
            playlistFavoriteButton.IsEnabled =
                tab.Tracks.Count > 0 || group.PlaylistIds.Contains(tab.Id);
        UpdateShuffleButton();
        UpdatePlaylistSubtitle(tab);
        if (LocalFiles.SelectedItem != null)
            LocalFiles.ScrollIntoView(LocalFiles.SelectedItem);
    }

    void UpdatePlaylistSubtitle(PlaylistTab tab)
    {
        string text = $"{tab.Tracks.Count:N0} {T("nummers", "tracks")}";
        // Adds the name of the queued next track when the queue belongs to this tab.
        if (queuedTrack is var queued && queued != null && queued.Value.Playlist == tab)
            text += "  ·  " + T("Volgende", "Next") + " " + Path.GetFileNameWithoutExtension(tab.Tracks[queued.Value.Index]);
        Subtitle.Text = text;
    }

    void AddMusic()
    {
        var dialog = new OpenFileDialog
        {
            Filter = T("Muziekbestanden", "Music files") + "|" + LocalPlaylist.AudioFilter,
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        PlaylistTab tab = CurrentPlaylist;
        // The old track count is the index of the first appended file, so the selection lands on
        // the first new row; rows are refreshed only when AppendMusic reports that it added at
        // least one file.
        int firstNewIndex = tab.Tracks.Count;
        if (AppendMusic(tab, dialog.FileNames) > 0)
            RefreshPlaylistRows(firstNewIndex);
    }

    void OpenPlaylist()
    {
        var dialog = new OpenFileDialog
        {
            Filter = T("Afspeellijsten", "Playlists") + "|*.m3u8;*.m3u",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
            LoadPlaylist(dialog.FileName);
    }

    void LoadPlaylist(string path)
    {
        try
        {
            List<string> files = LocalPlaylist.Read(path);
            // A playlist with no usable entries is raised as InvalidDataException so it ends in
            // the same logged message box as a read failure; exception types not listed in the
            // filter are not caught here.
            if (files.Count == 0)
                throw new InvalidDataException("No local audio files in playlist.");
            // The tab is marked as named because it takes the playlist file's name; PlayLocalAt(0)
            // runs after NewPlaylist has selected the new tab.
            NewPlaylist(Path.GetFileNameWithoutExtension(path), files, true);
            PlayLocalAt(0);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.DecoderFallbackException)
        {
            Log.Write(exception);
            MessageBox.Show(this,
                T("De afspeellijst kon niet worden geladen. Controleer de paden naar de muziekbestanden.",
                    "The playlist could not be loaded. Check the paths to the audio files."),
                "Weldebex (Audio)station");
        }
    }

    void SavePlaylist()
    {
        PlaylistTab tab = CurrentPlaylist;
        // An empty tab cannot be saved, and no dialog is shown for it.
        if (tab.Tracks.Count == 0)
            return;
        var dialog = new SaveFileDialog
        {
            FileName = string.Join("_", PlaylistName(tab).Split(Path.GetInvalidFileNameChars())),
            DefaultExt = ".m3u8",
            Filter = T("Afspeellijst", "Playlist") + "|*.m3u8",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            LocalPlaylist.Write(dialog.FileName, tab.Tracks);
            // A tab the user never named takes the saved file's name; a user-chosen name is kept.
            if (!tab.HasSavedName)
            {
                tab.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
                tab.HasSavedName = true;
                SaveSoon();
                BuildPlaylist();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Write(exception);
            MessageBox.Show(this, T("Opslaan is mislukt.", "The playlist could not be saved."),
                "Weldebex (Audio)station");
        }
    }

    void RemoveMusic()
    {
        PlaylistTab tab = CurrentPlaylist;
        int index = LocalFiles.SelectedIndex;
        if (index < 0 || index >= tab.Tracks.Count)
            return;
        // Whether the removed row is the playing track has to be worked out before RemoveAt shifts
        // the indices.
        bool removingPlaying = playingPlaylist == tab && index == tab.TrackIndex;
        string removed = tab.Tracks[index];
        tab.Tracks.RemoveAt(index);
        // Positions are keyed by path, so the stored position is dropped only when no duplicate of
        // the same file remains in the tab.
        if (!tab.Tracks.Contains(removed, LocalPlaylist.PathComparer))
            tab.PlaybackPositions.Remove(removed);
        // The queue follows its file: it is cleared if that row was removed, and shifted down one
        // if it lay after the removed row (queued 5, removed 2, becomes 4).
        if (queuedTrack is var queued && queued != null && queued.Value.Playlist == tab)
            this.queuedTrack = queued.Value.Index == index ? null
                : (tab, queued.Value.Index > index ? queued.Value.Index - 1 : queued.Value.Index);
        if (index < tab.TrackIndex)
            tab.TrackIndex--;
        // Clamping keeps TrackIndex within 0..Count-1, and at 0 for an empty tab.
        tab.TrackIndex = Math.Clamp(tab.TrackIndex, 0, Math.Max(0, tab.Tracks.Count - 1));
        if (removingPlaying)
        {
            bool wasPlaying = PlaybackActive();
            StopLocalSelection();
            // Playback continues only if audio was active: first the queued track, then the next
            // shuffled track, else PlayLocalAt(index), which now points at the track that followed
            // the removed one. Removing the last row makes that loop find nothing.
            if (wasPlaying && !TryPlayQueuedTrack())
            {
                if (tab.ShuffleEnabled)
                    PlayNextShuffled(tab, 1, true);
                else
                    PlayLocalAt(index, 1, restorePause: false);
            }
        }
        SaveSoon();
        // Removing the only track passes -1, which leaves no selection.
        RefreshPlaylistRows(Math.Min(index, tab.Tracks.Count - 1));
        UpdateCards();
    }

    /// <summary>
    /// Swaps the selected row with its neighbour, and the queue and TrackIndex follow the swapped
    /// files. Moving row 2 up gives target 1, and a TrackIndex of 1 becomes 2.
    /// </summary>
    void MoveMusic(int direction)
    {
        PlaylistTab tab = CurrentPlaylist;
        int index = LocalFiles.SelectedIndex;
        int target = index + direction;
        if (index < 0 || target < 0 || target >= tab.Tracks.Count)
            return;
        (tab.Tracks[index], tab.Tracks[target]) = (tab.Tracks[target], tab.Tracks[index]);
        if (queuedTrack is var queued && queued != null && queued.Value.Playlist == tab)
            queuedTrack = (tab, queued.Value.Index == index ? target
                : queued.Value.Index == target ? index : queued.Value.Index);
        if (tab.TrackIndex == index)
            tab.TrackIndex = target;
        else if (tab.TrackIndex == target)
            tab.TrackIndex = index;
        SaveSoon();
        RefreshPlaylistRows(target);
        UpdateCards();
    }

    internal void OpenMedia(IReadOnlyList<string> paths)
    {
        // Ignored while the window is closing. If the first path is a playlist file, only that
        // file is loaded and the other paths are ignored.
        if (paths.Count == 0 || closing)
            return;
        if (LocalPlaylist.IsPlaylist(paths[0]))
        {
            LoadPlaylist(paths[0]);
            return;
        }
        // Only audio paths are kept, capped at LocalPlaylist.Limit; the new tab takes the first
        // file's name but stays unnamed, so making it a favourite will prompt for a name.
        var media = AudioPaths(paths).Take(LocalPlaylist.Limit).ToList();
        if (media.Count == 0)
            return;
        NewPlaylist(Path.GetFileNameWithoutExtension(media[0]), media, false);
        PlayLocalAt(0);
    }

    /// <summary>
    /// Walks from index in the given direction, skips files missing on disk and plays the first one
    /// that exists; it returns false on running off either end. With index 1, direction 1 and track
    /// 1 missing, track 2 plays.
    /// </summary>
    bool PlayLocalAt(int index, int direction = 1, PlaylistTab playlist = null, bool restorePause = false)
    {
        PlaylistTab tab = playlist ?? CurrentPlaylist;
        for (; index >= 0 && index < tab.Tracks.Count; index += direction)
        {
            string file = tab.Tracks[index];
            if (!File.Exists(file))
                continue;
            if (tab.ShuffleEnabled)
                PlaylistShuffle.Choose(tab, file);
            // A paused start happens only when the caller asks for it and the tab was last left
            // paused.
            PlayTrack(tab, index, file, restorePause && tab.ResumePaused);
            return true;
        }
        return false;
    }

    void PlayTrack(PlaylistTab tab, int index, string path, bool paused = false)
    {
        // The outgoing track's position is recorded before SelectLocal replaces playingPlaylist
        // and localPath; the queue is cleared because a new track now starts.
        RememberLocalPlayback();
        queuedTrack = null;
        tab.TrackIndex = index;
        tab.ResumePaused = paused;
        P.ResumePlaylist = true;
        P.LastPlaylist = tab.Id;
        SelectLocal(tab, path);
        ApplySound();
        // Playback starts at the position stored for this path, or at the default value when there
        // is none.
        audio.PlayFile(path, ResolveOutput(), P.Buffer,
            tab.PlaybackPositions.GetValueOrDefault(path), paused);
        SaveSoon();
        // The selection moves to the new row only when the displayed tab is the one now playing.
        RefreshPlaylistRows(tab == CurrentPlaylist ? index : LocalFiles.SelectedIndex);
        UpdateArt();
        UpdateCards();
        Tick(true);
    }

    /// <summary>
    /// On the playlist page shuffle acts on the visible tab, elsewhere on the playing tab, which
    /// may be null.
    /// </summary>
    PlaylistTab ShuffleTarget => page == "playlist" ? CurrentPlaylist : playingPlaylist;

    void TogglePlaylistShuffle()
    {
        PlaylistTab tab = ShuffleTarget;
        // A null or empty target leaves shuffle unchanged.
        if (tab?.Tracks is not { Count: > 0 })
            return;
        tab.ShuffleEnabled = !tab.ShuffleEnabled;
        if (tab.ShuffleEnabled)
        {
            PlaylistShuffle.AddNewTracks(tab);
            // When shuffle is turned on for the playing tab, the current file is passed to
            // PlaylistShuffle.Choose.
            if (tab == playingPlaylist && localPath != null)
                PlaylistShuffle.Choose(tab, localPath);
        }
        UpdateCards();
        SaveSoon();
    }

    void UpdateShuffleButton()
    {
        PlaylistTab tab = ShuffleTarget;
        ShuffleButton.Visibility = tab == null ? Visibility.Collapsed : Visibility.Visible;
        ShuffleButton.IsEnabled = tab?.Tracks is { Count: > 0 };
        bool enabled = tab?.ShuffleEnabled == true;
        ShuffleButton.Foreground = enabled ? AccentText : Muted;
        ShuffleButton.BorderBrush = enabled ? Accent : Line;
        ShuffleButton.Background = (Brush)Resources["Panel"];
        if (tab != null)
            Tip(ShuffleButton, (enabled ? T("Shuffle aan", "Shuffle on") : T("Shuffle uit", "Shuffle off")) + " · " + PlaylistName(tab));
    }

    bool PlayNextShuffled(PlaylistTab tab, int direction, bool automatic)
    {
        // Steps are limited to files still in the tab, matched with the same path comparer, and
        // still on disk; a null result means no candidate remains.
        var available = tab.Tracks.ToHashSet(LocalPlaylist.PathComparer);
        string file = PlaylistShuffle.Step(tab, direction, automatic,
            candidate => available.Contains(candidate) && File.Exists(candidate));
        if (file == null)
            return false;
        // FindIndex takes the first row matching the path, so with duplicates the earliest copy
        // gets the index.
        int index = tab.Tracks.FindIndex(track => LocalPlaylist.PathComparer.Equals(track, file));
        PlayTrack(tab, index, file);
        return true;
    }

    /// <summary>
    /// Without shuffle it plays linearly from index. With shuffle the index is ignored: it steps
    /// forward, and if that finds nothing it resets the order around the file at ShuffleFrontier
    /// and tries once more. ElementAtOrDefault gives null when the frontier is past the end of the
    /// order.
    /// </summary>
    void StartPlaylist(PlaylistTab tab, int index)
    {
        if (!tab.ShuffleEnabled)
        {
            PlayLocalAt(index, 1, tab);
            return;
        }
        if (PlayNextShuffled(tab, 1, true))
            return;
        string current = tab.ShuffleOrder.ElementAtOrDefault(tab.ShuffleFrontier);
        PlaylistShuffle.Reset(tab, current);
        PlayNextShuffled(tab, 1, true);
    }

    void SelectLocal(PlaylistTab tab, string path)
    {
        playingPlaylist = tab;
        localPath = path;
        // Local playback is shown as a Station whose id is "local:" plus the path and whose title
        // is the file name without its extension.
        selected = new Station("local:" + path, Path.GetFileNameWithoutExtension(path),
            "", "", "", Array.Empty<string>(), "", "", 0, "", "");
    }

    void StopLocalSelection()
    {
        // The position is recorded before the audio stops, and the selection is cleared before the
        // art and the Tick(true) refresh.
        RememberLocalPlayback();
        audio.Stop();
        ClearLocalSelection();
        selected = null;
        UpdateArt();
        Tick(true);
    }
}
