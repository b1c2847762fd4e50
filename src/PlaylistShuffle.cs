/*
 * Keeps a per-tab shuffled play order in which entries up to ShuffleFrontier have already been
 * reached and entries after it are still to come, with ShufflePosition marking the current one.
 * Reset builds a fresh order, AddNewTracks slots later additions into the unreached part, and
 * Choose and Step move the position, drawing a picked or stepped-to track into the reached part.
 */
namespace Weldebex.Radio;

static class PlaylistShuffle
{
	static readonly StringComparer Paths = LocalPlaylist.PathComparer;

	public static void Normalize(PlaylistTab tab)
	{
		tab.ShuffleOrder = [.. (tab.ShuffleOrder ?? []).OfType<string>().Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(Paths)];
		// Position stays in -1..Count-1 and the frontier between position and the end; on an empty
		// order both become -1.
		tab.ShufflePosition = Math.Clamp(tab.ShufflePosition, -1, tab.ShuffleOrder.Count - 1);
		tab.ShuffleFrontier = Math.Clamp(tab.ShuffleFrontier, tab.ShufflePosition, tab.ShuffleOrder.Count - 1);
	}

	public static void Reset(PlaylistTab tab, string avoidFirst = null)
	{
		var order = tab.Tracks.Distinct(Paths).ToArray();
		Random.Shared.Shuffle(order);
		if (order.Length > 1 && Paths.Equals(order[0], avoidFirst))
		{
			// Next's upper bound is exclusive and its lower bound is 1, so the first track is
			// swapped with a random later one, never with itself.
			int swap = Random.Shared.Next(1, order.Length);
			(order[0], order[swap]) = (order[swap], order[0]);
		}
		tab.ShuffleOrder = [.. order];
		tab.ShufflePosition = tab.ShuffleFrontier = -1;
	}

	public static void AddNewTracks(PlaylistTab tab)
	{
		var known = tab.ShuffleOrder.ToHashSet(Paths);
		// known.Add returns true only for unseen paths, so this both picks out new tracks and
		// skips duplicates within Tracks.
		foreach (string path in tab.Tracks.Where(known.Add))
			tab.ShuffleOrder.Insert(Random.Shared.Next(tab.ShuffleFrontier + 1, tab.ShuffleOrder.Count + 1), path);
	}

	public static void Choose(PlaylistTab tab, string path)
	{
		AddNewTracks(tab);
		int index = tab.ShuffleOrder.FindIndex(entry => Paths.Equals(entry, path));
		if (index < 0) return;
		// A track picked from the unreached part moves to just after the frontier, which advances
		// onto it, so it is not met again later in the order.
		if (index > tab.ShuffleFrontier)
		{
			tab.ShuffleOrder.RemoveAt(index);
			index = ++tab.ShuffleFrontier;
			tab.ShuffleOrder.Insert(index, path);
		}
		tab.ShufflePosition = index;
	}

	public static bool HasStep(PlaylistTab tab, int direction)
	{
		var available = tab.Tracks.ToHashSet(Paths);
		return Find(tab, direction, false, available.Contains) >= 0;
	}

	public static string Step(PlaylistTab tab, int direction, bool automatic, Predicate<string> available)
	{
		AddNewTracks(tab);
		int index = Find(tab, direction, automatic, available);
		if (index < 0) return null;
		tab.ShufflePosition = index;
		tab.ShuffleFrontier = Math.Max(index, tab.ShuffleFrontier);
		return tab.ShuffleOrder[index];
	}

	static int Find(PlaylistTab tab, int direction, bool automatic, Predicate<string> available)
	{
		// Automatic forward steps continue after the frontier, so after stepping back through
		// history playback resumes with unreached tracks; other steps move from the current
		// position.
		int start = automatic && direction > 0 ? tab.ShuffleFrontier : tab.ShufflePosition;
		for (int index = start + direction; index >= 0 && index < tab.ShuffleOrder.Count; index += direction)
			if (available(tab.ShuffleOrder[index])) return index;
		return -1;
	}
}
