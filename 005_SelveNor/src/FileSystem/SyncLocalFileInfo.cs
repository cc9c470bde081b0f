/*
 * Wraps a local file for synchronization, pairing it with its remote state and caching a
 * LocalFileInfo computed from the file. The cache is dropped whenever the file is replaced,
 * refreshed or deleted. SetFileInfoWithHash rebuilds it with a hash supplied by the caller.
 */
using SelveNor;

namespace SelveNor.FileSystem;

public class SyncLocalFileInfo : ISyncLocalFileInfo, ISyncLocalObject
{
	private FileInfo file;

	private LocalFileInfo calculatedInfo;
	private bool calculatedInfoDone;

	public FileInfo File
	{
		get => file;
		set {
			file = value;
			calculatedInfoDone = false;
		}
	}

	public RemoteFileInfo RemoteState { get; set; }
	public RemoteFileInfo LastSyncFileInfo { get; set; }
	public bool LastSyncFileExists { get; set; }

	public void Refresh()
	{
		File?.Refresh();
		calculatedInfoDone = false;
	}

	public string FolderPath => File.DirectoryName;

	public void Delete()
	{
		File.Delete();
		calculatedInfoDone = false;
	}

	/// <summary>
	/// Even a cached result has MappedInfo reset to the current RemoteState, so later changes to
	/// RemoteState show through.
	/// </summary>
	public LocalFileInfo FileInfo {
		get {
			if (!calculatedInfoDone) {
				calculatedInfo = CalculateInternal();
				calculatedInfoDone = true;
			}
			calculatedInfo.MappedInfo = RemoteState;
			return calculatedInfo;
		}
	}

	public async Task<bool> DetectDifferentContent(RemoteFileInfo info)
	{
		using var fStream = new LocalFileStreamInfo(File);
		// A null result from the content check counts as different content.
		return await LocalFileStreamInfo.DetectDifferentContentAsync(info, fStream) ?? true;
	}

	public void SetFileInfoWithHash(string hash)
	{
		var ci = CalculateInternal();
		ci.SHA512 = hash;
		calculatedInfo = ci;
		calculatedInfoDone = true;
	}

	private LocalFileInfo CalculateInternal()
	{
		if (File.Exists) {
			// An existing file with no remote state gets a new RemoteFileInfo named after the
			// file, so MappedInfo is not null in that case.
			RemoteState ??= RemoteFileInfo.WithName(File.Name);
			return new LocalFileInfo {
				FileName = File.Name,
				FileSize = File.Length,
				LastModifiedUtc = File.LastWriteTimeUtc,
				MappedInfo = RemoteState,
				FileExists = true,
			};
		}

		// For a missing file, size and modification time keep their defaults and RemoteState is
		// left as it is, possibly null.
		return new LocalFileInfo {
			FileName = File.Name,
			MappedInfo = RemoteState,
			FileExists = false,
		};
	}
}
