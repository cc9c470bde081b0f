using System.Runtime.Serialization;
using SelveNor;

namespace SelveNor.FileSystem;

[DataContract]
public class RemoteFileInfo : IRemoteFileComparableInfo
{
	public static RemoteFileInfo WithName(string name) => new() {
		Moniker = new RemoteMoniker { Name = name },
	};

	/// <summary>
	/// Moniker is not serialized; Id and Name carry it. Each setter copies Moniker, changes the
	/// copy and assigns it back.
	/// </summary>
	public RemoteMoniker Moniker { get; set; }
	[DataMember]
	public string Id {
		get => Moniker.Id;
		set {
			var h = Moniker;
			h.Id = value;
			Moniker = h;
		}
	}
	[DataMember]
	public string Name {
		get => Moniker.Name;
		set {
			var h = Moniker;
			h.Name = value;
			Moniker = h;
		}
	}

	[DataMember]
	public string FolderId { get; set; }

	[DataMember]
	public long Size { get; set; }

	[DataMember]
	public string ContentType { get; set; }

	[DataMember]
	public string Checksum { get; set; }
	[DataMember]
	public string Crc32 { get; set; }
	[DataMember]
	public AvScanStatus AvScanned { get; set; }

	public bool IsAvScanned {
		get => AvScanned != AvScanStatus.NotScanned;
		// Setting true on an unscanned file gives Clean, as the parser maps av_scanned. Setting false
		// gives NotScanned, which also drops Infected. Setting the current value changes nothing, so
		// IsAvScanned = true keeps Infected.
		set => AvScanned = value != IsAvScanned ? (value ? AvScanStatus.Clean : AvScanStatus.NotScanned) : AvScanned;
	}
	public bool IsAvInfected {
		get => AvScanned == AvScanStatus.Infected;
		// Clearing infection leaves the file scanned (Clean), not NotScanned.
		set => AvScanned = (value != IsAvInfected) ? (value ? AvScanStatus.Infected : AvScanStatus.Clean) : AvScanned;
	}

	[DataMember]
	public bool IsDeleted { get; set; }

	[DataMember]
	public DateTime CreatedAt { get; set; }

	[DataMember]
	public DateTime UpdatedAt { get; set; }

	/// <summary>
	/// Shallow copy; CloneWithId and CloneWithName then replace only the moniker.
	/// </summary>
	public RemoteFileInfo Clone() => (RemoteFileInfo)MemberwiseClone();
	public RemoteFileInfo CloneWithId(string id)
	{
		var cl = Clone();
		cl.Moniker = new RemoteMoniker(id, Name);
		return cl;
	}
	public RemoteFileInfo CloneWithName(string name)
	{
		var cl = Clone();
		cl.Moniker = new RemoteMoniker(Id, name);
		return cl;
	}

	/// <summary>
	/// The checksum is already held, so this completes synchronously.
	/// </summary>
	Task<string> IRemoteFileComparableInfo.GetChecksumAsync() => Task.FromResult(Checksum);
}
