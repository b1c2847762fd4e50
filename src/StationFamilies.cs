/*
 * Sorts radio stations into known broadcaster families, first by their homepage host and then by
 * name prefix. The family or homepage site gives a grouping key and, where known, an artwork URL.
 * Directory, social and streaming hosts are never taken as a station's own site, so stations
 * listed on those fall back to their id.
 */
namespace Weldebex.Radio;

internal static class StationFamilies
{
    /// <summary>
    /// Prefixes are matched against the start of the compacted station name. Sites are matched
    /// against the homepage host, including subdomains. Artwork is empty when a family has no known
    /// icon.
    /// </summary>
    private sealed record Family(string Name, string[] Prefixes, string[] Sites, string Artwork = "");

    /// <summary>
    /// Order matters: Find returns the first family that matches, so an earlier entry wins when a
    /// station matches several.
    /// </summary>
    private static readonly Family[] Known =
    {
        new("Radio Paradise", new[] { "radioparadise" }, new[] { "radioparadise.com" }, "https://radioparadise.com/apple-touch-icon.png"),
        new("Radio 10", new[] { "radio10" }, new[] { "radio10.nl" }, "https://www.radio10.nl/favicon.ico"),
        new("Radio 538", new[] { "radio538", "538" }, new[] { "538.nl" }, "https://www.538.nl/icons/radio538/apple-icon-144x144.png"),
        new("Sky Radio", new[] { "skyradio" }, new[] { "skyradio.nl" }, "https://www.skyradio.nl/favicon.ico"),
        new("Qmusic", new[] { "qmusic" }, new[] { "qmusic.nl" }),
        new("100% NL", new[] { "100nl" }, new[] { "100p.nl", "100procentnl.nl" }, "https://www.100p.nl/100p/favicon.ico"),
        new("SLAM!", new[] { "slam" }, new[] { "slam.nl" }, "https://www.slam.nl/favicon.ico"),
        new("KINK", new[] { "kink" }, new[] { "kink.nl", "kinkfm.nl" }, "https://kink.nl/static/apple-touch-icon.png"),
        new("Sublime", new[] { "sublime" }, new[] { "sublime.nl" }, "https://www.sublime.nl/sublime/favicon.ico"),
        new("NPO Radio 1", new[] { "nporadio1" }, new[] { "nporadio1.nl" }, "https://www.nporadio1.nl/apple-touch-icon.png"),
        new("NPO Radio 2", new[] { "nporadio2" }, new[] { "nporadio2.nl" }, "https://www.nporadio2.nl/apple-touch-icon.png"),
        new("NPO 3FM", new[] { "npo3fm", "3fm" }, new[] { "npo3fm.nl" }, "https://www.npo3fm.nl/apple-touch-icon.png"),
        new("NPO Klassiek", new[] { "npoklassiek", "nporadio4" }, new[] { "npoklassiek.nl", "nporadio4.nl" }, "https://www.npoklassiek.nl/apple-touch-icon.png"),
        new("NPO Radio 5", new[] { "nporadio5" }, new[] { "nporadio5.nl" }, "https://www.nporadio5.nl/apple-touch-icon.png"),
        new("FunX", new[] { "npofunx", "funx" }, new[] { "funx.nl" }, "https://www.funx.nl/apple-touch-icon.png"),
        new("Radio Veronica", new[] { "radioveronica" }, new[] { "radioveronica.nl" }),
        new("Arrow Classic Rock", new[] { "arrowclassicrock" }, new[] { "arrow.nl" }),
        new("Concertzender", new[] { "concertzender" }, new[] { "concertzender.nl" }),
        new("Pinguin Radio", new[] { "pinguin" }, new[] { "pinguinradio.com" }),
        new("SomaFM", new[] { "somafm" }, new[] { "somafm.com" }),
        new("Radio Record", new[] { "radiorecord" }, new[] { "radiorecord.ru" }),
        new("Dance Wave!", new[] { "dancewave" }, new[] { "dancewave.online" }),
        new("Jazz Radio", [], new[] { "jazzradio.fr" }),
        new("FIP", [], new[] { "fip.fr" }),
        new("Absolute Radio", new[] { "absoluteradio" }, new[] { "absoluteradio.co.uk" }),
        new("Classic FM", [], new[] { "classicfm.com" }),
        new("BBC", new[] { "bbcradio" }, new[] { "bbc.co.uk" }),
        new("Radio Caroline", new[] { "radiocaroline" }, new[] { "radiocaroline.co.uk" })
    };

