/*
 * One batch of remote file changes, plus a flag and anchor for continuing.
 */
namespace SelveNor.FileSystem;

public class RemoteFileChangesInfo
{
	public RemoteFileInfo[] BatchChanges { get; set; }
	public bool HasMore { get; set; }
	public string NextAnchor { get; set; }
}
