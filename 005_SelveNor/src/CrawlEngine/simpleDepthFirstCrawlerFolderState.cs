/*
 * Holds one folder's place in a depth-first walk: its path, a parent link leading back to the
 * root, its listed subfolders, and an index into that list.
 */
namespace SelveNor.CrawlEngine {
    internal class SimpleDepthFirstCrawlerFolderState {
        readonly string folderPath;

        public string FolderPath {
            get { return folderPath; }
        }

        public int CurrentSubfolderIndex { get; set; }
        string[] knownSubfolders;
        public string[] KnownSubfolders {
            get { return knownSubfolders; }
            set { knownSubfolders = value; }
        }

        readonly SimpleDepthFirstCrawlerFolderState parent;
        public SimpleDepthFirstCrawlerFolderState Parent {
            get { return parent; }
        }

        public SimpleDepthFirstCrawlerFolderState(string folderPath)
            : this(folderPath, null) {
        }

        public SimpleDepthFirstCrawlerFolderState(string folderPath, SimpleDepthFirstCrawlerFolderState parent) {
            this.folderPath = folderPath;
            this.parent = parent;
            // Starting at -1 means no subfolder has been picked yet.
            CurrentSubfolderIndex = -1;
        }

        public string ResolveCurrentFolderPath {
            get {
                // A non-negative index needs KnownSubfolders set and long enough; for example,
                // index 1 returns the second entry, while -1 falls through to FolderPath.
                if (CurrentSubfolderIndex >= 0) {
                    return KnownSubfolders[CurrentSubfolderIndex];
                }
                return FolderPath;
            }
        }
    }
}