    /// <summary>
    /// Hosts that list many stations, so a homepage on one of them cannot identify a single
    /// broadcaster or give it a favicon.
    /// </summary>
    private static readonly string[] DirectoryHosts =
    {
        "tunein.com", "radio.net", "radio.de", "radio.fr", "onlineradiobox.com", "mytuner-radio.com",
        "facebook.com", "instagram.com", "youtube.com", "radio.co", "streamtheworld.com", "wikipedia.org",
        "radio-browser.info", "streema.com", "radioline.co", "listenlive.eu", "mp3streams.nl"
    };

    /// <summary>
    /// True for an exact match or any subdomain, case-insensitively; "m.bbc.co.uk" matches
    /// "bbc.co.uk", but "notbbc.co.uk" does not, because of the leading dot.
    /// </summary>
    private static bool IsHost(string host, string site) => host.Equals(site, StringComparison.OrdinalIgnoreCase) ||
                                                            host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase);
    private static Family? Find(Station station)
    {
        // A missing or relative homepage leaves the host empty, which matches no site, so only
        // name prefixes can then apply.
        string host = Uri.TryCreate(station.Homepage, UriKind.Absolute, out Uri? homepage) ? homepage.IdnHost : "";
        Family? match = Known.FirstOrDefault(f => f.Sites.Any(site => IsHost(host, site)));
        if (match != null) return match;
        string name = Station.CompactName(station.Name);
        // A radioparadise.eu homepage, or a Belgian station with that exact compacted name, gets
        // no family even though its name would match the Radio Paradise prefix.
        if (IsHost(host, "radioparadise.eu") || station.Country == "BE" && name.Equals("radioparadise", StringComparison.OrdinalIgnoreCase)) return null;
        return Known.FirstOrDefault(f => f.Prefixes.Any(prefix => MatchesName(station.Name, name, prefix)));
    }
    private static bool MatchesName(string label, string compact, string prefix)
    {
        if (!compact.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // Only these number-bearing prefixes need the extra check; every other prefix matches on
        // its start alone.
        if (prefix is not "radio10" and not "radio538" and not "538") return true;
        // Skips to the first digit of the original label, then looks just past the 2 or 3 digits
        // the brand uses.
        int offset = prefix == "radio10" ? 2 : 3, i = 0;
        while (i < label.Length && !char.IsDigit(label[i])) i++;
        int end = i + offset;
        // "Radio 10": the first digit is at 6, end is 8, which equals the length, so it matches.
        // "Radio 100": end 8 holds '0', so it does not match.
        return end >= label.Length || !char.IsDigit(label[end]);
    }
    internal static string Key(Station station)
    {
        if (Find(station) is { Name: var name }) return "family:" + name;
        if (Uri.TryCreate(station.Homepage, UriKind.Absolute, out Uri? uri) &&
            !DirectoryHosts.Any(host => IsHost(uri.IdnHost, host)))
        {
            string site = uri.IdnHost.ToLowerInvariant();
            return "site:" + (site.StartsWith("www.", StringComparison.Ordinal) ? site[4..] : site);
        }
        return "id:" + station.Id;
    }
    internal static string OfficialArtwork(Station station) => Find(station)?.Artwork ?? "";
    /// <summary>
    /// Builds "/favicon.ico" at the homepage root, dropping any path. It is empty for missing,
    /// relative or directory homepages.
    /// </summary>
    internal static string WebsiteIcon(Station station) => Uri.TryCreate(station.Homepage, UriKind.Absolute, out Uri? homepage) &&
        !DirectoryHosts.Any(host => IsHost(homepage.IdnHost, host))
        ? ArtworkCache.CleanUrl(new Uri(homepage, "/favicon.ico").AbsoluteUri) : "";
    /// <summary>
    /// GroupBy keeps keys in order of first appearance and stations in input order within each key,
    /// so stations sharing a key become adjacent without any other reordering.
    /// </summary>
    internal static IEnumerable<Station> GroupChannels(IEnumerable<Station> stations) => stations.GroupBy(Key).SelectMany(group => group);
}
