/*
 * Two serializable value types carry the options for a file request and for a file link, each with
 * value equality and a matching hash code so equal instances hash alike. Nullable flags keep "not
 * set" apart from true and false.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace SelveNor.Wcf {
	[DataContract]
	[SerializablePortable]
	public struct FileRequestParameters : IEquatable<FileRequestParameters> {
		[DataMember]
		public string Recipient { get; set; }

		[DataMember]
		public string Subject { get; set; }

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public bool SendEmail { get; set; }

		[DataMember]
		public DateTime? ExpiresAt { get; set; }

		[DataMember]
		public bool? Multiuse { get; set; }

		[DataMember]
		public bool? BccMyself { get; set; }

		public override bool Equals(object obj) => obj is FileRequestParameters && Equals((FileRequestParameters)obj);



		#region private GetCode
		/// <summary>
		/// Maps null to 0, true to 1 and false to 2, so all three states of a flag hash
		/// differently; the plain bool SendEmail converts to bool? and yields 1 or 2.
		/// </summary>
		static int GetCode(bool? value) => value == null ? 0 : value.Value ? 1 : 2;
		static int GetCode(string value) => value?.GetHashCode() ?? 0;
		static int GetCode<T>(T? value) where T : struct => value?.GetHashCode() ?? 0;
		#endregion

		/// <summary>
		/// Multiplication and addition bind before XOR, so the weighted flag sum is computed first:
		/// SendEmail true, Multiuse null, BccMyself false gives 1*9 + 0*3 + 2 = 11, then XORed with
		/// the string and date hashes.
		/// </summary>
		public override int GetHashCode() => GetCode(SendEmail) * 9 + GetCode(Multiuse) * 3 + GetCode(BccMyself)
			^ GetCode(Recipient) ^ GetCode(Subject) ^ GetCode(Message) 
				^ GetCode(ExpiresAt);

		/// <summary>
		/// Strings compare by value, and a null field equals only another null here.
		/// </summary>
		public bool Equals(FileRequestParameters other) => BccMyself == other.BccMyself && ExpiresAt == other.ExpiresAt
				&& Message == other.Message && Multiuse == other.Multiuse && Recipient == other.Recipient
					&& SendEmail == other.SendEmail && Subject == other.Subject;

		public static bool operator ==(FileRequestParameters value1, FileRequestParameters value2)
			=> value1.Equals(value2);

		public static bool operator !=(FileRequestParameters value1, FileRequestParameters value2)
			=> !value1.Equals(value2);
	}

	[DataContract]
	[SerializablePortable]
	public struct FileLinkParameters : IEquatable<FileLinkParameters> {
		[DataMember]
		public bool? RequestDownloadReceipt { get; set; }

		[DataMember]
		public bool? RequireAuthentication { get; set; }

		[DataMember]
		public string Password { get; set; }

		public override bool Equals(object obj) => obj is FileLinkParameters && Equals((FileLinkParameters)obj);



		#region private GetCode
		static int GetCode(bool? value) => value == null ? 0 : value.Value ? 1 : 2;
		#endregion

		/// <summary>
		/// A null Password is treated as an empty string, so null and "" hash alike, matching
		/// Equals below.
		/// </summary>
		public override int GetHashCode() => GetCode(RequestDownloadReceipt) * 3 + GetCode(RequireAuthentication)
			^ (Password ?? "").GetHashCode();

		public bool Equals(FileLinkParameters other) => RequestDownloadReceipt == other.RequestDownloadReceipt 
			&& RequireAuthentication == other.RequireAuthentication
				&& (Password ?? "") == (other.Password ?? "");

		public static bool operator ==(FileLinkParameters value1, FileLinkParameters value2)
			=> value1.Equals(value2);

		public static bool operator !=(FileLinkParameters value1, FileLinkParameters value2)
			=> !value1.Equals(value2);
	}
}
