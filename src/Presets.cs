/*
 * Defines the data kept in the user's configuration: stations, named groups, saved playlist tabs
 * and the profile that holds them, plus helpers for station search, startup resume and page
 * checks. A Profile owns lists of groups, playlist tabs, custom stations and hidden station ids.
 * Groups point at stations by string id and at playlists by Guid, and the profile's Last,
 * SelectedPlaylist and LastPlaylist refer to them the same way. JSON serializer attributes decide
 * which members are written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Weldebex.Radio;

/// <summary>A radio station.</summary>
public sealed record Station(String Id, String Name, String Country, String Region, String Tags, String[] Streams,
    String Logo = "", String Codec = "", Int32 Bitrate = 0, String ArtworkUrl = "", String Homepage = "")
{
    /// <summary>
    /// Left out of JSON, so it is empty after loading until code sets it with an initializer.
    /// </summary>
    [JsonIgnore] internal String SharedArtwork { get; init; } = "";

    /// <summary>
    /// Keeps only letters and digits, so "Radio 538" becomes "Radio538".
    /// </summary>
    internal static String CompactName(String text) => String.Concat(System.Linq.Enumerable.Where(text, Char.IsLetterOrDigit));

    /// <summary>
    /// A station matches in three ways. The text can appear in its joined name, country, region,
    /// tags and homepage. The compact query can appear in the compacted name; the length check
    /// stops an empty compact query from matching every station. Or the station has country "DE"
    /// and the text is one of three names for Germany. Because &amp;&amp; binds tighter than ||,
    /// that last test is a separate alternative.
    /// </summary>
    internal Boolean MatchesSearch(String text, String compact) =>
        $"{Name} {Country} {Region} {Tags} {Homepage}".Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
        (compact.Length > 0 && CompactName(Name).Contains(compact, StringComparison.CurrentCultureIgnoreCase)) ||
        Country == "DE" && (text.Equals("Duitsland", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Deutschland", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Germany", StringComparison.OrdinalIgnoreCase));
}

/// <summary>A named group of stations.</summary>
public sealed class Group
{
    public String Name { get; set; } = "";
    public List<String> Ids { get; set; } = [];
    public List<Guid> PlaylistIds { get; set; } = [];
}

/// <summary>A saved local queue and the player state that belongs to it.</summary>
public sealed class PlaylistTab
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public String Name { get; set; } = "";
    public List<String> Tracks { get; set; } = [];
    public Int32 TrackIndex { get; set; }
    /// <summary>
    /// Keys are file paths, compared with LocalPlaylist.PathComparer rather than the default string
    /// comparer.
    /// </summary>
    public Dictionary<String, Double> PlaybackPositions { get; set; } = new(LocalPlaylist.PathComparer);
    public Boolean IsOpen { get; set; } = true;
    public Boolean ResumePaused { get; set; }
    public Boolean HasSavedName { get; set; }
    public List<String> ShuffleOrder { get; set; } = [];
    public Int32 ShufflePosition { get; set; } = -1;
    public Int32 ShuffleFrontier { get; set; } = -1;
    public Boolean ShuffleEnabled { get; set; }
}

/// <summary>User configuration.</summary>
public sealed class Profile
{
    public String? Language { get; set; }
    public String Theme { get; set; } = "light";
    public String Accent { get; set; } = "blue";
    public String BackgroundTheme { get; set; } = "Follow Accent";
    public String? CustomBackground { get; set; }
    public String Mode { get; set; } = "none";
    public String Page { get; set; } = "nl";
    public Int32 GroupIndex { get; set; } = -1;
    public String Last { get; set; } = "";
    public Single Volume { get; set; } = 33;
    public Single Balance { get; set; }
    public Boolean EqEnabled { get; set; }
    public Boolean TubeEnabled { get; set; }
    public Boolean ResumePlaylist { get; set; } = true;
    /// <summary>
    /// Written only when not zero. LocalTracks is written only when not null, so both are still
    /// read from older files but usually not saved again.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public Int32 LocalIndex { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<String>? LocalTracks { get; set; }
    public List<PlaylistTab> Playlists { get; set; } = [];
    public Guid SelectedPlaylist { get; set; }
    public Guid LastPlaylist { get; set; }
    public Int32 Bands { get; set; } = -1;
    public Int32 Fps { get; set; } = 30;
    public Int32 Buffer { get; set; } = 3;
    public String DeviceId { get; set; } = "";
    public Double Smoothing { get; set; } = 50;
    public Double Sensitivity { get; set; } = 66;
    public Double Glow { get; set; } = 14;
    public Double Falloff { get; set; } = 55;
    public Boolean PlayLastStationOnStartup { get; set; }
    public Boolean CompactTiles { get; set; }
    public Boolean NetworkArtwork { get; set; } = true;
    public Boolean AlwaysOnTop { get; set; }
    /// <summary>
    /// One gain per equalizer centre frequency.
    /// </summary>
    public Single[] Eq { get; set; } = new Single[EqualizerResponse.Centers.Length];
    public Dictionary<String, Single[]> Presets { get; set; } = [];
    public List<Group> Groups { get; set; } = [];
    public List<String> Recent { get; set; } = [];
    public List<Station> Custom { get; set; } = [];
    public HashSet<String> Hidden { get; set; } = [];
    /// <summary>
    /// Returns null when the option is off or no last station is stored. Otherwise it returns the
    /// first station whose id equals Last, or null when none does.
    /// </summary>
    internal Station? StationToResume(IEnumerable<Station> stations) => !PlayLastStationOnStartup || String.IsNullOrEmpty(Last) ? null : System.Linq.Enumerable.FirstOrDefault(stations, station => station.Id == Last);

    /// <summary>An unknown page selector falls back to the first page instead of being trusted.</summary>
    internal static String LibraryPage(String page) => page switch
    {
        "nl" or "de" or "eq" or "world" or "favs" or "recent" or "now" or "playlist" or "settings" => page,
        _ => "nl",
    };
}
