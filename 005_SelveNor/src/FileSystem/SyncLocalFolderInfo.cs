/*
 * Wraps a local directory for synchronization: it creates, deletes, renames and moves the folder,
 * exposes the remote folder info stored for it through the LocalFolderInfoProvider, and enumerates
 * its files and subfolders. The provider's container is fetched on first use and then reused. File
 * enumerators skip names already marked visited and entries the provider rejects for upload.
 */
using SelveNor;

namespace SelveNor.FileSystem;

public class SyncLocalFolderInfo : ISyncLocalFolderInfo, ISyncLocalObject
{
	private readonly LocalFolderInfoProvider _infoProvider;
	private ILocalFilesInfoContainer localFileContainer;

	public DirectoryInfo Folder { get; private set; }

	public SyncLocalFolderInfo(DirectoryInfo folder, LocalFolderInfoProvider infoProvider)
	{
		Folder = folder;
		this._infoProvider = infoProvider;
	}

	public bool Exists => Folder.Exists;

	public void Refresh()
	{
		Folder.Refresh();
	}

	public string Name => Folder.Name;

	public void Create()
	{
		Folder.Create();
	}

	/// <summary>
	/// Hidden entries do not count as content: the folder is deleted only if everything in it is
	/// hidden, and those entries are deleted first. Any visible entry returns false before anything
	/// is deleted.
	/// </summary>
	public bool DeleteIfEmpty()
	{
		var hidden = new List<FileSystemInfo>();
		foreach (var fi in Folder.EnumerateFileSystemInfos()) {
			if ((fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
				hidden.Add(fi);
			else
				return false;
		}
		foreach (var fi in hidden)
			fi.Delete();
		Folder.Delete();
		return true;
	}

	/// <summary>
	/// Rename and Move only build an executor; nothing is moved until Execute is called.
	/// </summary>
	public IFolderMoveExecutor Rename(string newName) => CreateMoveExecutor(Path.Combine(Folder.Parent.FullName, newName));

	/// <summary>
	/// The new parent must be a SyncLocalFolderInfo, and the folder keeps its own name under it.
	/// </summary>
	public IFolderMoveExecutor Move(ISyncLocalFolderInfo newParent) => CreateMoveExecutor(Path.Combine(((SyncLocalFolderInfo)newParent). Folder.FullName, this.Folder.Name));

	private MoveHelper CreateMoveExecutor(string newPath) => new() { FullPath = newPath, Folder = this.Folder,};

	private class MoveHelper : IFolderMoveExecutor
	{
		public string FullPath { get; set; }
		public DirectoryInfo Folder { get; set; }

		public void Execute()
		{
			// An IOException from the move is retried through Utils, here with the arguments 5 and
			// 100 ms.
			Utils.ExecuteWithRetriesOnException<IOException>(ExecuteInner, 5, TimeSpan.FromMilliseconds(100));
		}

		private void ExecuteInner()
		{
			try {
				Folder.MoveTo(FullPath);
			} catch (IOException) {
				// An exception might occur in case there is an empty
				// folder at the specified path. Deal with it.
				var folderInfo = new DirectoryInfo(FullPath);
				// Only when the target directory exists is it removed and the move tried once
				// more; a target with content makes the non-recursive Delete throw.
				if (folderInfo.Exists) {
					folderInfo.Delete();
					// Retry.
					Folder.MoveTo(FullPath);
				} else {
					// The exception was something else. Rethrow it.
					throw;
				}
			}
		}
	}

	private IRemoteFolderInfoContainer RemoteFolderContainer => LocalFileContainer;
	/// <summary>
	/// Fetched from the provider on first access and reused afterwards.
	/// </summary>
	private ILocalFilesInfoContainer LocalFileContainer => localFileContainer ??= _infoProvider.GetLocalFilesInfo(this);

	public RemoteFolderInfo RemoteFolder {
		get => RemoteFolderContainer.RemoteFolderInfo;
		set => RemoteFolderContainer.RemoteFolderInfo = value;
	}

	/// <summary>
	/// Returns a copy of the stored remote folder without its stored children, whose Files are the
	/// mapped infos of the local files, skipping files that have none; Folders stays null.
	/// </summary>
	public RemoteFolderInfo RemoteFolderWithFiles()
	{
		var folder = LocalFileContainer.RemoteFolderInfo.CloneWithoutChildren();
		folder.Files = LocalFileContainer.Files.Select(f => f.MappedInfo).Where(f => f is not null).ToArray();
		return folder;
	}

	public string FolderPath => Folder.FullName;

	public IFileEnumerator CreateFileEnumerator()
	{
		return new FileEnumerator(Folder, _infoProvider);
	}

	private class FileEnumerator : IFileEnumerator
	{
		public FileEnumerator(DirectoryInfo folder, LocalFolderInfoProvider localFolderInfoProvider)
		{
			this.infoProvider = localFolderInfoProvider;
			// Visited names are compared with the provider's local file name comparer.
			this.visitedFiles = new(infoProvider.LocalFileNameComparer);
			this.folder = folder;
		}

		private readonly DirectoryInfo folder;
		private readonly HashSet<string> visitedFiles;
		private readonly LocalFolderInfoProvider infoProvider;

		public IEnumerable<ISyncLocalFileInfo> EnumerateFiles()
		{
			foreach (var file in folder.EnumerateFiles()) {
				// Enumeration is lazy, so a file marked visited while enumeration is still running
				// is also skipped.
				if (IsOkToUpload(file))
					yield return new SyncLocalFileInfo { File = file };
			}
			yield break;
		}

		private bool IsOkToUpload(FileSystemInfo info)
		{
			// Files and folders share one visited set, so marking a folder named X also hides a
			// file named X, and the reverse.
			return LocalFolderInfoProvider.IsOkToUpload(info) && (!visitedFiles.Contains(info.Name));
		}

		public IEnumerable<ISyncLocalFolderInfo> EnumerateFolders()
		{
			foreach (var folder in folder.EnumerateDirectories()) {
				if (IsOkToUpload(folder))
					yield return infoProvider.OpenFolder(folder, null);
			}
			yield break;
		}

		public ISyncLocalFolderInfo OpenSubfolder(string name)
		{
			var d = new DirectoryInfo(Path.Combine(folder.FullName, name));
			// Returns null when the subfolder is missing, rejected by the provider, or already
			// marked visited.
			if (d.Exists && IsOkToUpload(d))
				return infoProvider.OpenFolder(d, null);
			else
				return null;
		}

		public void MarkVisited(ISyncLocalFileInfo file)
		{
			// The cast requires an object created by this class; any other ISyncLocalFileInfo or
			// ISyncLocalFolderInfo throws InvalidCastException.
			visitedFiles.Add(((SyncLocalFileInfo)file).File.Name);
		}

		public void MarkVisited(ISyncLocalFolderInfo folder)
		{
			visitedFiles.Add(((SyncLocalFolderInfo)folder).Folder.Name);
		}
	}
}
