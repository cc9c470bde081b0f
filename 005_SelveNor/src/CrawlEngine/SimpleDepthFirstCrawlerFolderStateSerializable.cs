/*
 * Converts a live folder-node chain to and from a public, XML-friendly form. Each node keeps its
 * path, known subfolder paths and subfolder index, and nests its whole Parent chain, so a
 * serialized node carries the path back to its topmost ancestor.
 */
namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// A serializable folder state
    /// </summary>
    public class SimpleDepthFirstCrawlerFolderStateSerializable
    {
        /// <summary>
        /// Rebuilds the parents first through recursion; a null input or a missing Parent ends the
        /// chain.
        /// </summary>
        internal static SimpleDepthFirstCrawlerFolderState Deserialize(SimpleDepthFirstCrawlerFolderStateSerializable state)
        {
            if (state == null) return null;
            return new SimpleDepthFirstCrawlerFolderState(state.Path, Deserialize(state.Parent))
            {
                CurrentSubfolderIndex = state.FolderIndex,
                KnownSubfolders = state.Folders
            };
        }

        /// <summary>
        /// Recursion depth equals the chain length, one level per ancestor.
        /// </summary>
        internal static SimpleDepthFirstCrawlerFolderStateSerializable Serialize(SimpleDepthFirstCrawlerFolderState state)
        {
            if (state == null) return null;
            return new SimpleDepthFirstCrawlerFolderStateSerializable
            {
                FolderIndex = state.CurrentSubfolderIndex,
                Folders = state.KnownSubfolders,
                Path = state.FolderPath,
                Parent = Serialize(state.Parent)
            };
        }

        public string Path
        {
            get;
            set;
        }

        public SimpleDepthFirstCrawlerFolderStateSerializable Parent
        {
            get;
            set;
        }

        public string[] Folders
        {
            get;
            set;
        }

        public int FolderIndex
        {
            get;
            set;
        }
    }
}
