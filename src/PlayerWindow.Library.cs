/*
 * Builds and refreshes the station library of the player window. It filters the station catalogue
 * by page, search text, genre and sort order. The result is shown either as a grid of rows whose
 * cards are built only when a row loads, or as paged tiles. Every card built is recorded in
 * `visible`, which UpdateCards walks to refresh stars, selection borders and the transport
 * buttons. Artwork loads use cancellation sources linked to `lifetime`, one per render and one per
 * grid row. While a favourite drag is running, re-renders are postponed until the drag ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
namespace Weldebex.Radio;
public partial class PlayerWindow : Window
{
    void EditGroup(bool rename)
    {
        // Whitespace or empty input cancels. When renaming, the prompt is pre-filled with the
        // current group's name.
        var title = Prompt(rename ? T("Groep hernoemen", "Rename group") : T("Groep toevoegen", "Add group"), T("Groepsnaam", "Group name"), rename ? GroupName(group) : "");
        if (string.IsNullOrWhiteSpace(title)) return;
        // The new group is appended and made current by index (Count - 1), so the name set below
        // applies to it.
        if (!rename) { group = new(); P.Groups.Add(group); P.GroupIndex = P.Groups.Count - 1; }
        group.Name = title.Trim(); store.Save(); ShowPage("favs", true);
    }
    /// <summary>
    /// Returns stations in the order of `ids` and skips ids with no matching station, e.g. ids [b,
    /// x, a] with stations a and b gives [b, a]. ToDictionary throws if two stations share an Id.
    /// </summary>
    IEnumerable<Station> OrderedIds(IEnumerable<string> ids)
    {
        var map = stations.ToDictionary(s => s.Id);
        return ids.Where(map.ContainsKey).Select(id => map[id]);
    }
    /// <summary>
    /// Country codes are compared exactly. "world" is every station outside NL and DE, and an
    /// unknown page matches every station.
    /// </summary>
    internal static bool CatalogPageMatches(string page, Station station) => page switch
    {
        "nl" => station.Country == "NL",
        "de" => station.Country == "DE",
        "world" => station.Country is not ("NL" or "DE"),
        _ => true
    };

    void RenderLibrary()
    {
        // These pages have no station list, so nothing is rebuilt.
        if (page is "settings" or "now" or "eq" or "playlist") return;
        // A rebuild during a favourite drag is only flagged. StartFavoriteDrag runs it once
        // DoDragDrop returns.
        if (favoriteDrag is not null) { libraryRenderDeferred = true; return; }
        RenderFavoritePlaylists();
        // The page picks the base list. Search, genre and order filters below stack lazily on it.
        IEnumerable<Station> list = page switch
        {
            "nl" or "de" or "world" => stations.Where(s => CatalogPageMatches(page, s)),
            // Keep a manual favourite order. Click a tile's ★ to add or remove it.
            "favs" => OrderedIds(group.Ids),
            "recent" => OrderedIds(P.Recent),
            _ => stations
        };
        if (query.Length > 0)
        {
            // The compacted query is computed once here rather than once per station.
            var compactQuery = Station.CompactName(query);
            list = list.Where(s => s.MatchesSearch(query, compactQuery));
        }
        if (genre.Length > 0)
            list = list.Where(s => s.Tags.Contains(genre, StringComparison.OrdinalIgnoreCase) || genre == "classical" && s.Tags.Contains("klassiek", StringComparison.OrdinalIgnoreCase) || genre == "news" && s.Tags.Contains("nieuws", StringComparison.OrdinalIgnoreCase));
        // Order "1" sorts by name and "2" by country then name. Any other value keeps the source
        // order, such as the manual favourite order.
        if (order == "1") list = list.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase);
        if (order == "2") list = list.OrderBy(s => s.Country).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase);
        // The favourites list has its own drag-and-drop order. Other libraries share one card per channel.
        if (page != "favs") list = StationFamilies.GroupChannels(list);
        // Materialised once, so the count, paging and the grid all use the same snapshot.
        var all = list.ToArray();
        StationGrid.ItemsSource = null;
        // The grid is used only when ContinuousLibrary is on and there are results. An empty
        // result takes the tile path, so the empty-list message can show.
        var showGrid = ContinuousLibrary && all.Length > 0;
        StationGrid.Visibility = showGrid ? Visibility.Visible : Visibility.Collapsed;
        TileScroll.Visibility = showGrid ? Visibility.Collapsed : Visibility.Visible;
        Tiles.Children.Clear(); visible.Clear(); Paging.Children.Clear();
        CancelArtwork();
        // Linked to lifetime.Token, so ending the window lifetime also stops this render's artwork
        // loads. Row sources made in StationRowLoaded are linked to this source in turn.
        artworkPage = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // N0 adds culture group separators, e.g. 1234 stations shows as "1,234" in English
        // cultures.
        Subtitle.Text = $"{all.Length:N0} {T("zenders", "stations")}" + (page == "favs" ? "  ·  " + GroupName(group) : "");
        if (arranging) Subtitle.Text += "  ·  " + T("Sleep tegels of gebruik de pijltjes", "Drag tiles or use the arrows");
        // Keep complete catalogues lazy; creating hundreds of logo/tile visuals during
        // the first layout pass makes the window feel frozen.
        catalogResults = showGrid ? all : [];
        // The grid path has no paging. Its cards are built per row when each row loads.
        if (showGrid) { SetCatalogRows(); UpdateCards(); return; }
        // There is always at least one page, e.g. 45 stations with pageSize 20 gives ceil(2.25) =
        // 3 pages. The clamp pulls a stale index such as 5 back to 2.
        var pages = Math.Max(1, (int)Math.Ceiling(all.Length / (double)pageSize));
        pageIndex = Math.Clamp(pageIndex, 0, pages - 1);
        foreach (var s in all.Skip(pageIndex * pageSize).Take(pageSize)) Tiles.Children.Add(Card(s));
        // On favourites with no search, an empty list shows a hint on how to add stations instead
        // of "not found".
        if (all.Length == 0) Tiles.Children.Add(Label(page == "favs" && query.Length == 0 ? T("Klik bij een zender op ☆ om die hier te bewaren.", "Select ☆ on a station to save it here.") : T("Geen zenders gevonden.", "No stations found."), 16, Muted));
        if (pages > 1)
        {
            // The buttons are disabled at each end, so PageBy never has to check bounds.
            var prev = ButtonFor(T("Vorige", "Previous"), () => PageBy(-1)); prev.IsEnabled = pageIndex > 0;
            var next = ButtonFor(T("Volgende", "Next"), () => PageBy(1)); next.IsEnabled = pageIndex < pages - 1;
            DockPanel.SetDock(prev, Dock.Left); DockPanel.SetDock(next, Dock.Left);
            Paging.Children.Add(prev); Paging.Children.Add(next);
            Paging.Children.Add(Label($"{pageIndex + 1} / {pages}", 14, Muted));
        }
        TileScroll.ScrollToTop();
        UpdateCards();
    }
    ScrollViewer? CatalogScroll => StationGrid.Template?.FindName("CatalogScroll", StationGrid) as ScrollViewer;
    /// <summary>
    /// Splits the results into rows of catalogColumns, e.g. 10 stations in 4 columns gives rows of
    /// 4, 4 and 2.
    /// </summary>
    void SetCatalogRows(int firstStation = 0)
    {
        var rows = catalogResults.Chunk(catalogColumns).ToArray();
        StationGrid.RowHeight = CardHeight + TileGap;
        StationGrid.ItemsSource = rows;
        // A target station of 0 simply scrolls to the top. Any other target needs layout first, so
        // the scroll is queued at Loaded priority.
        if (firstStation == 0) { CatalogScroll?.ScrollToTop(); return; }
        Dispatcher.BeginInvoke(() =>
        {
            // Skips the scroll if a later call has replaced the rows. Otherwise it scrolls to the
            // target's row, e.g. station 9 with 4 columns is row 2, at offset 2 × (CardHeight +
            // TileGap).
            if (ReferenceEquals(StationGrid.ItemsSource, rows))
                CatalogScroll?.ScrollToVerticalOffset(firstStation / catalogColumns * (CardHeight + TileGap));
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Fills a grid row with cards only when it loads. A row that already has children, or any row
    /// before a render has created artworkPage, is left alone.
    /// </summary>
    void StationRowLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not StackPanel panel || panel.DataContext is not Station[] stations || panel.Children.Count > 0 || artworkPage is null) return;
        var rowArtworkPage = CancellationTokenSource.CreateLinkedTokenSource(artworkPage.Token);
        // The row's own token source is kept in Tag, so StationRowUnloaded can cancel just this
        // row's artwork.
        panel.Tag = rowArtworkPage;
        foreach (var station in stations) panel.Children.Add(Card(station, rowArtworkPage.Token));
        UpdateCards();
    }
    /// <summary>
    /// Undoes StationRowLoaded. It cancels and disposes the row's artwork source and drops its
    /// cards from `visible`, so UpdateCards no longer touches them. Clearing the children lets the
    /// next Loaded rebuild the row.
    /// </summary>
    void StationRowUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not StackPanel panel || panel.Tag is not CancellationTokenSource rowArtworkPage) return;
        rowArtworkPage.Cancel(); rowArtworkPage.Dispose(); panel.Tag = null;
        visible.RemoveAll(card => card.Frame.Parent == panel);
        panel.Children.Clear();
    }
    /// <summary>
    /// No bounds check here. RenderLibrary clamps pageIndex.
    /// </summary>
    void PageBy(int change) { pageIndex += change; RenderLibrary(); }
    /// <summary>
    /// Without an explicit token, artwork uses the current page's token. The card is registered in
    /// `visible` before it is returned.
    /// </summary>
    Border Card(Station s, CancellationToken? artworkToken = null)
    {
        var frame = new Border { Width = fittedCardWidth > 0 ? fittedCardWidth : CardWidth, Height = CardHeight, CornerRadius = new System.Windows.CornerRadius(11), Padding = new System.Windows.Thickness(7), Margin = new System.Windows.Thickness { Right = TileGap, Bottom = TileGap }, Background = Surface("Panel"), BorderBrush = Line, BorderThickness = new System.Windows.Thickness(1) };
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        frame.Child = body;
        var play = new Button { Padding = new System.Windows.Thickness(0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Background = System.Windows.Media.Brushes.Transparent, BorderBrush = System.Windows.Media.Brushes.Transparent };
        Tip(play, (arranging ? T("Verplaats", "Move") : T("Speel", "Play")) + " " + s.Name);
        // In arranging mode a click does not play, so tiles can be handled without starting
        // playback.
        play.Click += (_, _) => { if (!arranging) Play(s); };
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        var image = new Image { Source = Logo(s), Width = CompactCards ? 34 : 48, Height = CompactCards ? 34 : 48, Margin = new System.Windows.Thickness { Right = 8 } };
        inner.Children.Add(image);
        // Network artwork is fetched only for stations without a logo, and only when some token
        // exists.
        if (P.NetworkArtwork && s.Logo.Length == 0 && (artworkToken ?? artworkPage?.Token) is { } imageToken) LoadTileArtwork(s, image, imageToken);
        var textPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var name = Label(s.Name, CompactCards ? 13 : 15); name.FontWeight = FontWeights.SemiBold; name.TextWrapping = System.Windows.TextWrapping.Wrap; name.MaxHeight = 40;
        // Shows the first tag, trimmed, e.g. "jazz, blues" gives "jazz". A station with no tags
        // shows its Country.
        var firstTag = s.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? s.Country;
        var lowerDetail = Label(firstTag, 11, Muted); lowerDetail.Margin = new System.Windows.Thickness { Top = 4 }; lowerDetail.TextTrimming = TextTrimming.CharacterEllipsis;
        textPanel.Children.Add(name);
        textPanel.Children.Add(lowerDetail);
        Grid.SetColumn(textPanel, 1); inner.Children.Add(textPanel);
        play.Content = inner;
        body.Children.Add(play);
        var heart = Label("☆", 20, Muted);
        var favoriteButton = new Button { Content = heart, Width = 27, Padding = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent, BorderBrush = System.Windows.Media.Brushes.Transparent, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        Tip(favoriteButton, T("Favoriet aan/uit", "Toggle favourite"));
        // On the favourites page the card may have to disappear, so the whole list is rebuilt.
        // Elsewhere only the stars change.
        favoriteButton.Click += (_, _) => { store.ToggleFavorite(group, s.Id); if (page == "favs") RenderLibrary(); else UpdateCards(); };
        Grid.SetColumn(favoriteButton, 1); body.Children.Add(favoriteButton);
        var menu = new ContextMenu();
        var edit = new MenuItem { Header = T("Zender bewerken", "Edit station") };
        edit.Click += (_, _) => EditStation(s);
        var remove = new MenuItem { Header = T("Zender uit catalogus verwijderen", "Remove station from directory") };
        // After removal the local list is reloaded from the store before re-rendering.
        remove.Click += (_, _) => { if (MessageBox.Show(this, T("Deze zender uit de catalogus verwijderen?", "Remove this station from the directory?"), s.Name, MessageBoxButton.YesNo) == MessageBoxResult.Yes) { store.Remove(s); stations = store.All(); RenderLibrary(); } };
        menu.Items.Add(edit);
        menu.Items.Add(remove);
        frame.ContextMenu = menu;
        if (page == "favs")
        {
            frame.AllowDrop = true;
            System.Windows.Point? origin = null;
            // Drag only from the play surface. The heart/right-click actions stay stable.
            frame.PreviewMouseLeftButtonDown += (_, e) => { if (e.OriginalSource is DependencyObject d && IsIn(d, play)) origin = e.GetPosition(frame); };
            frame.PreviewMouseLeftButtonUp += (_, _) => origin = null;
            frame.PreviewMouseMove += (_, e) =>
            {
                // The drag starts only after moving more than 8 units with the button held.
                // Releasing the button drops the recorded origin.
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || origin is not System.Windows.Point o || (e.GetPosition(frame) - o).Length <= 8) { if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) origin = null; return; }
                // Start a real drag, but keep the tile position unchanged until it is dropped onto another card.
                origin = null; e.Handled = true; StartFavoriteDrag(frame, s.Id, o);
            };
            frame.DragOver += (_, e) => {
                var source = e.Data.GetData("WeldebexFavorite") as string;
                // The drop is accepted only when the dragged id and this card are both in the
                // group and differ. `from < ownIndex` tells the drag visual whether the source
                // sits before this card.
                var from = source is null ? -1 : group.Ids.IndexOf(source);
                var ownIndex = group.Ids.IndexOf(s.Id);
                var accepted = from >= 0 && ownIndex >= 0 && from != ownIndex;
                favoriteDrag?.MarkTarget(accepted ? frame : null, from < ownIndex);
                e.Effects = accepted ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None; e.Handled = true; };
            frame.Drop += (_, e) =>
            {
                // Membership is checked again on drop, since the data may not come from this
                // group.
                if (e.Data.GetData("WeldebexFavorite") is not string from || from == s.Id || !group.Ids.Contains(from)) return;
                store.MoveFavorite(group, from, s.Id);
                e.Effects = System.Windows.DragDropEffects.Move; e.Handled = true;
                // favoriteDrag is still set during Drop, so a direct call would only be deferred.
                // Queuing lets it run after the drag has cleaned up.
                Dispatcher.BeginInvoke(RenderLibrary, System.Windows.Threading.DispatcherPriority.Background);
            };
            var up = new MenuItem { Header = T("Omhoog verplaatsen", "Move up") }; var down = new MenuItem { Header = T("Omlaag verplaatsen", "Move down") };
            up.Click += (_, _) => MoveCard(s, -1); down.Click += (_, _) => MoveCard(s, 1); menu.Items.Add(up); menu.Items.Add(down);
            if (arranging)
            {
                var panel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
                var from = group.Ids.IndexOf(s.Id);
                // Each arrow is disabled when moving would leave the list, e.g. ▲ on the first
                // favourite.
                foreach (var delta in new[] { -1, 1 }) { var direction = delta; var b = ButtonFor(delta < 0 ? "▲" : "▼", () => MoveCard(s, direction)); b.Padding = new System.Windows.Thickness(0); b.Margin = new System.Windows.Thickness { Top = 2 }; b.Width = 27; b.MinHeight = 20; b.FontSize = 10; b.IsEnabled = from + delta >= 0 && from + delta < group.Ids.Count; Tip(b, (delta < 0 ? T("Omhoog verplaatsen", "Move up") : T("Omlaag verplaatsen", "Move down")) + " " + s.Name); panel.Children.Add(b); }
                Grid.SetColumn(panel, 1); body.Children.Add(panel);
            }
        }
        visible.Add((frame, heart, s));
        return frame;
    }
    /// <summary>
    /// Without an adorner layer this is a plain drag with no ghost. Otherwise a ghost follows the
    /// pointer and the tile is dimmed to half opacity. DoDragDrop blocks until the drop or cancel.
    /// The finally block restores the tile, removes the ghost, clears favoriteDrag and runs any
    /// deferred render.
    /// </summary>
    void StartFavoriteDrag(Border tile, string stationId, System.Windows.Point grip)
    {
        var layer = AdornerLayer.GetAdornerLayer(Root);
        var data = new System.Windows.DataObject("WeldebexFavorite", stationId);
        if (layer is null) { DragDrop.DoDragDrop(tile, data, System.Windows.DragDropEffects.Move); return; }
        var ghost = new FavoriteDragAdorner(Root, tile, grip, Accent);
        var pointer = new FavoriteDragState { ghost = ghost, owner = this };
        var opacity = tile.Opacity;
        pointer.Follow();
        favoriteDrag = ghost;
        layer.Add(ghost);
        tile.GiveFeedback += Feedback;
        tile.Opacity = .5;
        try { DragDrop.DoDragDrop(tile, data, System.Windows.DragDropEffects.Move); }
        finally
        {
            tile.Opacity = opacity; tile.GiveFeedback -= Feedback; layer.Remove(ghost);
            favoriteDrag = null;
            if (libraryRenderDeferred) { libraryRenderDeferred = false; Dispatcher.BeginInvoke(RenderLibrary, System.Windows.Threading.DispatcherPriority.Background); }
        }

        // The pointer is hidden, so the ghost tile stands in for it during the drag.
        void Feedback(object sender, GiveFeedbackEventArgs e)
        {
            pointer.GiveFeedback(sender, e);
            // The drag's default cursors would replace the hidden one, so they are turned off.
            e.UseDefaultCursors = false; e.Handled = true;
            Mouse.SetCursor(Cursors.None);
        }
    }
    void MoveCard(Station s, int delta)
    {
        // Moves by swapping places with the neighbour's id. A move past either end is ignored.
        var pos = group.Ids.IndexOf(s.Id) + delta;
        if (pos < 0 || pos >= group.Ids.Count) return;
        store.MoveFavorite(group, s.Id, group.Ids[pos]);
        // If the card would leave the visible page, follow it.
        if (query.Length == 0) { var target = OrderedIds(group.Ids).TakeWhile(x => x.Id != s.Id).Count(); pageIndex = target / pageSize; }
        RenderLibrary();
    }
    void UpdateCards()
    {
        foreach (var (card, heart, s) in visible)
        {
            // Every card's star and selection border follow the current group and the selected
            // station.
            var fav = group.Ids.Contains(s.Id);
            heart.Text = fav ? "★" : "☆"; heart.Foreground = fav ? AccentText : Muted;
            card.BorderBrush = selected?.Id == s.Id ? Accent : Line;
        }
        var currentPlaylist = playingPlaylist;
        if (currentPlaylist is not null)
        {
            // In a playlist, Previous/Next follow the shuffle steps or the track bounds. Otherwise
            // both buttons are enabled when the current group has any station that is still in the
            // catalogue.
            Previous.IsEnabled = currentPlaylist.ShuffleEnabled
                ? PlaylistShuffle.HasStep(currentPlaylist, -1)
                : currentPlaylist.TrackIndex > 0;
            Next.IsEnabled = currentPlaylist.ShuffleEnabled
                ? PlaylistShuffle.HasStep(currentPlaylist, 1)
                : currentPlaylist.TrackIndex < currentPlaylist.Tracks.Count - 1;
        }
        else
        { var hasAny = group?.Ids.Any(id => stations.Any(s => s.Id == id)) == true; Next.IsEnabled = hasAny; Previous.IsEnabled = hasAny; }
        // Keep an intentionally selected next track available.
        if (queuedTrack.HasValue) Next.IsEnabled = true;
        UpdateShuffleButton();
        UpdateTransportTips();
    }
    static TextBlock Label(string title, double size = 14, Brush? brush = null)
    {
        var l = new TextBlock { Text = title, FontSize = size };
        if (brush is not null) l.Foreground = brush;
        return l;
    }
    Button ButtonFor(string caption, Action click) { var b = new Button { Content = caption, Margin = new System.Windows.Thickness { Right = 8, Bottom = 6 } }; b.Click += (_, _) => click(); return b; }
    /// <summary>
    /// The values are copied into an array, so the combo is not bound to the caller's sequence.
    /// </summary>
    static ComboBox Combo(IEnumerable<string> values, int index) => new() { ItemsSource = values.ToArray(), SelectedIndex = index, Margin = new System.Windows.Thickness { Right = 8, Bottom = 6 } };
    void Play(Station s)
    {
        // Local playback is remembered and cleared before the station becomes `selected`, and the
        // output is resolved before audio starts. The UI then refreshes from the new state.
        RememberLocalPlayback();
        ClearLocalSelection();
        selected = s;
        int output = ResolveOutput();
        audio.Play(s, output, P.Buffer);
        ApplySound();
        SaveSoon();
        RefreshPlaylistRows(LocalFiles.SelectedIndex);
        UpdateArt(); UpdateCards(); Tick(true);
    }
    /// <summary>
    /// Returns the index of the saved device, or -1 when no device is set or it is no longer
    /// listed.
    /// </summary>
    int ResolveOutput()
    {
        if (!string.IsNullOrWhiteSpace(P.DeviceId))
            return RadioEngine.Outputs().FirstOrDefault(x => x.Id == P.DeviceId)?.Index ?? -1;
        return -1;
    }
}
