/*
 * Tests Store, which keeps the profile and station catalog as JSON files in one folder. Loading
 * corrects bad values, and edits to stations, favourites and recent plays survive into a new Store
 * on the same folder. Import and Export move a profile between folders. DirectoryRefreshTests
 * point RefreshAsync at a local Python server through WELDEBEX_DIRECTORY_URL, checking which
 * directory entries it keeps and that a failed refresh leaves the old catalog in place. Each test
 * class creates a fresh temporary folder and deletes it in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Weldebex.Radio.Tests;

public sealed class StoreTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("weldebex-store-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Builds a custom station with one stream; the scheme of that stream decides whether Upsert
    /// accepts it.
    /// </summary>
    static Station Custom(string id, string name, string stream = "https://example.org/live.mp3") => new(id, name, "NL", "", "pop", [stream]);

    [Fact]
    public void ProfileSurvivesSaveAndLoadWithOutOfRangeValuesNormalized()
    {
        // Each field here is out of range or malformed: volume 33, buffer 3, a two-band equalizer,
        // a duplicated recent id, group index 9 and an unknown page.
        File.WriteAllText(Path.Combine(folder, "profile.json"), """{ "language": "en", "volume": 33, "buffer": 3, "eq": [1, 2], "recent": ["a", "a", "b"], "groupIndex": 9, "page": "bogus" }""");
        var store = new Store(folder);
        // The corrected values come back as volume 1, buffer 1500, ten zero bands in place of the
        // short equalizer rather than padding, group index 0 and page "nl".
        Assert.Equal((1f, 1500, 10, 0f, 0, "nl"), (store.Settings.Volume, store.Settings.Buffer, store.Settings.Eq.Length, store.Settings.Eq[0], store.Settings.GroupIndex, store.Settings.Page));
        // Duplicates in the recent list are dropped, keeping first occurrences in their order.
        Assert.Equal(["a", "b"], store.Settings.Recent);
        store.Settings.Volume = .4f;
        store.Settings.Eq[5] = 6;
        // Save writes profile.json, which a second Store on the same folder reads back; the valid
        // "en" language from the file survives as well, giving English.
        store.Save();
        var loaded = new Store(folder);
        Assert.Equal((.4f, 6f, true), (loaded.Settings.Volume, loaded.Settings.Eq[5], loaded.English));
    }

    [Fact]
    public void ImportTakesAnExportedProfileAndRefusesOneOver4MB()
    {
        var source = new Store(Path.Combine(folder, "a"));
        source.Settings.Language = "en";
        source.Upsert(Custom("mine", "My Station"));
        var export = Path.Combine(folder, "export.json");
        source.Export(export);
        var target = new Store(Path.Combine(folder, "b"));
        // Import loads the exported profile, including its custom station and language, and saves
        // it into the target's own profile.json.
        target.Import(export);
        Assert.Contains(target.All(), station => station.Name == "My Station");
        Assert.Contains("My Station", File.ReadAllText(Path.Combine(folder, "b", "profile.json")));
        // 4,000,001 bytes is just over the 4 MB limit counted as 4,000,000; the import throws
        // without changing settings, so the language from the first import stays.
        File.WriteAllText(export, new string(' ', 4_000_001));
        Assert.Throws<InvalidDataException>(() => target.Import(export));
        Assert.Equal("en", target.Settings.Language);
    }

    [Fact]
    public void CustomStationsAreAddedEditedRemovedAndRestored()
    {
        var store = new Store(folder);
        var bundled = store.All().First(station => station.Id == "nl-npo-radio-2");
        // The padded name is stored trimmed.
        store.Upsert(Custom("mine", "  My Station  "));
        // Upserting with a bundled id stores an edited copy, which All returns in place of the
        // bundled station.
        store.Upsert(bundled with { Name = "Edited Radio 2" });
        // A stream URL with the ftp scheme is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.Upsert(Custom("bad", "Bad", "ftp://example.org/live.mp3")));
        var all = store.All();
        Assert.Equal("My Station", all.Single(station => station.Id == "mine").Name);
        Assert.Equal("Edited Radio 2", all.Single(station => station.Id == bundled.Id).Name);
        store.Remove(all.Single(station => station.Id == "nl-npo-radio-1"));
        Assert.DoesNotContain(store.All(), station => station.Id == "nl-npo-radio-1");
        // RestoreDefaults brings back removed bundled stations and drops edits to bundled ones but
        // keeps custom stations; the checks use a fresh Store, which shows the result is saved to
        // disk.
        store.RestoreDefaults();
        all = new Store(folder).All();
        Assert.Contains(all, station => station.Id == "nl-npo-radio-1");
        Assert.Equal(bundled.Name, all.Single(station => station.Id == bundled.Id).Name);
        Assert.Contains(all, station => station.Id == "mine");
    }

    [Fact]
    public void FavouritesToggleAndMoveAndRecentIsCapped()
    {
        var store = new Store(folder);
        var group = store.Settings.Groups[0];
        // ToggleFavorite adds an absent id and removes a present one, so the second "b" takes b
        // out again.
        foreach (var id in new[] { "a", "b", "c", "b" }) store.ToggleFavorite(group, id);
        Assert.Equal(["a", "c"], group.Ids);
        store.ToggleFavorite(group, "d");
        // MoveFavorite places "d" in front of "a", while an id not in the group, such as "x",
        // leaves the order unchanged.
        store.MoveFavorite(group, "d", "a");
        store.MoveFavorite(group, "x", "a");
        Assert.Equal(["d", "a", "c"], group.Ids);
        // Forty distinct ids overflow the cap; remembering s10 again moves it to the front instead
        // of adding a duplicate, so 35 entries remain, newest first, and s10 is saved as Last.
        for (int i = 0; i < 40; i++) store.Remember($"s{i}");
        store.Remember("s10");
        Assert.Equal(35, store.Settings.Recent.Count);
        Assert.Equal(["s10", "s39", "s38"], store.Settings.Recent.Take(3));
        Assert.Equal("s10", new Store(folder).Settings.Last);
    }

    [Fact]
    public void AllLeavesOutHiddenStationsAndSharesFamilyArtwork()
    {
        var store = new Store(folder);
        // This homepage is on the same site as bundled NPO Radio 1, so both get that site's
        // apple-touch-icon as shared artwork.
        store.Upsert(new("one", "NPO Radio 1 Extra", "NL", "", "", ["https://example.org/1.mp3"], Homepage: "https://www.nporadio1.nl/extra"));
        // The artwork URL is stored trimmed and shared with "three", whose homepage is on
        // site.example without the www prefix.
        store.Upsert(new("two", "Site Radio", "NL", "", "", ["https://example.org/2.mp3"], ArtworkUrl: " https://site.example/logo.png ", Homepage: "https://www.site.example"));
        store.Upsert(new("three", "Site Radio Two", "NL", "", "", ["https://example.org/3.mp3"], Homepage: "https://site.example/two"));
        store.Remove(store.All().First(station => station.Id == "nl-npo-3fm"));
        var all = store.All().ToDictionary(station => station.Id);
        Assert.False(all.ContainsKey("nl-npo-3fm"));
        Assert.Equal("https://www.nporadio1.nl/apple-touch-icon.png", all["one"].SharedArtwork);
        Assert.Equal(all["one"].SharedArtwork, all["nl-npo-radio-1"].SharedArtwork);
        Assert.Equal(("https://site.example/logo.png", "https://site.example/logo.png"), (all["two"].ArtworkUrl, all["three"].SharedArtwork));
    }
}

/// <summary>Directory refreshes share the process-wide setting, so they run one at a time.</summary>
public sealed class DirectoryRefreshTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("weldebex-directory-").FullName;
    Process? server;

    public void Dispose()
    {
        // The variable is process-wide, so it is cleared before the server it names is killed.
        Environment.SetEnvironmentVariable("WELDEBEX_DIRECTORY_URL", null);
        server?.Kill();
        server?.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Builds one entry in the radio-browser record shape; ok = 0 marks the last check as failed.
    /// </summary>
    static object Entry(string id, string name, string country, int votes, int ok = 1) => new Dictionary<string, object>
    {
        ["stationuuid"] = id, ["name"] = name, ["countrycode"] = country, ["state"] = "", ["tags"] = "pop",
        ["url"] = $"https://streams.example/{name}.mp3", ["url_resolved"] = "", ["codec"] = "MP3", ["bitrate"] = 128,
        ["favicon"] = "https://icons.example/logo.png", ["homepage"] = "", ["votes"] = votes, ["lastcheckok"] = ok
    };

    /// <summary>A version-1 UUID stamped at the given time.</summary>
    static string VersionOne(DateTime time)
    {
        // A version-1 UUID counts 100 ns intervals from the Gregorian epoch used here, the same
        // unit as DateTime ticks, so the tick difference is the timestamp itself.
        long ticks = (time - new DateTime(1582, 10, 15, 0, 0, 0, DateTimeKind.Utc)).Ticks;
        // The timestamp is split into 32 low bits, 16 middle bits and the top 12 bits, which are
        // OR-ed with 0x1000 to mark version 1; because & binds tighter than |, the mask applies
        // first. The 8000 group sets the variant and the node is zero.
        return $"{ticks & 0xFFFFFFFF:x8}-{(ticks >> 32) & 0xFFFF:x4}-{0x1000 | (ticks >> 48) & 0xFFF:x4}-8000-000000000000";
    }

    async Task<string> StartDirectory(params object[] entries)
    {
        var file = Path.Combine(folder, "entries.json");
        File.WriteAllText(file, JsonSerializer.Serialize(entries));
        var port = Media.FreePort();
        // The server process is kept in the field so that Dispose can kill it.
        server = Process.Start("python3", [Path.Combine(AppContext.BaseDirectory, "stubs", "radio-browser", "server.py"), port.ToString(), file]);
        // Polls with a TCP connect, within a limit of 10, until the server listens, so the refresh
        // cannot run before the server has started.
        await Media.Until(() =>
        {
            using var probe = new TcpClient();
            try { probe.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; }
        }, 10);
        return $"http://127.0.0.1:{port}";
    }

    [Fact]
    public async Task RefreshKeepsDutchKnownFavouriteAndEstablishedEntries()
    {
        var store = new Store(folder);
        // Marks the US entry as a favourite before the refresh, which is why it is kept.
        store.ToggleFavorite(store.Settings.Groups[0], "6f1e0c8a-0000-4000-8000-000000000003");
        var established = VersionOne(DateTime.UtcNow.AddYears(-3));
        Environment.SetEnvironmentVariable("WELDEBEX_DIRECTORY_URL", await StartDirectory(
            Entry("6f1e0c8a-0000-4000-8000-000000000001", "Dutch", "NL", 5),
            Entry("de-deutschlandfunk", "Known", "DE", 4),
            Entry("6f1e0c8a-0000-4000-8000-000000000003", "Favourite", "US", 3),
            Entry(established, "Established", "FR", 2),
            Entry(VersionOne(DateTime.UtcNow.AddMonths(-1)), "Recent", "FR", 9),
            Entry("6f1e0c8a-0000-4000-8000-000000000006", "Other", "DE", 8),
            Entry("6f1e0c8a-0000-4000-8000-000000000007", "Broken", "NL", 7, ok: 0)));
        // Four of the seven entries are kept: Dutch (NL), Known (a bundled id), Favourite, and
        // Established (stamped three years ago). Recent (one month old), Other (DE, unknown id)
        // and Broken (failed last check) are dropped.
        Assert.Equal(4, await store.RefreshAsync(CancellationToken.None));
        var names = store.All().Select(station => station.Name).ToHashSet();
        Assert.Superset(new HashSet<string> { "Dutch", "Favourite", "Established" }, names);
        Assert.DoesNotContain("Recent", names);
        Assert.DoesNotContain("Other", names);
        Assert.DoesNotContain("Broken", names);
        // A known id stays in the catalog, while All() shows the bundled copy of it.
        Assert.Contains("Known", File.ReadAllText(Path.Combine(folder, "catalog.json")));
        // A successful refresh clears CatalogDue.
        Assert.False(store.CatalogDue);
    }

    [Fact]
    public async Task RefreshWhereEveryMirrorFailsKeepsTheOldCatalogAndThrows()
    {
        var catalog = Path.Combine(folder, "catalog.json");
        File.WriteAllText(catalog, """[{ "id": "old", "name": "Old Station", "country": "NL", "region": "", "tags": "", "streams": ["https://example.org/old.mp3"] }]""");
        var store = new Store(folder);
        // Nothing listens on this free port, so the connection is refused and RefreshAsync throws
        // InvalidDataException.
        Environment.SetEnvironmentVariable("WELDEBEX_DIRECTORY_URL", $"http://127.0.0.1:{Media.FreePort()}");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.RefreshAsync(CancellationToken.None));
        // A mirror that takes the connection and never answers fails at the client's timeout too.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Environment.SetEnvironmentVariable("WELDEBEX_DIRECTORY_URL", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.RefreshAsync(CancellationToken.None));
        // Neither failure changes catalog.json or the stations loaded from it.
        Assert.Contains("Old Station", File.ReadAllText(catalog));
        Assert.Contains(store.All(), station => station.Id == "old");
    }
}
