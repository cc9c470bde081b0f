/*
 * Loads and saves one value of type T as a DataContract XML file with a fixed name inside a given
 * folder. Saving goes through FileWriter under the caller's lock holder and is retried on
 * IOException.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SelveNor.FileSystem;

public class LocalInfoSerializerHelper<T>
{
	/// <summary>
	/// One serializer per closed type T, shared by all instances for that T.
	/// </summary>
	private static readonly DataContractSerializer dbSerializer = new(typeof(T));

	private readonly string _fileName;

	public LocalInfoSerializerHelper(string fileName)
	{
		_fileName = fileName;
	}

	public T Load(string folderPath)
	{
		try {
			var fi = new FileInfo(Path.Combine(folderPath, _fileName));
			// A missing file, or any SystemException while opening or reading, yields default(T),
			// which is null for reference types.
			if (fi.Exists) {
				// FileShare.ReadWrite lets the read proceed while another handle has the file open
				// for writing.
				using var stream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				return (T)dbSerializer.ReadObject(stream);
			}
		} catch (SystemException) {
		}
		return default;
	}

	public void Save(string folderPath, T value, ILockHolder lockHolder, int retries)
	{
		Utils.ExecuteWithRetriesOnException<IOException>(() => SaveInternal(folderPath, value, lockHolder), retries);
	}

	private void SaveInternal(string folderPath, T value, ILockHolder lockHolder)
	{
		using var fw = new FileWriter(new FileInfo(Path.Combine(folderPath, _fileName)), lockHolder);
		using (var stream = fw.Create(false)) {
			dbSerializer.WriteObject(stream, value);
		}
		// Confirm runs after the stream block has closed, so the whole object has been written
		// when it is called.
		fw.Confirm(false, false);
	}
}
