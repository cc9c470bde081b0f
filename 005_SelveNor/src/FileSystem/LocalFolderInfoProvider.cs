/*
 * Keeps per-folder sync state on the local disk and matches local files and subfolders to remote
 * ones. Each folder's state is a DatabaseMatchInfo read from a hidden info file in that folder and
 * cached by path. It is also indexed by remote folder id, and SaveInfo writes it back only when
 * its version counter has moved past the saved one. LocalFolderSynchronizer works through one
 * folder in stages: files linked by remote id first, then unlinked remote files resolved by size
 * and checksum or given new unique names, then subfolders matched by id, by their own info files,
 * or created. UpdateFileWorker compares a local file with its remote entry and last synced state
 * to pick a SyncAction.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
	public class LocalFolderInfoProvider : ILocalFolderInfoProvider, ILocalFileSystem, IDisposable
	{
		/// <summary>
		/// Shared by every instance; reads and writes the info file named by InfoFileName inside a
		/// given folder path.
		/// </summary>
		private static readonly LocalInfoSerializerHelper<DatabaseMatchInfo> dbSerializer = new LocalInfoSerializerHelper<DatabaseMatchInfo>(InfoFileName);
		/// <summary>
		/// Hands out disposable locks keyed by path. SaveInfo locks on the info file path, and the
		/// same holder is passed to every FileWriter and, when requested, to dbSerializer.Save.
		/// </summary>
		private readonly SemaphoreLockHolder holder = new SemaphoreLockHolder();

		/// <summary>
		/// Registers a shared instance of LocalFolderInfoProvider for both ILocalFolderInfoProvider and ILocalFileSystem
		/// so the internal state is synchronized between both interfaces
		/// </summary>
		public static void Register(SelveNor.DotNetCore.IClassFactory classFactory)
		{
			LocalFolderInfoProvider infoProvider = CreateForLocalFileSystem();
#pragma warning disable S3241
			// One object goes under both interfaces; two separate instances would each get their
			// own folder cache, remote id map and lock holder.
			classFactory.Register<ILocalFolderInfoProvider>(infoProvider);
			classFactory.Register<ILocalFileSystem>(infoProvider);
#pragma warning restore S3241
		}

		public static LocalFolderInfoProvider CreateForLocalFileSystem()
		{
			// Ordinal, case-insensitive name comparison, so "Report.txt" and "report.TXT" resolve
			// to the same entry in a folder's file index and subfolder map.
			return new LocalFolderInfoProvider(StringComparer.OrdinalIgnoreCase);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				holder.Dispose();
			}
		}

		/// <summary>
		/// The comparer is handed to every DatabaseMatchInfo this provider loads; the folder cache
		/// itself uses the dictionary's default string comparison for paths.
		/// </summary>
		public LocalFolderInfoProvider(StringComparer fileSystemComparer)
		{
			LocalFileNameComparer = fileSystemComparer;
			folders = new ConcurrentDictionary<string, DatabaseMatchInfo>();
		}

		public StringComparer LocalFileNameComparer { get; }

		public string ServerFolderName(ISyncLocalFolderInfo folderInfo)
		{
			// Works only with SyncLocalFolderInfo instances; any other implementation throws
			// InvalidCastException here.
			return ((SyncLocalFolderInfo)folderInfo).Folder.Name;
		}

		public IFileWriter CreateFileWriter(ISyncLocalFileInfo syncLocalFile)
		{
			// The writer shares this provider's lock holder with SaveInfo.
			return new FileWriter(((SyncLocalFileInfo)syncLocalFile).File, holder);
		}

		public IUpdateFileWorker CreateUpdateFileWorker(ISyncLocalFileInfo syncLocalFile)
		{
			SyncLocalFileInfo syncLocalFileInfo = (SyncLocalFileInfo)syncLocalFile;
			// The worker gets the remote entry and the last-synced snapshot that the synchronizer
			// stored on the file object.
			return new UpdateFileWorker(syncLocalFileInfo.File, syncLocalFileInfo.RemoteState, syncLocalFileInfo.LastSyncFileInfo, syncLocalFileInfo.LastSyncFileExists);
		}

		public IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo localFolder)
		{
			// A null remote info makes the synchronizer fall back to the folder's own RemoteFolder
			// without touching its saved state.
			return CreateFolderSynchronizer(localFolder, null);
		}

		public IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo localFolder, RemoteFolderInfo folderInfo)
		{
			return new LocalFolderSynchronizer(this, localFolder, folderInfo);
		}

		/// <summary>
		/// Folder path to loaded state, filled lazily by GetDatabaseMatchInfo, so every caller
		/// working on one folder shares and changes the same object.
		/// </summary>
		private readonly ConcurrentDictionary<string, DatabaseMatchInfo> folders;

		/// <summary>
		/// Name of general file that keeps track of state of the folder.
		/// </summary>
		private const string InfoFileName = ".lfinfo";

		/// <summary>
		/// Hidden files, the info file itself (exact-case name match) and files carrying
		/// FileWriter's temp or backup extension are never offered for upload.
		/// </summary>
		internal static bool IsOkToUpload(FileSystemInfo fileInfo)
		{
			if ((fileInfo.Attributes & FileAttributes.Hidden) != 0)
			{
				return false;
			}
			if (fileInfo.Name == InfoFileName)
			{
				return false;
			}
			string extension = Path.GetExtension(fileInfo.Name);
			// GetExtension keeps the dot, e.g. ".BAK" for "x.BAK", so it is removed before the
			// case-insensitive comparison.
			if (extension.Length > 0 && extension[0] == '.')
			{
				extension = extension.Substring(1);
			}
			return !string.Equals(extension, FileWriter.TempFileExtension, StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(extension, FileWriter.BackupFileExtension, StringComparison.OrdinalIgnoreCase);
		}

		#region Open folder

		public ISyncLocalFolderInfo OpenFolder(string folderPath)
		{
			return OpenFolder(folderPath, null);
		}

		public ISyncLocalFolderInfo OpenFolder(string folderPath, RemoteFolderInfo remoteFolderInfo)
		{
			return OpenFolder(new DirectoryInfo(folderPath), remoteFolderInfo);
		}

		/// <summary>
		/// Builds a new wrapper on every call; the remote info is attached only when one is given.
		/// </summary>
		public ISyncLocalFolderInfo OpenFolder(DirectoryInfo folder, RemoteFolderInfo remoteFolderInfo)
		{
			SyncLocalFolderInfo localFolder = new SyncLocalFolderInfo(folder, this);
			if (remoteFolderInfo != null)
			{
				localFolder.RemoteFolder = remoteFolderInfo;
			}
			return localFolder;
		}

		public IRemoteFolderInfoContainer GetRemoteFolderInfo(ISyncLocalObject localObject)
		{
			return GetDatabaseMatchInfo(localObject);
		}

		public ILocalFilesInfoContainer GetLocalFilesInfo(ISyncLocalObject localObject)
		{
			return GetDatabaseMatchInfo(localObject);
		}

		private DatabaseMatchInfo GetDatabaseMatchInfo(ISyncLocalObject localObject)
		{
			return GetDatabaseMatchInfo(localObject.FolderPath);
		}

		private DatabaseMatchInfo GetDatabaseMatchInfo(string folderPath)
		{

			// The first request for a path loads it from disk; later requests return the cached
			// object. Under concurrent first requests LoadFolderInfo may run more than once, but
			// only one result is stored and returned to all callers.
			return folders.GetOrAdd(folderPath, LoadFolderInfo);
		}

		public ILocalFilesInfoContainer LoadFolderInfoFromDisk(string folderPath)
		{
			return LoadFolderInfoFromDiskInternal(folderPath);
		}

		/// <summary>
		/// Returns null when the serializer finds nothing. Setting the comparer builds the
		/// subfolder map, but not the file index, which only Prepare builds. So state returned by
		/// LoadFolderInfoFromDisk answers Files from the raw array.
		/// </summary>
		private DatabaseMatchInfo LoadFolderInfoFromDiskInternal(string folderPath)
		{
			DatabaseMatchInfo matchInfo = dbSerializer.Load(folderPath);
			if (matchInfo != null)
			{
				matchInfo.LocalFileNameComparer = LocalFileNameComparer;
			}
			return matchInfo;
		}

		private void SaveInternal(string path, DatabaseMatchInfo matchInfo, bool useLock)
		{
			Utils.TraceInformation("Saving " + path + Environment.NewLine + JsonHelper.SerializeJson(matchInfo));
			// SaveInfo passes useLock false because it already holds the lock for this info file.
			dbSerializer.Save(path, matchInfo, useLock ? holder : null, 3);
		}

		public RemoteFolderInfo ReadRemoteFolderInfo(ISyncLocalFolderInfo folderInfo)
		{
			// Reads the file again instead of using the cache, but LoadFolderInfo still registers
			// the result in byRemoteId.
			return LoadFolderInfo(folderInfo.FolderPath).RemoteFolderInfo;
		}

		/// <summary>
		/// A missing info file yields empty state with a blank RemoteFolderInfo, so callers can
		/// read RemoteFolderInfo without a null check.
		/// </summary>
		private DatabaseMatchInfo LoadFolderInfo(string folderPath)
		{
			DatabaseMatchInfo matchInfo = LoadFolderInfoFromDiskInternal(folderPath);
			if (matchInfo == null)
			{
				matchInfo = new DatabaseMatchInfo() { RemoteFolderInfo = new RemoteFolderInfo() };
			}
			matchInfo.LocalFolderPath = folderPath;
			// Prepare must come after the path is set and before any lookup, since it builds the
			// name and remote-id indexes that Pick and ReplaceFileInfo use.
			matchInfo.Prepare(LocalFileNameComparer);
			UpdateRemoteMapping(matchInfo);
			return matchInfo;
		}

		public void Save(IRemoteFolderInfoContainer infoContainer)
		{
			Save((DatabaseMatchInfo)infoContainer);
		}

		/// <summary>
		/// After saving the folder, a folder that has a parent id is also recorded as a confirmed
		/// subfolder of its parent directory's state. The parent state is loaded into the cache if
		/// needed, then saved. Example: saving C:\root\docs adds its moniker under the name key in
		/// C:\root's state.
		/// </summary>
		private void Save(DatabaseMatchInfo matchInfo)
		{
			SaveInfo(matchInfo);
			if (!string.IsNullOrEmpty(matchInfo.RemoteFolderInfo.ParentFolderId))
			{
				DirectoryInfo folder = new DirectoryInfo(matchInfo.LocalFolderPath);
				var parentFolder = folder.Parent;
				if (parentFolder != null)
				{
					var parentMatchInfo = GetDatabaseMatchInfo(parentFolder.FullName);
					if (parentMatchInfo != null)
					{
						parentMatchInfo.AddConfirmedSubfolder(matchInfo.RemoteFolderInfo.Moniker);
						SaveInfo(parentMatchInfo);
					}
				}
			}
		}

		/// <summary>
		/// Writes the info file when the version moved or the file is missing, creating the folder
		/// first so the write has a target.
		/// </summary>
		private void SaveInfo(DatabaseMatchInfo matchInfo)
		{
			DirectoryInfo folder = new DirectoryInfo(matchInfo.LocalFolderPath);
			if (!folder.Exists)
			{
				folder.Create();
			}
			string infoFile = Path.Combine(matchInfo.LocalFolderPath, InfoFileName);
			// first do an unsafe check before the lock
			if (matchInfo.CurrentVersion > matchInfo.SavedVersion || !File.Exists(infoFile))
			{
				// The check is repeated under the lock because another thread may have written the
				// same version while this one waited.
				using (holder.Lock(infoFile))
				{
					// The version is captured before serializing, so a change made during the
					// write leaves CurrentVersion above SavedVersion and the next call writes
					// again.
					int currentVersion = matchInfo.CurrentVersion;
					if (currentVersion > matchInfo.SavedVersion || !File.Exists(infoFile))
					{
						Utils.TraceVerbose($"Saving {matchInfo.GetHashCode()} to {infoFile}");
						// only copy out the top level properties, note that we must not
						// copy collection references because these might change while serializing!
						DatabaseMatchInfo matchInfoForEncoding = matchInfo.CloneTopLevelOnly();
						if (matchInfo.ConfirmedSubfolders != null)
						{
							_ = matchInfoForEncoding.ConfirmedSubfolders;
						}

						string encodedJson = JsonHelper.SerializeJson(matchInfoForEncoding);

						_ = matchInfoForEncoding.ConfirmedSubfolders;

						SaveInternal(matchInfo.LocalFolderPath, matchInfoForEncoding, false);
						// this third choice is here to ensure that this version is not 
						// discarded unless we made sure nothing changed - especially since
						// we are not locking the matchInfoForEncoding 
						// the previous serialization might in fact have been inconsistent
						if ((encodedJson == JsonHelper.SerializeJson(matchInfo.CloneTopLevelOnly()))
							&& currentVersion > matchInfo.SavedVersion)
						{
							matchInfo.SavedVersion = currentVersion;
						}
					}
				}
			}
		}

		/// <summary>
		/// Remote folder id to the state that holds it, whatever its local path;
		/// GetMappedLocalFolders uses it to find subfolders by id. Only folders whose state was
		/// loaded through LoadFolderInfo appear here.
		/// </summary>
		private readonly ConcurrentDictionary<string, DatabaseMatchInfo> byRemoteId = new ConcurrentDictionary<string, DatabaseMatchInfo>();

		private void UpdateRemoteMapping(DatabaseMatchInfo info)
		{
			string id = info.RemoteFolderInfo.Id;
			if (!string.IsNullOrEmpty(id))
			{
				// A later load of the same id replaces the earlier entry.
				byRemoteId.AddOrUpdate(id, info, (_, _) => info);
			}
		}

		#endregion

		#region Sync API

		/// <summary>
		/// Looks up the stored entry by file name, then by remote ids, copies its mapped remote
		/// info onto the current file info, stores that and saves. When nothing was stored,
		/// MappedInfo becomes null and ReplaceFileInfo removes the name entry instead.
		/// </summary>
		private LocalFileInfo PickImpl(ISyncLocalFileInfo localFile)
		{
			DatabaseMatchInfo info = GetDatabaseMatchInfo(localFile);
			LocalFileInfo fileInfo = localFile.FileInfo;
			var pickedFileInfo = info.Pick(localFile.FileInfo);
			fileInfo.MappedInfo = pickedFileInfo.MappedInfo;
			info.ReplaceFileInfo(fileInfo);
			Save(info);
			return pickedFileInfo;
		}

		/// <summary>
		/// Null means no stored state; otherwise the stored entry is compared with the current one
		/// through LocalFileInfo.Equals.
		/// </summary>
		public bool? FileHasChanged(ISyncLocalFileInfo localFile)
		{
			LocalFileInfo pickedInfo = PickImpl(localFile);
			if (pickedInfo.HasValue)
			{
				return !pickedInfo.Equals(localFile.FileInfo);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns false when the target already exists or MoveTo throws IOException, which also
		/// covers a target created between the check and the move; other exceptions propagate.
		/// </summary>
		private bool ExecuteMove(SyncLocalFileInfo file, string newPath)
		{
			try
			{
				if (!File.Exists(newPath))
				{
					file.File.MoveTo(newPath);
					return true;
				}
			}
			catch (IOException)
			{
			}
			return false;
		}

		public bool Rename(ISyncLocalFileInfo localFile, string newName)
		{
			SyncLocalFileInfo blFile = (SyncLocalFileInfo)localFile;
			// Renaming stays in the file's current folder.
			string newPath = Path.Combine(blFile.FolderPath, newName);
			return ExecuteMove(blFile, newPath);
		}

		public bool Move(ISyncLocalFileInfo localFile, ISyncLocalFolderInfo newFolder)
		{
			SyncLocalFileInfo blFile = (SyncLocalFileInfo)localFile;
			// Moving keeps the file's current name.
			string newPath = Path.Combine(newFolder.FolderPath, localFile.FileInfo.FileName);
			return ExecuteMove(blFile, newPath);
		}

		public RemoteMoniker GetFileInfo(ISyncLocalFileInfo localFile)
		{
			SyncLocalFileInfo blFile = (SyncLocalFileInfo)localFile;
			// The stored state is consulted only while the file has no remote state. The result is
			// cached on the file object, and a default moniker is returned when nothing is known.
			if (blFile.RemoteState == null)
			{
				var result = PickImpl(localFile);
				if (result.HasValue)
				{
					blFile.RemoteState = result.MappedInfo;
				}
			}
			return blFile.RemoteState?.Moniker ?? default;
		}

		public RemoteMoniker GetFolderInfo(ISyncLocalFolderInfo localFolder)
		{
			var info = GetDatabaseMatchInfo(localFolder);
			return info.RemoteFolderInfo?.Moniker ?? default;
		}

		#endregion

		/// <summary>
		/// Picks a free local name for a remote file that no local file was linked to.
		/// </summary>
		private class LocalFileResolver
		{
			private readonly ILookup<string, RemoteFileInfo> remoteByName;
			private readonly DatabaseMatchInfo dbInfo;
			private readonly HashSet<string> generatedNames;

			public LocalFileResolver(RemoteFolderInfo remoteFolderInfo, DatabaseMatchInfo dbInfo)
			{
				this.dbInfo = dbInfo;
				remoteByName = remoteFolderInfo?.Files?.ToLookup(n => n.Name, dbInfo.LocalFileNameComparer);
				// Names already handed out by this resolver, so two remote files resolved in one
				// pass never get the same name.
				generatedNames = new HashSet<string>(dbInfo.LocalFileNameComparer);
			}

			/// <summary>
			/// Tries the candidate names from GenerateFileNameCopies in order. A name is skipped
			/// when the folder state (or the disk, if verifyLocalFileExists) already has it, when
			/// other remote entries carry it, when it was already handed out, or when the file
			/// exists. Returns null when every candidate is taken.
			/// </summary>
			public FileInfo FindUniqueLocalFile(RemoteFileInfo remoteFile, bool verifyLocalFileExists)
			{
				foreach (string name in FileWriter.GenerateFileNameCopies(remoteFile.Name, remoteFile.UpdatedAt, 100, 100))
				{
					if (dbInfo.LocalFileExists(name, verifyLocalFileExists)
						|| remoteByName[name].Except(remoteFile.AsEnumerable()).Any())
					{
						continue;
					}
					FileInfo result = new FileInfo(Path.Combine(dbInfo.LocalFolderPath, name));
					// The name is recorded before the disk check, so a name found on disk is not
					// offered again either.
					if (generatedNames.Add(result.Name) && !result.Exists)
					{
						return result;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Links one folder's remote files and subfolders to local ones. Each enumeration of
		/// GetMappedLocalFiles advances stageId: the first yields files linked by stored remote id
		/// and queues the rest in toResolveMatches. While NeedResolveLocalFiles holds, the caller
		/// runs ResolveLocalFilesAsync; the second enumeration yields the queued files that got a
		/// local file and records them in state.
		/// </summary>
		private class LocalFolderSynchronizer : IFolderSynchronizer
		{
			private readonly LocalFolderInfoProvider _parent;
			private readonly ISyncLocalFolderInfo localFolder;
			private readonly RemoteFolderInfo remoteFolder;
			private DatabaseMatchInfo dbInfo;
			private HashSet<string> matchedLocalFiles;
			private LocalFileResolver fileResolver;
			private readonly List<SyncLocalFileInfo> toResolveMatches = new List<SyncLocalFileInfo>();
			private bool allowNameMatch;
			private int stageId;

			public LocalFolderSynchronizer(LocalFolderInfoProvider parent, ISyncLocalFolderInfo local, RemoteFolderInfo remote)
			{
				_parent = parent;
				localFolder = local;
				if (remote == null)
				{
					// Without explicit remote info the folder's own remote info is used and the
					// saved state is not changed.
					remote = local.RemoteFolder;
				}
				else
				{
					// Explicit remote info is stored in the folder state and bumps its version, so
					// the next save writes it.
					UpdateState(remote);
				}
				remoteFolder = remote;
			}

			/// <summary>
			/// Loads the state on first use. ResolveLocalFilesAsync, SaveState and stage 2 read the
			/// dbInfo field directly, so something that goes through this property must run before
			/// them.
			/// </summary>
			private DatabaseMatchInfo DatabaseMatchInfo => dbInfo ?? (dbInfo = _parent.GetDatabaseMatchInfo(localFolder));

			#region Matching local files to remote files

			/// <summary>
			/// True only after the first stage, and only when some remote file is still unlinked.
			/// </summary>
			public bool NeedResolveLocalFiles => stageId == 1 && toResolveMatches.Any();

			private LocalFileResolver FileResolver => fileResolver ?? (fileResolver = new LocalFileResolver(remoteFolder, DatabaseMatchInfo));

			public ISyncLocalFileInfo FindUniqueName(ISyncLocalFileInfo fileInfo)
			{
				// Checks the folder state but not the disk for known names; the resolver still
				// skips files that exist.
				return new SyncLocalFileInfo() { File = FileResolver.FindUniqueLocalFile(fileInfo?.RemoteState, false) };
			}

			public void BeforeDownloadingFile(LocalFileInfo fileInfo)
			{
				// Reserves the name in the state before download, so IsNewFile and later name
				// choices see it; an existing entry for the name is kept.
				DatabaseMatchInfo.CreateEntry(fileInfo);
			}

			public bool IsNewFile(LocalFileInfo fileInfo)
			{
				return !DatabaseMatchInfo.LocalFileExists(fileInfo.FileName, false);
			}

			/// <summary>
			/// Links queued remote files to unlinked local files with the same length and checksum;
			/// with createNewLocalFiles, any still unlinked get a fresh unique name, checked
			/// against the disk.
			/// </summary>
			public async Task ResolveLocalFilesAsync(bool createNewLocalFiles)
			{
				// Only queued entries without a file and with a checksum, grouped by size so a
				// local file is hashed only when some remote file has its length. Example: a
				// 1024-byte local file is hashed only if a queued remote entry reports Size 1024.
				ILookup<long, SyncLocalFileInfo> lookupByLength = toResolveMatches
					.Where(m => m.File == null && !string.IsNullOrEmpty(m.RemoteState.Checksum))
					.ToLookup(m => m.RemoteState.Size);
				foreach (FileInfo localUnlinkedFile in new DirectoryInfo(dbInfo.LocalFolderPath).EnumerateFiles())
				{
					// ignore if we have process since start and we have another file with same name
					if (allowNameMatch && dbInfo.LocalFileExists(localUnlinkedFile.Name, false))
					{
						continue;
					}
					// Files already linked by remote id in stage 0 are skipped.
					if (matchedLocalFiles.Contains(localUnlinkedFile.FullName))
					{
						continue;
					}
					var byLength = lookupByLength[localUnlinkedFile.Length];
					if (byLength.Any())
					{
						string hash;
						// FileShare.ReadWrite lets the hash be computed while another process has
						// the file open for writing.
						using (var fs = localUnlinkedFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							hash = await LocalFileStreamInfo.GetCRCAsync(fs);
						}
						// The first queued entry with the same checksum takes the file; other
						// entries of that size stay queued.
						var sameHash = byLength.FirstOrDefault(m => m.RemoteState.Checksum == hash);
						if (sameHash != null)
						{
							sameHash.File = localUnlinkedFile;
							sameHash.SetFileInfoWithHash(hash);
						}
					}
				}
				if (createNewLocalFiles)
				{
					foreach (var toResolve in toResolveMatches)
					{
						if (toResolve.File == null)
						{
							toResolve.File = FileResolver.FindUniqueLocalFile(toResolve.RemoteState, true);
						}
					}
				}
			}

			public IEnumerable<ISyncLocalFileInfo> GetMappedLocalFiles()
			{
				// The stage counter moves when enumeration starts, not when the method is called,
				// because this is an iterator.
				allowNameMatch = true;
				switch (++stageId)
				{
					case 1:
						foreach (var result in GetMappedLocalFilesStage0(null))
						{
							yield return result;
						}
						break;
					case 2:
						foreach (var result in toResolveMatches.Where(t => t.File != null))
						{
							// Stage 2 records each resolved file in the folder state; nothing is
							// saved here.
							dbInfo.ReplaceFileInfo(result.FileInfo);
							yield return result;
						}
						break;
				}
			}

			/// <summary>
			/// Runs stage 0 for one remote id only to fill toResolveMatches. Unless
			/// GetMappedLocalFiles has been enumerated, allowNameMatch is false, so every matching
			/// remote entry is queued and linked only by size and checksum.
			/// </summary>
			public async Task<ISyncLocalFileInfo[]> FindMappedLocalFilesByIDAsync(string remoteID)
			{
				foreach (var _ in GetMappedLocalFilesStage0(remoteID)) { }
				if (toResolveMatches.Any())
				{
					await ResolveLocalFilesAsync(false);
				}
				SyncLocalFileInfo[] mappedFiles = toResolveMatches.Where(t => t.File != null).ToArray();
				if (mappedFiles.Length > 1)
				{
					// put the local file with the same name as the remote file first
					RemoteFileInfo remoteFile = remoteFolder?.Files?.FirstOrDefault(f => f.Id == remoteID);
					if (remoteFile != null)
					{
						// Moves the file named like the remote file to the front. Example: three
						// matches where index 2 has the remote name swaps indexes 0 and 2.
						for (int i = 1; i < mappedFiles.Length; i++)
						{
							if (DatabaseMatchInfo.LocalFileNameComparer.Compare(remoteFile.Name, mappedFiles[i].FileInfo.FileName) == 0)
							{
								SyncLocalFileInfo first = mappedFiles[0];
								mappedFiles[0] = mappedFiles[i];
								mappedFiles[i] = first;
								break;
							}
						}
					}
				}
				return mappedFiles;
			}

			/// <summary>
			/// For each remote file (or only the one with remoteID), looks up the stored entry by
			/// remote id. With allowNameMatch and the stored name present on disk, the file is
			/// yielded at once; otherwise it is queued. Both carry the last synced info from the
			/// stored entry.
			/// </summary>
			private IEnumerable<ISyncLocalFileInfo> GetMappedLocalFilesStage0(string remoteID)
			{

				RemoteFileInfo[] remoteFiles = remoteFolder?.Files;
				if (remoteFiles != null && remoteFiles.Any())
				{
					DatabaseMatchInfo dbInfo = DatabaseMatchInfo;
					// Rebuilt on every run, so only files linked in the latest stage 0 are
					// excluded from checksum matching.
					matchedLocalFiles = new HashSet<string>(dbInfo.LocalFileNameComparer);
					foreach (RemoteFileInfo t in remoteFiles)
					{
						if (!string.IsNullOrEmpty(remoteID) && t.Id != remoteID)
						{
							continue;
						}
						LocalFileInfo localFileState = dbInfo.PickByRemote(t);
						FileInfo matchedLocalFile;
						if (localFileState.HasValue && allowNameMatch)
						{
							matchedLocalFile = new FileInfo(Path.Combine(dbInfo.LocalFolderPath, localFileState.FileName));
							if (matchedLocalFile.Exists)
							{
								matchedLocalFiles.Add(matchedLocalFile.FullName);
							}
							else
							{
								matchedLocalFile = null;
							}
						}
						else
						{
							matchedLocalFile = null;
						}
						var result = new SyncLocalFileInfo()
						{
							File = matchedLocalFile,
							LastSyncFileInfo = localFileState.MappedInfo,
							LastSyncFileExists = localFileState.FileExists,
							RemoteState = t
						};
						if (result.File != null)
						{
							yield return result;
						}
						else
						{
							toResolveMatches.Add(result);
						}
					}
				}
			}

			#endregion

			/// <summary>
			/// Matches remote subfolders in three passes: by remote id through byRemoteId, then by
			/// reading each local subdirectory's own state, then, for remote folders still left
			/// that are not deleted and that downloadSubfolder approves, by creating a local
			/// folder.
			/// </summary>
			public IEnumerable<ISyncLocalFolderInfo> GetMappedLocalFolders(Func<RemoteFolderInfo, bool> downloadSubfolder)
			{
				// Loads this folder's state so the dbInfo field used when creating subfolders is
				// set.
				var _ = DatabaseMatchInfo;
				var notProcessedRemoteFolders = new Dictionary<string, RemoteFolderInfo>();
				// Get matched folders based on remote id
				foreach (RemoteFolderInfo remoteSub in localFolder.RemoteFolder.Folders.EmptyIfNull())
				{
					if (_parent.byRemoteId.TryGetValue(remoteSub.Id, out var subInfo))
					{
						yield return _parent.OpenFolder(subInfo.LocalFolderPath, remoteSub);
					}
					else
					{
						notProcessedRemoteFolders[remoteSub.Id] = remoteSub;
					}
				}
				if (notProcessedRemoteFolders.Any())
				{
					DirectoryInfo rootFolder = ((SyncLocalFolderInfo)localFolder).Folder;
					foreach (var localFolder in rootFolder.EnumerateDirectories())
					{
						// Loads, caches and registers each subdirectory's state, so later passes
						// and byRemoteId see it.
						var subInfo = _parent.GetDatabaseMatchInfo(localFolder.FullName);
						if (subInfo.RemoteFolderInfo.Moniker.HasValue)
						{
							if (notProcessedRemoteFolders.Remove(subInfo.RemoteFolderInfo.Moniker.Id))
							{
								yield return _parent.OpenFolder(localFolder, subInfo.RemoteFolderInfo);
								if (!notProcessedRemoteFolders.Any())
								{
									// Stops scanning once every remote subfolder has been matched.
									break;
								}
							}
						}
					}
					if (downloadSubfolder != null)
					{
						// Create structure in disk
						foreach (RemoteFolderInfo remoteSub in notProcessedRemoteFolders.Values)
						{

							if (!remoteSub.IsDeleted && downloadSubfolder(remoteSub))
							{
								// now get the name
								foreach (string subFolderName in FileWriter.GenerateFileNameCopies(remoteSub.Name, null, 100, 100))
								{
									string newFolderPath = Path.Combine(rootFolder.FullName, subFolderName);
									var subInfo = _parent.GetDatabaseMatchInfo(newFolderPath);
									if (!subInfo.RemoteFolderInfo.Moniker.HasValue)
									{

										subInfo.RemoteFolderInfo = remoteSub;
										// Saving creates the directory and, through the parent-id
										// logic, may already add it to this folder's state; it is
										// then added here and saved again.
										_parent.Save(subInfo);
										this.dbInfo.AddConfirmedSubfolder(remoteSub.Moniker);
										SaveState();
										yield return _parent.OpenFolder(newFolderPath, remoteSub);
										break;
									}
								}
							}
						}
					}
				}
			}

			public void SaveState()
			{
				_parent.Save(dbInfo);
			}

			/// <summary>
			/// Records the new remote info for the file, which replaces or removes its entry, then
			/// writes the folder state.
			/// </summary>
			public void SaveState(LocalFileInfo localFileInfo, RemoteFileInfo updatedFileInfo)
			{
				var info = DatabaseMatchInfo;
				localFileInfo.MappedInfo = updatedFileInfo;
				info.ReplaceFileInfo(localFileInfo);
				SaveState();
			}

			public void UpdateState(RemoteFolderInfo folderInfo)
			{
				var info = DatabaseMatchInfo;
				info.RemoteFolderInfo = folderInfo;
				// The remote info setter does not touch the version, so it is bumped here to make
				// the next save write.
				info.CurrentVersion++;
			}
		}

		/// <summary>
		/// Serialized state of one folder: remote folder info, file entries and confirmed
		/// subfolders. LocalFolderPath and the version counters are not data members and are set
		/// after loading.
		/// </summary>
		[System.Runtime.Serialization.DataContract]
		private class DatabaseMatchInfo : ILocalFilesInfoContainer, IRemoteFolderInfoContainer
		{
			/// <summary>
			/// The comparer is assigned first so the Files and ConfirmedSubfolders setters that
			/// follow build the clone's own indexes from snapshot arrays.
			/// </summary>
			public DatabaseMatchInfo CloneTopLevelOnly()
			{
				return new DatabaseMatchInfo()
				{
					_localFileNameComparer = LocalFileNameComparer,
					Files = Files,
					RemoteFolderInfo = RemoteFolderInfo.CloneWithoutChildren(),
					ConfirmedSubfolders = ConfirmedSubfolders
				};
			}

			[System.Runtime.Serialization.DataMember]
			public RemoteFolderInfo RemoteFolderInfo { get; set; }

			internal string LocalFolderPath { get; set; }

			/// <summary>
			/// Indexes rebuilt from original: localFiles by name using the folder comparer,
			/// remoteFiles by remote id, case-insensitive.
			/// </summary>
			private ConcurrentDictionary<string, LocalFileInfo> localFiles;
			private ConcurrentDictionary<string, LocalFileInfo> remoteFiles;
			private LocalFileInfo[] original;

			private ConcurrentDictionary<string, RemoteMoniker> confirmedSubfolders;
			/// <summary>
			/// Subfolders read before a comparer is known wait here until UpdateSubfolders can
			/// build the name map.
			/// </summary>
			private RemoteMoniker[] rawSubfolders;
			private StringComparer _localFileNameComparer;

			// Version is incremented everytime a new information is added
			// so we can test that no new changes were added before
			// discarding the original
			internal volatile int CurrentVersion;
			internal volatile int SavedVersion;

			/// <summary>
			/// Builds the name map only when both the raw array and the comparer exist; with
			/// duplicate names the later entry wins. The raw array is cleared afterwards.
			/// </summary>
			private void UpdateSubfolders()
			{
				if (rawSubfolders == null || _localFileNameComparer == null)
				{
					confirmedSubfolders = null;
					return;
				}
				confirmedSubfolders = new ConcurrentDictionary<string, RemoteMoniker>(_localFileNameComparer);
				foreach (var m in rawSubfolders)
				{
					confirmedSubfolders[m.Name] = m;
				}
				CurrentVersion++;
				rawSubfolders = null;
			}

			[System.Runtime.Serialization.DataMember]
			public RemoteMoniker[] ConfirmedSubfolders
			{
				get => confirmedSubfolders?.Values.ToArray() ?? rawSubfolders;
				set
				{
					rawSubfolders = value;
					UpdateSubfolders();
				}
			}

			/// <summary>
			/// Throws InvalidOperationException when no comparer has been set. Entries are keyed by
			/// name, so a new moniker replaces an older one with the same name.
			/// </summary>
			public void AddConfirmedSubfolder(RemoteMoniker remoteMoniker)
			{
				if (confirmedSubfolders == null && _localFileNameComparer != null)
				{
					confirmedSubfolders = new ConcurrentDictionary<string, RemoteMoniker>(_localFileNameComparer);
				}
				if (confirmedSubfolders == null)
				{
					throw new InvalidOperationException();
				}
				addConfirmedFolderMoniker(remoteMoniker);
				CurrentVersion++;
			}

			private void addConfirmedFolderMoniker(RemoteMoniker remoteMoniker)
			{
				confirmedSubfolders[remoteMoniker.Name] = remoteMoniker;
			}

			/// <summary>
			/// Requires both the name and the id to match.
			/// </summary>
			public bool HasConfirmedSubfolder(RemoteMoniker remoteMoniker)
			{
				return confirmedSubfolders != null 
					&& confirmedSubfolders.TryGetValue(remoteMoniker.Name, out var current)
					&& current.Id == remoteMoniker.Id;
			}

			/// <summary>
			/// Removes by name; when the stored moniker has another id it is put back and false is
			/// returned. Example: stored "docs" with id A, asked to remove "docs" with id B, leaves
			/// A in place.
			/// </summary>
			public bool RemoveConfirmedSubfolder(RemoteMoniker remoteMoniker)
			{
				if (confirmedSubfolders != null && confirmedSubfolders.Remove(remoteMoniker.Name, out var current) && current.HasValue)
				{
					if (current.Id != remoteMoniker.Id)
					{
						addConfirmedFolderMoniker(current);
					}
					else
					{
						CurrentVersion++;
						return true;
					}
				}
				return false;
			}

			private LocalFileInfo[] originalNonNull => original ?? Array.Empty<LocalFileInfo>();

			/// <summary>
			/// Setting the comparer rebuilds the subfolder map if raw subfolders are pending; the
			/// file index is only rebuilt by Prepare.
			/// </summary>
			public StringComparer LocalFileNameComparer
			{
				get => _localFileNameComparer;
				set
				{
					_localFileNameComparer = value;
					if (rawSubfolders != null)
					{
						UpdateSubfolders();
					}
				}
			}

			[System.Runtime.Serialization.DataMember]
			public LocalFileInfo[] Files
			{
				get => localFiles?.Values.ToArray() ?? originalNonNull;
				// With no comparer yet, CreateHash leaves the index null and Files answers from
				// the raw array until Prepare runs.
				set
				{
					original = value;
					CreateHash();
					CurrentVersion++;
				}
			}

			/// <summary>
			/// Requires the indexes built by Prepare. With no mapped remote info the name entry is
			/// removed and remote-id entries stay. Otherwise the entry is stored, other names
			/// sharing any of its remote ids are dropped, and each id points to it. Example:
			/// storing "a.txt" with id 7 drops an older "a (1).txt" with id 7.
			/// </summary>
			public void ReplaceFileInfo(LocalFileInfo localFileInfo)
			{
				if (localFileInfo.MappedInfo == null)
				{
					if (localFiles.TryRemove(localFileInfo.FileName, out var _))
					{
						CurrentVersion++;
					}
				}
				else
				{
					localFiles[localFileInfo.FileName] = localFileInfo;
					if (localFileInfo.RemoteIds.Any())
					{
						foreach (var placeHolder in localFiles.Values
							.Where(f => !_localFileNameComparer.Equals(f.FileName, localFileInfo.FileName) && f.RemoteIds.Intersect(localFileInfo.RemoteIds).Any()).ToArray())
						{
							localFiles.TryRemove(new KeyValuePair<string, LocalFileInfo>(placeHolder.FileName, placeHolder));
						}
					}
					foreach (var id in localFileInfo.RemoteIds)
					{
						remoteFiles[id] = localFileInfo;
					}
					CurrentVersion++;
				}
			}

			/// <summary>
			/// Name match first, then remote ids; default when neither is stored.
			/// </summary>
			public LocalFileInfo Pick(LocalFileInfo localFile)
			{
				if (localFiles.TryGetValue(localFile.FileName, out var localValue))
				{
					return localValue;
				}
				return PickByRemote(localFile.RemoteIds);
			}

			/// <summary>
			/// verifyExists checks the disk; otherwise only the name index.
			/// </summary>
			public bool LocalFileExists(string fileName, bool verifyExists)
			{
				if (verifyExists)
				{
					return File.Exists(Path.Combine(LocalFolderPath, fileName));
				}
				return localFiles.ContainsKey(fileName);
			}

			public void CreateEntry(LocalFileInfo localFileInfo)
			{
				localFiles.GetOrAdd(localFileInfo.FileName, localFileInfo);
				CurrentVersion++;
			}

			/// <summary>
			/// The first id found wins; default when none is stored.
			/// </summary>
			private LocalFileInfo PickByRemote(IEnumerable<string> remoteIds)
			{
				foreach (string id in remoteIds)
				{
					if (remoteFiles.TryGetValue(id, out var remoteValue))
					{
						return remoteValue;
					}
				}
				return default;
			}

			public LocalFileInfo PickByRemote(RemoteFileInfo remoteFile)
			{
				return PickByRemote(remoteFile.Id.AsEnumerable());
			}

			public void Prepare(StringComparer localFileNameComparer)
			{
				_localFileNameComparer = localFileNameComparer;
				CreateHash();
			}

			/// <summary>
			/// Replays every raw entry through ReplaceFileInfo, so entries without mapped info are
			/// dropped, later duplicates win and each stored entry bumps the version.
			/// </summary>
			private void CreateHash()
			{
				if (_localFileNameComparer == null)
				{
					localFiles = null;
					return;
				}
				localFiles = new ConcurrentDictionary<string, LocalFileInfo>(_localFileNameComparer);
				remoteFiles = new ConcurrentDictionary<string, LocalFileInfo>(StringComparer.OrdinalIgnoreCase);
				if (original != null)
				{
					foreach (var fileInfo in original)
					{
						ReplaceFileInfo(fileInfo);
					}
				}
			}
		}

		private struct FileChangeActions
		{
			public bool ContentUpdated { get; set; }
			public string NewFileName { get; set; }
			public string NewFolderPath { get; set; }
		}

		/// <summary>
		/// Decides which SyncAction one file needs by comparing the local file, its remote entry
		/// and the snapshot from the last sync; the local stream stays open until Dispose.
		/// </summary>
		private sealed class UpdateFileWorker : IUpdateFileWorker, IDisposable
		{
			private readonly LocalFileStreamInfo localFileWrapper;
			private readonly RemoteFileInfo remoteFile;
			private readonly RemoteFileInfo lastLocalInfo;
			private readonly bool lastLocalFileExists;
			private SyncAction? isDifferentContent;
			private LocalFolderInfoProvider.FileChangeActions localChange;
			private LocalFolderInfoProvider.FileChangeActions remoteChange;

			private FileInfo localFile => localFileWrapper.FileInfo;

			public UpdateFileWorker(FileInfo file, RemoteFileInfo remoteInfo, RemoteFileInfo lastKnownLocal, bool lastLocalExists)
			{
				localFileWrapper = new LocalFileStreamInfo(file);
				remoteFile = remoteInfo;
				lastLocalInfo = lastKnownLocal;
				lastLocalFileExists = lastLocalExists;
			}

			public void Dispose()
			{
				localFileWrapper.Dispose();
			}

			private FileStream FileStream => localFileWrapper.FileStream;

			public void ReleaseFileLock()
			{
				localFileWrapper.ReleaseFileLock();
			}

			public Stream RewindFileStream()
			{
				var stream = FileStream;
				// Rewinds only when the stream has been read, so callers always get it at the
				// start.
				if (stream.Position > 0)
				{
					stream.Seek(0, SeekOrigin.Begin);
				}
				return stream;
			}

			public Stream OpenStream(long offset, long maxLength)
			{
				return localFileWrapper.OpenStream(offset, maxLength);
			}

			private Task<bool?> DetectDifferentContentAsync(RemoteFileInfo info)
			{
				return LocalFileStreamInfo.DetectDifferentContentAsync(info, localFileWrapper);
			}

			/// <summary>
			/// Caches the result; stays null when the local file is missing or no comparison gives
			/// an answer. With a last-sync snapshot, a local change alone means Upload, a remote
			/// change alone Download, both ConflictedVersions. Without a snapshot, any difference
			/// from the remote file is a conflict.
			/// </summary>
			private async Task<SyncAction?> DetectIsDifferentContentAsync()
			{
				if (!isDifferentContent.HasValue && localFileWrapper.LocalFileExists)
				{
					bool? isLocallyModified;
					if (lastLocalInfo != null)
					{
						isLocallyModified = await DetectDifferentContentAsync(lastLocalInfo);
					}
					else
					{
						isLocallyModified = null;
					}
					if (isLocallyModified.HasValue)
					{
						// there was a last sync, we should try to determine
						bool isModifiedRemotely = (remoteFile.UpdatedAt.Subtract(lastLocalInfo.UpdatedAt).TotalMilliseconds > 1);
						// Same size and checksum means the content did not change even when the
						// timestamp did.
						if (isModifiedRemotely && remoteFile.Size == lastLocalInfo.Size && remoteFile.Checksum == lastLocalInfo.Checksum)
						{
							isModifiedRemotely = false;
						}

						if (isLocallyModified.Value)
						{
							isDifferentContent = isModifiedRemotely ? SyncAction.ConflictedVersions : SyncAction.Upload;
						}
						else
						{
							isDifferentContent = isModifiedRemotely ? SyncAction.Download : SyncAction.None;
						}
					}
					else
					{
						bool? isDifferent = await DetectDifferentContentAsync(remoteFile);
						if (isDifferent.HasValue)
						{
							isDifferentContent = isDifferent.Value ? SyncAction.ConflictedVersions : SyncAction.None;
						}
					}
				}
				return isDifferentContent;
			}

			public LocalFolderInfoProvider.FileChangeActions LocalChange { get => localChange; }
			public LocalFolderInfoProvider.FileChangeActions RemoteChange { get => remoteChange; }

			private void AssertDetectDeleteLocal()
			{
			}

			/// <summary>
			/// Upload mode ignores missing local files and uploads files without a remote id. Other
			/// modes download missing files unless the remote is deleted, or delete the remote when
			/// the last sync saw an identical existing local file. A deleted remote keeps changed
			/// local files by uploading them and otherwise deletes the local copy.
			/// </summary>
			public async Task<SyncAction> DetectSyncActionAsync(SyncMode syncMode)
			{
				if (syncMode == SyncMode.Upload)
				{
					if (!localFile.Exists)
					{
						AssertDetectDeleteLocal();
						return SyncAction.None;
					}

					if (string.IsNullOrEmpty(remoteFile.Id))
					{
						return SyncAction.Upload;
					}

					AssertDetectDeleteLocal();
				}
				else
				{
					if (!localFile.Exists)
					{
						if (remoteFile.IsDeleted)
						{
							return SyncAction.None;
						}
						if (syncMode == SyncMode.Download)
						{
							return SyncAction.Download;
						}

						// ok now we have something special, the file was deleted locally
						// but the remote doesnt know it was deleted. there could be 2 reasons:

						// 1. that the last sync changed that and the dbInfo is confusing us the remote file for new
						// 2. that maybe this is the first sync the user killed the last version without giving the app a chance to update the server
						if (lastLocalInfo != null 
							&& lastLocalFileExists
							&& lastLocalInfo.Checksum == remoteFile.Checksum 
							&& lastLocalInfo.Size == remoteFile.Size 
							&& lastLocalInfo.Name == remoteFile.Name)
						{
							return SyncAction.DeleteRemote;
						}

						AssertDetectDeleteLocal();
						return SyncAction.Download;
					}
				}

				SyncAction? isDifferentContent = await DetectIsDifferentContentAsync();

				if (remoteFile.IsDeleted)
				{
					if (syncMode == SyncMode.Upload)
					{
						return localFile.Exists ? SyncAction.Upload : SyncAction.None;
					}

					// another 2 cases
					// file exists and modified or new
					if (isDifferentContent.HasValue && (isDifferentContent.Value == SyncAction.Upload || isDifferentContent.Value == SyncAction.ConflictedVersions))
					{
						return localFile.Exists ? SyncAction.Upload : SyncAction.None;
					}
					// file exists and was not modified our was never there
					return localFile.Exists ? SyncAction.DeleteLocal : SyncAction.None;
				}

				if (isDifferentContent.HasValue)
				{
					return isDifferentContent.Value;
				}
				// we need to mark this as still there
				return SyncAction.None;
			}
		}

		private interface IFileChangeTracker<T>
		{
			FileChangeActions DetectFileChange(T fileData);
		}

	}
}
