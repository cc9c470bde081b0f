/*
 * Simulates a crawl server that walks each volume's folder tree depth-first, one folder per
 * request. SetAvailableVolumes must be called first: it stores the volume list and links the
 * shared MockServerUserState to the state handler, so ContinueSearch, ReportSearchResults and
 * StateHandler all read and write the same per-volume SimpleDepthFirstCrawlerState objects.
 * ContinueSearch picks one volume and asks for its current folder. ReportSearchResults moves that
 * volume's position forward once a folder's files have been reported in full, and stamps the
 * completion time when the whole tree has been walked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// Simulates an external crawl server by depth-first mindscape
    /// </summary>
    public class MockServerDepthFirstDriver : ICrawlDriver
    {
        /// <summary>
        /// Per-volume crawl positions; the single state object read by ContinueSearch, updated by
        /// ReportSearchResults and persisted through stateHandler.
        /// </summary>
        private readonly MockServerUserState myState = new MockServerUserState();

        /// <summary>
        /// Until SetAvailableVolumes assigns its State, every call on this handler throws
        /// InvalidOperationException.
        /// </summary>
        private readonly MockServerUserStateSerializer stateHandler = new MockServerUserStateSerializer();

        /// <summary>
        /// Ordinal and case-insensitive; used only for the second path test in FindPathMatch.
        /// </summary>
        private static StringComparison PathComparer = StringComparison.OrdinalIgnoreCase;

        /// <inheritdoc />
        public void SetAvailableVolumes(FolderMoniker[] availableVolumes)
        {
            myState.AvailableVolumes = availableVolumes;
            // Links the handler to the live state, so a later Deserialize replaces the very
            // positions this driver uses.
            stateHandler.State = myState;
        }

        /// <inheritdoc />
        public ICrawlStateHandler StateHandler
        {
            get
            {
                return stateHandler;
            }
        }

        /// <inheritdoc />
        public CrawlRequestModel ContinueSearch()
        {
            var availableVolumes = myState.AvailableVolumes;
            if (availableVolumes == null) throw new InvalidOperationException(Utils.FormatInvariant($"{nameof(myState.AvailableVolumes)} must not be null"));
            if (availableVolumes.Length == 0) throw new InvalidOperationException(Utils.FormatInvariant($"{nameof(myState.AvailableVolumes)} must contain at least one element"));
            // Starts as the first volume's state, so with a single volume that volume is always
            // chosen.
            SimpleDepthFirstCrawlerState oldestSearch = null;
            foreach (var availableVolume in availableVolumes)
            {
                var volumeId = availableVolume.VolumeId;
                var currentState = myState.GetCrawlerStateByVolume(volumeId);
                if (oldestSearch == null)
                {
                    oldestSearch = currentState;
                }

                // A null folder means the volume never started or its walk finished. It is
                // restarted at the volume root but not compared by completion time in this pass,
                // so only volumes already in progress can displace the first volume's pick, and
                // only when their LastSearchCompletedUtc is earlier.
                if (currentState.CurrentSearchFolder == null)
                {
                    currentState.CurrentSearchFolder = new SimpleDepthFirstCrawlerFolderState(availableVolume.FullPath);
                }
                else
                {
                    if (oldestSearch.LastSearchCompletedUtc > currentState.LastSearchCompletedUtc)
                    {
                        oldestSearch = currentState;
                    }
                }
            }

            // Exactly one folder request per call; Files is left null.
            var result = new CrawlRequestModel();
            result.CrawlFolders = new[]
            {
                ResumeSearch(oldestSearch)
            };

            return result;
        }

        /// <summary>
        /// Asks for a full rescan of the volume's current folder and passes the stored
        /// SearchAnchor, so a partial listing resumes where the last report stopped.
        /// </summary>
        private static CrawlFolderRequestModel ResumeSearch(SimpleDepthFirstCrawlerState state)
        {
            var path = state.CurrentSearchFolder.ResolveCurrentFolderPath;
            return new CrawlFolderRequestModel
            {
                Folder = new FolderMoniker
                {
                    VolumeId = state.VolumeId,
                    FullPath = path
                },
                RescanFiles = true,
                RescanFolders = true,
                SearchAnchor = state.SearchAnchor
            };
        }

        /// <inheritdoc />
        public void ReportSearchResults(CrawlDriverReportResults results)
        {
            if (results == null) throw new ArgumentNullException("results");
            // Folder results are processed before file results; a null array in either is skipped.
            if (results.Folders != null)
            {
                ReportSearchResults(results.Folders);
            }

            if (results.Files != null)
            {
                ReportFileResults(results.Files);
            }
        }

        /// <summary>
        /// Takes care of incoming FileResultModels
        /// </summary>
        /// <param name="fileResults">The results</param>
        protected virtual void ReportFileResults(FileResultModel[] fileResults)
        {
        }

        /// <summary>
        /// Expands the search of the folder path found from <see cref="ContinueSearch"/>
        /// </summary>
        /// <param name="crawlResults">The results found</param>
        protected virtual void ReportSearchResults(CrawlFolderResultModel[] crawlResults)
        {
            if (crawlResults == null) throw new ArgumentNullException("crawlResults");
            foreach(var crawlResult in crawlResults)
            {
                var volumeId = crawlResult.Folder.VolumeId;
                var current = myState.GetCrawlerStateByVolume(volumeId);
                // Finds or creates the node for the reported folder on this volume's current chain
                // and makes it the current position, even when nothing below changes.
                var matchedState = FindPathMatch(current == null ? null : current.CurrentSearchFolder, crawlResult.Folder);
                current.CurrentSearchFolder = matchedState;
                // The anchor is stored on every report; after a partial result the position stays
                // on this folder, so the next ContinueSearch resumes there with that anchor.
                current.SearchAnchor = crawlResult.SearchAnchor;
                // Subfolder paths are recorded only from a complete listing; a partial or null one
                // keeps the node's earlier KnownSubfolders.
                if (!crawlResult.SubfoldersPartial)
                {
                    if (crawlResult.Subfolders != null)
                    {
                        matchedState.KnownSubfolders = crawlResult.Subfolders.Select(f => f.FullPath).ToArray();
                    }
                }

                // The walk moves on only after a complete, non-null file listing; otherwise the
                // same folder is requested again.
                if (!crawlResult.FoundFilesPartial)
                {
                    if (crawlResult.FoundFiles != null)
                    {
                        matchedState = FindNextSubfolder(matchedState);
                        current.CurrentSearchFolder = matchedState;
                        // Null means the root's subfolders are exhausted: the volume's walk is
                        // finished, it counts as done for HasCompleted, and the next
                        // ContinueSearch restarts it at the root.
                        if (matchedState == null)
                        {
                            current.LastSearchCompletedUtc = DateTime.UtcNow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Advances the index, then returns a new child node for the next known subfolder. With two
        /// known subfolders and index 0, the index becomes 1 and a node for the second entry is
        /// returned with matchedState as parent; from index 1 it becomes 2, so the method climbs to
        /// Parent and advances that node instead. A node with no KnownSubfolders counts as
        /// exhausted, and climbing past the top returns null.
        /// </summary>
        private static SimpleDepthFirstCrawlerFolderState FindNextSubfolder(SimpleDepthFirstCrawlerFolderState matchedState)
        {
            matchedState.CurrentSubfolderIndex++;
            if (matchedState.KnownSubfolders == null || matchedState.CurrentSubfolderIndex >= matchedState.KnownSubfolders.Length)
            {
                matchedState = matchedState.Parent;
                if (matchedState == null)
                {
                    return null;
                }

                return FindNextSubfolder(matchedState);
            }

            return new SimpleDepthFirstCrawlerFolderState(matchedState.KnownSubfolders[matchedState.CurrentSubfolderIndex], matchedState);
        }

        /// <summary>
        /// Walks up the Parent chain from the current node. A node whose FolderPath equals the
        /// reported path exactly is reused; a node whose ResolveCurrentFolderPath equals it
        /// ignoring case gets a new child for the reported path; when the chain runs out, the new
        /// node has no parent.
        /// </summary>
        private static SimpleDepthFirstCrawlerFolderState FindPathMatch(SimpleDepthFirstCrawlerFolderState source, IFolderModelInfo folderInfo)
        {
            if (source != null)
            {
                if (source.FolderPath == folderInfo.FullPath)
                {
                    return source;
                }

                if (!String.Equals(source.ResolveCurrentFolderPath, folderInfo.FullPath, PathComparer))
                {
                    return FindPathMatch(source.Parent, folderInfo);
                }
            }

            return new SimpleDepthFirstCrawlerFolderState(folderInfo.FullPath, source);
        }
    }

    /// <summary>
    /// In-memory registry of per-volume crawl states keyed by volume id, plus the volume list last
    /// set.
    /// </summary>
    internal class MockServerUserState
    {
        private readonly Dictionary<string, SimpleDepthFirstCrawlerState> folderStateSearch = new Dictionary<string, SimpleDepthFirstCrawlerState>();

        public FolderMoniker[] AvailableVolumes
        {
            get;
            set;
        }

        /// <summary>
        /// Creates and registers an empty state on first lookup, so it never returns null; a null
        /// volumeId makes the dictionary throw ArgumentNullException.
        /// </summary>
        public SimpleDepthFirstCrawlerState GetCrawlerStateByVolume(string volumeId)
        {
            if (folderStateSearch.ContainsKey(volumeId))
            {
                return folderStateSearch[volumeId];
            }

            var state = new SimpleDepthFirstCrawlerState
            {
                VolumeId = volumeId
            };

            Add(state);
            return state;
        }

        /// <summary>
        /// Drops every per-volume state and the volume list; Deserialize calls it before reloading.
        /// </summary>
        public void Clear()
        {
            folderStateSearch.Clear();
            AvailableVolumes = null;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a state with the same VolumeId is already
        /// registered.
        /// </summary>
        public void Add(SimpleDepthFirstCrawlerState state)
        {
            folderStateSearch.Add(state.VolumeId, state);
        }

        /// <summary>
        /// A live view of the stored states rather than a copy, so it reflects later additions and
        /// clearing.
        /// </summary>
        public IEnumerable<SimpleDepthFirstCrawlerState> InnerState
        {
            get
            {
                return folderStateSearch.Values;
            }
        }
    }
}
