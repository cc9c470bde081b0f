/*
 * Describes a remote folder whose id and name live in a RemoteMoniker, with optional lists of
 * child folders and files and helpers to copy it at a chosen depth.
 */
using System.Runtime.Serialization;
using SelveNor;


namespace SelveNor.FileSystem;

[DataContract]
public class RemoteFolderInfo
{
	public RemoteFolderInfo()
	{
	}

	public RemoteFolderInfo(RemoteMoniker moniker)
	{
		Moniker = moniker;
	}

	/// <summary>
	/// Id and Name are not data members, so serialization carries them only through Moniker.
	/// </summary>
	public string Id => Moniker.Id;

	public string Name => Moniker.Name;

	[DataMember]
	public RemoteMoniker Moniker { get; set; }

	/// <summary>
	/// Builds a new moniker that keeps the current id.
	/// </summary>
	public void UpdateName(string newName)
	{
		Moniker = new RemoteMoniker(Id, newName);
	}

	[DataMember]
	public string ParentFolderId { get; set; }

	[DataMember]
	public bool IsDeleted { get; set; }

	[DataMember]
	public DateTime CreatedAt { get; set; }

	[DataMember]
	public DateTime UpdatedAt { get; set; }

	[DataMember]
	public RemoteFolderInfo[] Folders { get; set; }

	[DataMember]
	public RemoteFileInfo[] Files { get; set; }

	/// <summary>
	/// The copy keeps every other property of the original but drops both child lists.
	/// </summary>
	public RemoteFolderInfo CloneWithoutChildren()
	{
		RemoteFolderInfo cl = (RemoteFolderInfo)MemberwiseClone();
		cl.Folders = null;
		cl.Files = null;
		return cl;
	}

	/// <summary>
	/// Children are copied one level deep: subfolders lose their own children, and files are copied
	/// with RemoteFileInfo.Clone.
	/// </summary>
	public RemoteFolderInfo CloneWithFirstLevelChildren()
	{
		RemoteFolderInfo cl = (RemoteFolderInfo)MemberwiseClone();
		cl.Folders = Folders?.Select(f => f.CloneWithoutChildren()).ToArray();
		cl.Files = Files?.Select(f => f.Clone()).ToArray();
		return cl;
	}
}
