/*
 * Wraps a DirectoryInfo and yields each file it finds as a LocalFileInfo, lazily, so the directory
 * is only read when the result is enumerated.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelveNor.Fta;

namespace SelveNor.Services
{
	internal class LocalDirectoryFileInfo : IDirectoryFileInfo
	{
		private readonly DirectoryInfo _info;

		public LocalDirectoryFileInfo( DirectoryInfo di ) { _info = di; }

		public bool Exists
		{
			get
			{
				return _info.Exists;
			}
		}

		public IEnumerable<ILocalFileInfo> GetFiles()
		{
			foreach ( FileInfo info in _info.EnumerateFiles() )
			{
				yield return new LocalFileInfo( info );
			}
		}

		public IEnumerable<ILocalFileInfo> GetFiles( bool recurseFolders, int maxFiles )
		{
			// The "*.*" pattern with AllDirectories walks every subfolder; Take stops after
			// maxFiles entries, so a zero or negative limit yields nothing.
			foreach ( FileInfo info in _info.EnumerateFiles( "*.*", recurseFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly ).Take( maxFiles ) )
			{
				yield return new LocalFileInfo( info );
			}
		}
	}
}
