/*
 * Exposes one local file through FileInfo, and in PickAttachment matches it against server
 * attachment records by size, exact file name and checksum; reads use FileShare.ReadWrite so
 * another process may keep the file open for writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using SelveNor.Fta;
using HashAlgorithm = System.Security.Cryptography.HashAlgorithm;

namespace SelveNor.Services
{
	internal class LocalFileInfo : ILocalFileInfo
	{
		private readonly FileInfo _fileInfo;

		public LocalFileInfo( FileInfo fileInfo ) { _fileInfo = fileInfo; }

		/// <summary>
		/// Unknown algorithm values give null rather than throwing; the using block below accepts a
		/// null resource, and the caller treats it as no checksum.
		/// </summary>
		private static HashAlgorithm CreateHashAlgorithm( Fta.HashAlgorithm algorithm )
		{
			switch ( algorithm )
			{
			case Fta.HashAlgorithm.SHA1:
				return SHA1.Create();
			case Fta.HashAlgorithm.SHA256:
				return SHA256.Create();
			default:
				return null;
			}
		}

		public UploadedAttachmentInfo PickAttachment( IEnumerable<UploadedAttachmentInfo> source )
		{
			if ( source == null ) { throw new ArgumentNullException( "source" ); }

			long size = _fileInfo.Length;
			foreach( var serverInfo in source )
			{
				// Size and ordinal name are checked first, so the file is hashed only for
				// plausible candidates.
				if ( serverInfo.Size == size && String.Equals( FileName, serverInfo.FileName, StringComparison.Ordinal ) )
				{
					string checksum;
					using ( HashAlgorithm hashAlg = CreateHashAlgorithm( serverInfo.HashAlgorithm ) )
					{
						if ( hashAlg == null )
						{
							// With no usable algorithm the checksum stays null, so only a record
							// whose Checksum is also null can match.
							checksum = null;
						}
						else
						{
							using( var str = File.Open( _fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
							{
								// BitConverter gives text like "0A-1B"; removing the dashes yields
								// "0A1B", and the comparison below ignores case so lowercase
								// server checksums still match.
								checksum = BitConverter.ToString( hashAlg.ComputeHash( str )).Replace( "-", String.Empty );
							}
						}
					}

					if ( String.Equals( checksum, serverInfo.Checksum, StringComparison.OrdinalIgnoreCase ) )
					{
						return serverInfo;
					}
				}
			}

			// Null when no record matches, including when source is empty.
			return null;
		}

		public Stream OpenRead()
		{
			return File.Open( _fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
		}

		public Stream CreateNew()
		{
			return File.Create( _fileInfo.FullName );
		}

		public bool Exists
		{
			get
			{
				return _fileInfo.Exists;
			}
		}

		public long Length
		{
			get { return _fileInfo.Length; }
		}

		public string FileName
		{
			get { return _fileInfo.Name; }
		}

		public string FilePath
		{
			get { return _fileInfo.FullName; }
		}

		public string FileExtension
		{
			get { return _fileInfo.Extension; }
		}
	}
}
