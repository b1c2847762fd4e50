/*
 * Loads, cleans and saves the listener's profile and the station catalog as JSON, and refreshes
 * the catalog from online directory mirrors. The constructor reads the profile, the bundled
 * station list and the downloaded catalog, and Normalize repairs the profile before any other
 * member uses it. All() merges custom, bundled and downloaded stations into the visible list, with
 * custom entries taking precedence. Each method that edits Settings then calls Save, which writes
 * through a temporary file. RefreshAsync replaces both the catalog file and the in-memory
 * downloaded list only after a mirror returns a non-empty result.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers.Binary;
using Microsoft.Win32;
namespace Weldebex.Radio;
public sealed class Store
{
    public static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELDEBEX","WebRadio");
    public static readonly string AssetPath = Path.Combine(AppContext.BaseDirectory,"assets");
    static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
    /// <summary>
    /// One shared client serves every fetch: a mirror slower than 15 seconds, or a response larger
    /// than the 12 MB buffer cap, fails that request rather than hanging or growing without limit.
    /// </summary>
    static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(15),MaxResponseContentBufferSize=12_000_000};
    static readonly string[] Mirrors={"de1.api.radio-browser.info","at1.api.radio-browser.info","nl1.api.radio-browser.info"};
    /// <summary>
    /// The bundled list comes from the assets folder and never changes at run time, while
    /// downloaded is cleared and refilled in place by RefreshAsync.
    /// </summary>
    readonly string root; readonly List<Station> bundled,downloaded;
    public Profile Settings {get;private set;}
    /// <summary>
    /// The profile's own Language wins; otherwise the machine-wide registry value is used,
    /// defaulting to "nl", and any value other than "en", including a null lookup result, means
    /// Dutch.
    /// </summary>
    public bool English=>(Settings.Language ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WELDEBEX\webradio","Language","nl") as string)=="en";
    /// <summary>
    /// A missing or unreadable file yields a default profile or an empty list, so construction does
    /// not fail on a first run.
    /// </summary>
    public Store(string? storage=null){root=storage??DirectoryPath;Settings=Read<Profile>(Path.Combine(root,"profile.json"))??new();Normalize(Settings);bundled=Read<List<Station>>(Path.Combine(AssetPath,"stations.json"))??[];downloaded=Read<List<Station>>(Path.Combine(root,"catalog.json"))??[];}
    public static bool IsStream(string? input)=>Uri.TryCreate(input,UriKind.Absolute,out var u)&&u.Scheme is "http" or "https"&&u.UserInfo.Length==0;
    /// <summary>
    /// Null text fields become empty strings so later code can test Length, a logo is kept only as
    /// a fully qualified local path, and invalid or duplicate stream links are dropped.
    /// </summary>
    static Station Clean(Station s)=>s with{Name=s.Name?.Trim()??"",Country=s.Country??"",Region=s.Region??"",Tags=s.Tags??"",Logo=s.Logo is not null&&Path.IsPathFullyQualified(s.Logo)?s.Logo:"",Codec=s.Codec??"",ArtworkUrl=ArtworkCache.CleanUrl(s.ArtworkUrl),Homepage=IsStream(s.Homepage)?s.Homepage:"",Streams=(s.Streams??[]).Where(IsStream).Distinct(StringComparer.Ordinal).ToArray()};
    /// <summary>
    /// Relies on Clean having run first, so Name is trimmed and non-null; a station with no usable
    /// stream is invalid.
    /// </summary>
    static bool Valid(Station s)=>!string.IsNullOrWhiteSpace(s.Id)&&s.Name.Length is > 0 and <=140&&s.Streams.Length>0;
    /// <summary>
    /// Missing files and I/O, access or JSON errors give null after logging, and any other
    /// exception propagates.
    /// </summary>
    static T? Read<T>(string path) where T:class{try{return File.Exists(path)?JsonSerializer.Deserialize<T>(File.ReadAllText(path),Json):null;}catch(Exception ex) when(ex is IOException or JsonException or UnauthorizedAccessException){Log.Write(ex);return null;}}
    /// <summary>
    /// Writing to a .tmp file and then moving it over the target means an interrupted write leaves
    /// the previous file intact.
    /// </summary>
    static void Write<T>(string path,T data){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);var t=path+".tmp";File.WriteAllText(t,JsonSerializer.Serialize(data,Json));File.Move(t,path,true);}
    static void Normalize(Profile p)
    {
        // Out-of-range values are pulled back rather than rejected: a Buffer of 800 becomes 1500,
        // any Fps other than 30 becomes 60, and 100 bands becomes 64.
        p.Volume=Math.Clamp(p.Volume,0,1);p.Balance=Math.Clamp(p.Balance,-1,1);p.Buffer=Math.Clamp(p.Buffer,1500,15000);p.Fps=p.Fps==30?30:60;p.Bands=new[]{16,32,64,128,256}.Contains(p.Bands)?p.Bands:64;
        p.Eq=NormalizeEq(p.Eq);
        p.Presets=(p.Presets??[]).ToDictionary(x=>x.Key,x=>NormalizeEq(x.Value));
        // At least one group is kept so GroupIndex can be clamped below, and Recent keeps the
        // first 35 unique IDs, newest first.
        p.Custom=[.. (p.Custom??[]).OfType<Station>().Select(Clean).Where(Valid).DistinctBy(x=>x.Id)];p.Groups=[.. (p.Groups??[]).OfType<Group>()];if(p.Groups.Count==0)p.Groups.Add(new());foreach(var g in p.Groups){g.Name??="";g.Ids=[.. (g.Ids??[]).OfType<string>().Distinct()];g.PlaylistIds=[.. (g.PlaylistIds??[]).Distinct()];}p.Recent=[.. (p.Recent??[]).OfType<string>().Distinct().Take(35)];
        p.Hidden=[.. (p.Hidden??[]).OfType<string>()];
        p.Page=Profile.LibraryPage(p.Page);
        p.Playlists=[.. (p.Playlists??[]).OfType<PlaylistTab>().DistinctBy(tab=>tab.Id)];
        // An older profile's LocalTracks and LocalIndex move into a first tab, which also becomes
        // the last-played tab, and are then cleared so the move happens only once.
        if(p.Playlists.Count==0){var tab=new PlaylistTab{Tracks=p.LocalTracks??[],TrackIndex=p.LocalIndex};p.Playlists.Add(tab);p.LastPlaylist=tab.Id;}
        p.LocalTracks=null;p.LocalIndex=0;
        // TrackIndex is clamped to the filtered list: with 5 tracks an index of 9 becomes 4, and
        // with none it becomes 0. Saved positions survive only for tracks still in the tab and
        // only when finite, positive and within TimeSpan range.
        foreach(var tab in p.Playlists){tab.Name=tab.Name?.Trim()??"";tab.Tracks=[.. (tab.Tracks??[]).Where(path=>!string.IsNullOrWhiteSpace(path)&&Path.IsPathFullyQualified(path)).Select(path=>LocalPlaylist.Normalize(path)).OfType<string>().Where(LocalPlaylist.IsAudio).Take(LocalPlaylist.Limit)];tab.TrackIndex=Math.Clamp(tab.TrackIndex,0,Math.Max(0,tab.Tracks.Count-1));var tracks=tab.Tracks.ToHashSet(LocalPlaylist.PathComparer);var positions=new Dictionary<string,double>(LocalPlaylist.PathComparer);foreach(var (path,seconds) in tab.PlaybackPositions??[])if(tracks.Contains(path)&&double.IsFinite(seconds)&&seconds>0&&seconds<TimeSpan.MaxValue.TotalSeconds)positions[path]=seconds;tab.PlaybackPositions=positions;if(tab.Name.Length==0)tab.HasSavedName=false;PlaylistShuffle.Normalize(tab);}
        if(p.Playlists.All(tab=>!tab.IsOpen))p.Playlists.Add(new PlaylistTab());
        // First cannot fail here because the previous step ensures that at least one tab is open.
        if(!p.Playlists.Any(tab=>tab.Id==p.SelectedPlaylist&&tab.IsOpen))p.SelectedPlaylist=p.Playlists.First(tab=>tab.IsOpen).Id;
        // Resuming is switched off when the last tab is gone or has no tracks.
        if(!p.Playlists.Any(tab=>tab.Id==p.LastPlaylist&&tab.Tracks.Count>0))p.ResumePlaylist=false;
        p.GroupIndex=Math.Clamp(p.GroupIndex,0,p.Groups.Count-1);p.Mode??="Classic";p.Theme??="Neon Green";p.Accent??="#39FF14";p.BackgroundTheme??="Follow Accent";p.CustomBackground??="#121318";p.Smoothing=Math.Clamp(p.Smoothing,0,.95);p.Sensitivity=Math.Clamp(p.Sensitivity,.3,2.5);p.Glow=Math.Clamp(p.Glow,0,1);p.Falloff=Math.Clamp(p.Falloff,.05,1);
    }

    static float[] NormalizeEq(float[]? value)
        =>value is {Length:10}?[.. value.Select(x=>Math.Clamp(x,-12,12))]:new float[10];
    public IReadOnlyList<Station> All()
    {
        // Custom stations often lack artwork, so this maps each built-in station ID to its artwork
        // URL for them to borrow.
        var imageLinks=bundled.Concat(downloaded).OfType<Station>().Select(Clean).Where(s=>Valid(s)&&s.ArtworkUrl.Length>0).DistinctBy(s=>s.Id).ToDictionary(s=>s.Id,s=>s.ArtworkUrl);
        // Custom stations come first, so DistinctBy keeps a user's edited copy over the bundled
        // one, and the bundled one over the downloaded one.
        var visible=Settings.Custom.Concat(bundled).Concat(downloaded).OfType<Station>().Select(Clean).Where(Valid).DistinctBy(s=>s.Id).Where(s=>!Settings.Hidden.Contains(s.Id)).Select(s=>s.ArtworkUrl.Length==0&&imageLinks.TryGetValue(s.Id,out var url)?s with{ArtworkUrl=url}:s).ToArray();
        // Stations in the same family share one picture: official artwork is preferred, then any
        // member's own artwork, else an empty string.
        var familyArtwork=visible.GroupBy(StationFamilies.Key).ToDictionary(
            family=>family.Key,
            family=>family.Select(StationFamilies.OfficialArtwork).FirstOrDefault(url=>url.Length>0)
                ?? family.Select(s=>s.ArtworkUrl).FirstOrDefault(url=>url.Length>0)
                ?? "");
        return visible.Select(s=>s with{SharedArtwork=familyArtwork[StationFamilies.Key(s)]}).ToArray();
    }
    public void Save()=>Write(Path.Combine(root,"profile.json"),Settings);
    public void Export(string path)=>Write(path,Settings);
    /// <summary>
    /// Files over 4,000,000 bytes are refused before reading, and the profile is written before
    /// Settings is replaced, so a failed write leaves the current settings in use.
    /// </summary>
    public void Import(string path){if(new FileInfo(path).Length>4_000_000)throw new InvalidDataException("JSON > 4 MB");var p=JsonSerializer.Deserialize<Profile>(File.ReadAllText(path),Json)??throw new InvalidDataException("JSON");Normalize(p);Write(Path.Combine(root,"profile.json"),p);Settings=p;}
    /// <summary>
    /// Re-adding a hidden station makes it visible again, and an existing entry with the same ID is
    /// replaced rather than duplicated.
    /// </summary>
    public void Upsert(Station station){station=Clean(station);if(!Valid(station))throw new ArgumentException("station");Settings.Custom.RemoveAll(x=>x.Id==station.Id);Settings.Custom.Add(station);Settings.Hidden.Remove(station.Id);Save();}
    // Builtins aren't deleted, only hidden, so they can be restored.
    public void Remove(Station station){Settings.Custom.RemoveAll(x=>x.Id==station.Id);Settings.Hidden.Add(station.Id);Save();}
    /// <summary>
    /// Unhides every built-in station and drops custom copies that override a built-in ID, while
    /// purely custom stations stay as they are.
    /// </summary>
    public void RestoreDefaults(){var ids=bundled.Concat(downloaded).Select(s=>s.Id).ToHashSet();Settings.Hidden.RemoveWhere(ids.Contains);Settings.Custom.RemoveAll(s=>ids.Contains(s.Id));Save();}
    public void ToggleFavorite(Group group,string id){if(!group.Ids.Remove(id))group.Ids.Add(id);Save();}
    /// <summary>
    /// The source takes the target's former index: for [A,B,C], moving A onto C gives [B,C,A], and
    /// moving C onto A gives [C,A,B].
    /// </summary>
    public void MoveFavorite(Group group,string source,string target){var a=group.Ids.IndexOf(source);var b=group.Ids.IndexOf(target);if(a<0||b<0||a==b)return;group.Ids.RemoveAt(a);group.Ids.Insert(b,source);Save();}
    // Save keeps a reasonable amount of listening state available between starts.
    public void Remember(string id){Settings.Last=id;Settings.Recent.Remove(id);Settings.Recent.Insert(0,id);if(Settings.Recent.Count>35)Settings.Recent.RemoveAt(35);Save();}
    /// <summary>
    /// A refresh is due when there is no catalog file, when a non-empty catalog has no artwork at
    /// all, or when the file is older than seven days.
    /// </summary>
    public bool CatalogDue=>!File.Exists(Path.Combine(root,"catalog.json"))||(downloaded.Count>0&&!downloaded.Any(s=>s?.ArtworkUrl?.Length>0))||DateTime.UtcNow-File.GetLastWriteTimeUtc(Path.Combine(root,"catalog.json"))>TimeSpan.FromDays(7);
    // A download must survive partial mirror failure to replace a good catalog.
    public async Task<int> RefreshAsync(CancellationToken token)
    {
        HashSet<string> known=bundled.Concat(downloaded).Select(s=>s.Id).ToHashSet();
        HashSet<string> saved=Settings.Groups.SelectMany(g=>g.Ids).ToHashSet();
        var cutoff=DateTime.UtcNow.AddYears(-1);
        // Besides Dutch stations, a station is kept if it is already known or saved in a group, or
        // if its directory ID dates from a year or more ago.
        bool Accept(Station s)=>s.Country=="NL"||known.Contains(s.Id)||saved.Contains(s.Id)||EstablishedDirectoryEntry(s.Id,cutoff);
        // WELDEBEX_DIRECTORY_URL, when set, names one directory base URL that replaces the public
        // mirrors, such as a local copy of the directory.
        foreach(var mirror in Environment.GetEnvironmentVariable("WELDEBEX_DIRECTORY_URL") is {Length:>0} directory?[directory]:Mirrors.Select(host=>"https://"+host))
        {
            try
            {
                var rows=await Fetch(mirror,"search?bitrateMin=0&limit=8000",token);
                var all=rows.Where(Accept).Concat(rows.Where(s=>saved.Contains(s.Id))).DistinctBy(s=>s.Id).ToArray();
                // An empty result is treated like a failed mirror, so the existing catalog is not
                // overwritten with nothing.
                if(all.Length==0) continue;
                Write(Path.Combine(root,"catalog.json"),all);
                downloaded.Clear();downloaded.AddRange(all);
                return all.Length;
            }
            // A mirror slower than the client's timeout gives a TaskCanceledException around a
            // TimeoutException; that is a failed mirror, unlike the caller's own cancellation.
            catch(Exception ex) when(ex is HttpRequestException or JsonException or TaskCanceledException{InnerException:TimeoutException}){Log.Write(ex);}
        }
        // Reached only when every mirror failed or returned nothing, leaving the catalog file and
        // the downloaded list unchanged.
        throw new InvalidDataException("catalog");
    }
    // UUIDv1: 60-bit timestamp in 100 ns intervals since 15 October 1582.
    // This decodes strings for comparison only; station IDs remain opaque.
    internal static bool EstablishedDirectoryEntry(string id,DateTime cutoff)
    {
        if(!Guid.TryParse(id,out var identifier))return false;
        // Converting to big-endian byte order makes the bytes match the UUID's textual order, so
        // the fields below can be read by offset.
        var bytes=identifier.ToByteArray(bigEndian:true);
        var version=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(6));
        // The version sits in the top four bits of bytes 6 and 7, and only version 1 IDs carry a
        // timestamp.
        if((version>>12)!=1)return false;
        // The timestamp is rebuilt from the low 12 bits of bytes 6–7, bytes 4–5 and bytes 0–3,
        // from the most significant part down.
        var timestamp=((long)(version&0xFFF)<<48)|((long)BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(4))<<32)|BinaryPrimitives.ReadUInt32BigEndian(bytes);
        var origin=new DateTime(1582,10,15,0,0,0,DateTimeKind.Utc);
        // DateTime ticks are also 100 ns units, so the raw timestamp compares directly with the
        // span from the origin to the cutoff.
        return timestamp<=(cutoff-origin).Ticks;
    }
    static async Task<Station[]> Fetch(string mirror,string route,CancellationToken token)
    {using var request=new HttpRequestMessage(HttpMethod.Get,$"{mirror}/json/stations/{route}&hidebroken=true&order=votes&reverse=true");request.Headers.UserAgent.ParseAdd("WELDEBEX-WebRadio/1.0");using var response=await Http.SendAsync(request,token);response.EnsureSuccessStatusCode();var rows=JsonSerializer.Deserialize<Entry[]>(await response.Content.ReadAsStringAsync(token),Json)??[];return rows.Select(r=>Clean(new(r.Stationuuid,r.Name,r.Countrycode,r.State,r.Tags,new[]{r.Url_Resolved,r.Url},"",r.Codec,r.Bitrate,r.Favicon,r.Homepage))).Where(Valid).DistinctBy(x=>x.Id).ToArray();}
    /// <summary>
    /// The web serializer defaults match JSON names without regard to case, so fields such as
    /// url_resolved bind to these parameters.
    /// </summary>
    sealed record Entry(string Stationuuid,string Name,string Countrycode,string State,string Tags,string Url,string Url_Resolved,string Codec,int Bitrate,string Favicon,string Homepage);
}
