namespace Weldebex.Radio.Tests;

public sealed class PlaylistShuffleTests
{
    static PlaylistTab Tab(params string[] tracks) => new() { Tracks = [.. tracks], ShuffleEnabled = true };

    [Fact]
    public void ResetOrdersEveryTrackOnceAndAvoidsTheLastPlayedFirst()
    {
        // Reset orders at random; twenty runs make a lucky pass unlikely.
        for (int i = 0; i < 20; i++)
        {
            var tab = Tab("a", "b", "c", "A");
            PlaylistShuffle.Reset(tab, "b");
            // "a" and "A" count as one track, so four entries leave three.
            Assert.Equal(3, tab.ShuffleOrder.Count);
            Assert.NotEqual("b", tab.ShuffleOrder[0]);
            Assert.Equal((-1, -1), (tab.ShufflePosition, tab.ShuffleFrontier));
        }
    }

    [Fact]
    public void AutomaticStepContinuesFromTheFrontierAfterSteppingBack()
    {
        var tab = Tab("a", "b", "c", "d");
        tab.ShuffleOrder = ["a", "b", "c", "d"];
        Assert.Equal("a", PlaylistShuffle.Step(tab, 1, false, _ => true));
        Assert.Equal("b", PlaylistShuffle.Step(tab, 1, false, _ => true));
        Assert.Equal("a", PlaylistShuffle.Step(tab, -1, false, _ => true));
        Assert.Equal("b", PlaylistShuffle.Step(tab, 1, false, _ => true));
        PlaylistShuffle.Step(tab, -1, false, _ => true);
        // The position is back at "a", but an automatic step resumes after the frontier at "b" and
        // skips "c", which the filter refuses.
        Assert.Equal("d", PlaylistShuffle.Step(tab, 1, true, track => track != "c"));
        // Past the last entry an automatic step gives null.
        Assert.Null(PlaylistShuffle.Step(tab, 1, true, _ => true));
        Assert.False(PlaylistShuffle.HasStep(tab, 1));
    }

    [Fact]
    public void ChosenTrackBecomesHistoryAndNewTracksComeAfterTheFrontier()
    {
        var tab = Tab("a", "b", "c");
        tab.ShuffleOrder = ["a", "b", "c"];
        PlaylistShuffle.Choose(tab, "c");
        Assert.Equal(["c", "a", "b"], tab.ShuffleOrder);
        Assert.Equal((0, 0), (tab.ShufflePosition, tab.ShuffleFrontier));
        tab.Tracks.Add("d");
        PlaylistShuffle.AddNewTracks(tab);
        // New tracks go after the frontier, so the played "c" keeps index 0.
        Assert.Equal("c", tab.ShuffleOrder[0]);
        Assert.Contains("d", tab.ShuffleOrder);
    }

    [Fact]
    public void NormalizeDropsBlankAndDuplicatePathsAndClampsPositions()
    {
        var tab = Tab("a", "b");
        tab.ShuffleOrder = ["a", null!, " ", "A", "b"];
        tab.ShufflePosition = 7;
        tab.ShuffleFrontier = 0;
        PlaylistShuffle.Normalize(tab);
        Assert.Equal(["a", "b"], tab.ShuffleOrder);
        // Position 7 clamps to the last index, 1, and the frontier is raised to it.
        Assert.Equal((1, 1), (tab.ShufflePosition, tab.ShuffleFrontier));
    }
}

public sealed class StationFamiliesTests
{
    static Station Station(string name, string homepage = "", string id = "x", string country = "NL") => new(id, name, country, "", "", ["https://example.org/a.mp3"], Homepage: homepage);

    [Fact]
    public void KeysPreferTheFamilySiteThenTheNameThenTheHomepageHost()
    {
        // The family found from the homepage host wins over the name.
        Assert.Equal("family:Sky Radio", StationFamilies.Key(Station("Radio 538 on Sky", "https://live.skyradio.nl/x")));
        Assert.Equal("family:Radio 10", StationFamilies.Key(Station("Radio 10 Gold")));
        Assert.Equal("site:radio100.example", StationFamilies.Key(Station("Radio 100", "https://www.radio100.example/live")));
        Assert.Equal("site:notbbc.co.uk", StationFamilies.Key(Station("Not The Beeb", "https://notbbc.co.uk")));
        // A listing host such as tunein.com keys nothing, so the id is used.
        Assert.Equal("id:y", StationFamilies.Key(Station("Unknown", "https://tunein.com/radio/unknown", "y")));
        Assert.Equal("id:z", StationFamilies.Key(Station("Radio Paradise", "", "z", "BE")));
    }

    [Fact]
    public void GroupChannelsMakesFamiliesAdjacentInFirstAppearanceOrder()
    {
        var stations = new[] { Station("NPO Radio 2", id: "1"), Station("Jazz", "https://jazz.example", "2"), Station("NPO Radio 2 Soul", id: "3"), Station("Jazz Two", "https://jazz.example/two", "4") };
        // Families stay in the order their first member appears.
        Assert.Equal(["1", "3", "2", "4"], StationFamilies.GroupChannels(stations).Select(station => station.Id));
        Assert.Equal("https://jazz.example/favicon.ico", StationFamilies.WebsiteIcon(stations[1]));
        Assert.Equal("", StationFamilies.WebsiteIcon(Station("Listed", "https://www.radio.net/s/listed")));
    }
}
