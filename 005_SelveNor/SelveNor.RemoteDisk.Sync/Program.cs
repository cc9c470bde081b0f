/*
 * Runs one command-line sync pass between a remote share and a local folder. Main parses the
 * arguments, builds the provider, parser and one-pass scanner into static fields, and, when the
 * folder is empty and the mode is not Upload, first downloads every remote file. SyncFolderAsync
 * then walks the folder tree: mapped files first, then unmapped local files, then mapped and new
 * subfolders, saving folder state at the end. SyncFileAsync decides each file's action, acts only
 * when the global mode allows it, and records the result. UploadAsync sends the file in chunks.
 */
using SelveNor.DotNetCore;
using SelveNor.FileSystem;
using SelveNor.FileSystem.FTAWrappers;
using SelveNor.Fta;

namespace SelveNor.RemoteDisk.Sync;

/// <summary>
/// The sync process the agent starts for the share and folder chosen in Configure Sync: one pass that
/// mirrors the share into an empty folder, then syncs every folder by the decisions of
/// <see cref="LocalFolderInfoProvider"/> in the given <see cref="SyncMode"/>. The agent starts it again
/// while sync is configured. The API key comes in the environment variable SELVENOR_API_KEY.
/// </summary>
public static class Program
{
    private const long ChunkSize = 4 * 1024 * 1024;
    /// <summary>
    /// The static fields are set in Main before any sync method runs and are read by all of them.
    /// The file-level mode, not the per-call one, decides which actions are allowed.
    /// </summary>
    private static SyncMode mode;
    private static ITrackRemoteDiskChanges scanner;
    private static ILocalFolderInfoProvider provider;

    public static async Task<int> Main(string[] args)
    {
        // Fewer than three arguments prints the usage and exits with code 2.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: SelveNor.RemoteDisk.Sync <server url> <share id> <local folder> [BiDirectional|Download|Upload] [--legacy]");
            return 2;
        }
        var info = new RemoteDiskInfo { BaseUri = new Uri(args[0]), ApiKey = Environment.GetEnvironmentVariable("SELVENOR_API_KEY"), ShareId = args[1] };
        string localPath = Path.GetFullPath(args[2]);
        // The mode is the first argument after the folder that is not "--legacy", so the flag may
        // come before or after it. The name parses case-insensitively, an unknown name throws, and
        // no name means BiDirectional.
        string modeArg = args.Skip(3).FirstOrDefault(a => a != "--legacy");
        mode = modeArg != null ? Enum.Parse<SyncMode>(modeArg, true) : SyncMode.BiDirectional;

        var factory = new ClassFactory();
        LocalFolderInfoProvider.Register(factory);
        provider = factory.CreatePolicy<ILocalFolderInfoProvider>();
        var parser = factory.CreatePolicy<RemoteDiskParser>();
        parser.SetConnectionConfig(new RemoteDiskConnectionInfo { RemoteDiskInfo = info, IsLegacyServer = args.Contains("--legacy") });
        scanner = new FTARemoteDiskTrackScannerOnePass(parser);

