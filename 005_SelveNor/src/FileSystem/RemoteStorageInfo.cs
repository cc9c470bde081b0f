/*
 * Holds the settings of one remote storage link and a cache of parent-folder chains keyed by
 * folder id. Set records each edit in HasChanged, while assigning KnownFolders replaces the cache
 * and clears that flag.
 */
using System.Collections.Concurrent;
using System.Globalization;
using SelveNor;


namespace SelveNor.FileSystem;

public class RemoteStorageInfo
{
	/// <summary>
	/// Keyed by the leaf folder id with the default comparer, which is case-sensitive.
	/// </summary>
	private readonly ConcurrentDictionary<string, RemoteFolderPathStorageElement> knownFolders = new();

	public string ApiKey { get; set; }
	public Uri BaseUri { get; set; }
	public string ShareId { get; set; }

	public string LocalRootPath { get; set; }

	public string LastSyncAnchor { get; set; }

	public RemoteFolderPathStorageElement[] KnownFolders
	{
		get {
			var ary = knownFolders.Values.ToArray();
			// Sorted by leaf id ignoring case, so the array order does not follow dictionary
			// order.
			Array.Sort(ary, (x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Leaf.Id, y.Leaf.Id));
			return ary;
		}
		// A duplicate leaf id throws, leaving the entries added before it in the cache.
		set {
			knownFolders.Clear();
			ClearHasChanged();
			if (value is not null)
				foreach (var pair in value)
					if (!knownFolders.TryAdd(pair.Leaf.Id, pair))
						throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
							"Duplicate {0}: {1}", nameof(pair.Leaf), pair.Leaf));
		}
	}

	/// <summary>
	/// Returns null for a folder id that is not cached.
	/// </summary>
	public RemoteMoniker[] GetParentFolderChain(string folderId) => knownFolders.TryGetValue(folderId, out var mo) ? mo.FolderChain : null;

	public bool HasChanged { get; internal set; }

	public void ClearHasChanged()
	{
		HasChanged = false;
	}

	/// <summary>
	/// A null chain removes the entry and marks a change only if an entry existed; otherwise the
	/// entry is added or replaced and HasChanged is always set.
	/// </summary>
	public void Set(RemoteMoniker folderId, RemoteMoniker[] chain)
	{
		RemoteFolderPathStorageElement el;
		if (chain is null) {
			if (knownFolders.TryRemove(folderId.Id, out el)) {
				HasChanged = true;
			}
			return;
		}
		el = new RemoteFolderPathStorageElement{
			FolderChain = chain,
			Leaf = folderId,
		};
		knownFolders.AddOrUpdate(folderId.Id, el, (s, e) => el);
		HasChanged = true;
	}
}

public struct RemoteFolderPathStorageElement
{
	public RemoteMoniker Leaf { get; set; }
	public RemoteMoniker[] FolderChain { get; set; }
}