        Directory.CreateDirectory(localPath);
        // Runs after CreateDirectory, so the folder exists. A non-empty folder, or Upload mode,
        // skips the mirror and goes straight to the per-folder sync.
        if (mode != SyncMode.Upload && !Directory.EnumerateFileSystemEntries(localPath).Any())
        {
            // First sync into an empty folder: every remote file is downloaded as the change scan lists it.
            var mirror = new FileSystemTrackRemoteDiskChanges(new RemoteStorageInfo { ApiKey = info.ApiKey, BaseUri = info.BaseUri, ShareId = info.ShareId, LocalRootPath = localPath }, scanner);
            await mirror.QueryStorageAsync();
            // Only files the change list does not mark as deleted are downloaded.
            foreach (var file in (await scanner.GetChangesSinceAsync(null)).BatchChanges.Where(f => !f.IsDeleted))
            {
                await mirror.SaveLocalFile(await scanner.StartDownloadAsync(file));
            }
        }
        await SyncFolderAsync(factory.CreatePolicy<ILocalFileSystem>().OpenFolder(localPath), await parser.GetRootFolderInfoAsync());
        return 0;
    }

    private static async Task SyncFolderAsync(ISyncLocalFolderInfo local, RemoteFolderInfo remote)
    {
        IFolderSynchronizer folder = provider.CreateFolderSynchronizer(local, remote);
        var files = folder.GetMappedLocalFiles().ToList();
        // Files the resolve step maps are added to those already mapped.
        if (folder.NeedResolveLocalFiles)
        {
            await folder.ResolveLocalFilesAsync(mode != SyncMode.Upload);
            files.AddRange(folder.GetMappedLocalFiles());
        }
        IFileEnumerator enumerator = local.CreateFileEnumerator();
        foreach (var file in files)
        {
            // Marking a file visited keeps it out of the enumerator's list of unmatched local
            // files below.
            enumerator.MarkVisited(file);
            await SyncFileAsync(folder, file, remote.Id, mode);
        }
        // Local files that no remote file maps to: new ones, or ones whose remote file is gone.
        foreach (SyncLocalFileInfo file in enumerator.EnumerateFiles().ToList())
        {
            // A file with stored sync info was synced before, so its remote file counts as gone.
            // The old remote state becomes the last sync state, and a clone is marked deleted so
            // detection sees a remote deletion. A file without it is new: Download mode skips it,
            // and any other mode syncs it as an upload.
            bool synced = provider.GetFileInfo(file).HasValue;
            if (synced)
            {
                file.LastSyncFileInfo = file.RemoteState;
                file.LastSyncFileExists = true;
                file.RemoteState = file.RemoteState.Clone();
                file.RemoteState.IsDeleted = true;
            }
            else if (mode == SyncMode.Download)
            {
                continue;
            }
            await SyncFileAsync(folder, file, remote.Id, synced ? mode : SyncMode.Upload);
        }
        // The predicate passes true except in Upload mode. Each subfolder is recursed with remote
        // info fetched fresh by its id.
        foreach (var sub in folder.GetMappedLocalFolders(r => mode != SyncMode.Upload).ToList())
        {
            enumerator.MarkVisited(sub);
            await SyncFolderAsync(sub, await scanner.RemoteDiskAPI.GetFolderInfoAsync(sub.RemoteFolder.Id));
        }
        if (mode != SyncMode.Download)
        {
            // Local folders with no remote moniker get a remote folder created under this one,
            // except in Download mode.
            foreach (var sub in enumerator.EnumerateFolders().Where(f => !f.RemoteFolder.Moniker.HasValue).ToList())
            {
                await SyncFolderAsync(sub, await scanner.RemoteDiskAPI.CreateFolderAsync(remote.Id, sub.Name));
            }
        }
        folder.SaveState();
    }

    private static async Task SyncFileAsync(IFolderSynchronizer folder, ISyncLocalFileInfo file, string folderId, SyncMode syncMode)
    {
        SyncAction action;
        RemoteFileInfo synced = file.RemoteState;
        using (IUpdateFileWorker worker = provider.CreateUpdateFileWorker(file))
        {
            action = await worker.DetectSyncActionAsync(syncMode);
            // None is always allowed and BiDirectional allows any action. Download allows only
            // Download and DeleteLocal, and Upload only Upload and DeleteRemote. For example, in
            // Download mode a detected Upload prints "Left as is, Upload" and returns.
            bool allowed = action == SyncAction.None || mode == SyncMode.BiDirectional
                || (mode == SyncMode.Download ? action is SyncAction.Download or SyncAction.DeleteLocal : action is SyncAction.Upload or SyncAction.DeleteRemote);
            if (action != SyncAction.None)
            {
                Console.WriteLine($"{(allowed && action != SyncAction.ConflictedVersions ? action : "Left as is, " + action)}: {Path.Combine(file.FolderPath, file.FileInfo.FileName)}");
            }
            // Conflicted versions are reported but never acted on.
            if (!allowed || action == SyncAction.ConflictedVersions)
            {
                return;
            }
            // The upload runs while the worker is open, since its stream comes from the worker;
            // the lock is released afterwards.
            if (action == SyncAction.Upload)
            {
                synced = await UploadAsync(worker, file, folderId);
            }
            worker.ReleaseFileLock();
        }
        // Downloads and deletions run after the worker is disposed.
        switch (action)
        {
            case SyncAction.Download:
                folder.BeforeDownloadingFile(file.FileInfo);
                IRemoteFileHandler handler = await scanner.StartDownloadAsync(file.RemoteState);
                using (IFileWriter writer = provider.CreateFileWriter(file))
                {
                    using (Stream stream = writer.Create(true))
                    {
                        await handler.ReadFromRemoteAsync(0, s => s.CopyToAsync(stream));
                    }
                    writer.Confirm(false, true);
                }
                break;
            case SyncAction.DeleteLocal:
                file.Delete();
                // A null state is saved so the file is no longer recorded as synced.
                synced = null;
                break;
            case SyncAction.DeleteRemote:
                await scanner.RemoteDiskAPI.DeleteFileAsync(file.RemoteState.FolderId, file.RemoteState.Id, false);
                synced = null;
                break;
        }
        file.Refresh();
        // For Download and None the state saved is the remote state read before the action.
        folder.SaveState(file.FileInfo, synced);
    }

    private static async Task<RemoteFileInfo> UploadAsync(IUpdateFileWorker worker, ISyncLocalFileInfo file, string folderId)
    {
        // The target keeps the remote state but takes the local file name and this folder's id.
        RemoteFileInfo target = file.RemoteState.CloneWithName(file.FileInfo.FileName);
        target.FolderId = folderId;
        IRemoteFileHandler handler = await scanner.StartUploadAsync(target);
        long size = file.FileInfo.FileSize;
        // Ceiling division with at least one chunk. A 10 MiB file gives (10+4-1)/4 = 3 chunks,
        // covering 0-4, 4-8 and 8-10 MiB; an empty file still sends one chunk.
        int chunks = (int)Math.Max(1, (size + ChunkSize - 1) / ChunkSize);
        RemoteFileInfo uploaded = null;
        for (int chunk = 0; chunk < chunks; chunk++)
        {
            // LimitedReadStream keeps positions absolute: its length is the chunk's end offset in the file.
            using (Stream stream = worker.OpenStream(chunk * ChunkSize, Math.Min(size, (chunk + 1) * ChunkSize)))
            {
                uploaded = await handler.WriteToRemoteAsync(new UploadChunkInfo { ChunkSize = ChunkSize, ChunkNumber = chunk, ChunksCount = chunks }, stream);
            }
        }
        // The file info returned by the last chunk's write is what SyncFileAsync saves.
        return uploaded;
    }
}
