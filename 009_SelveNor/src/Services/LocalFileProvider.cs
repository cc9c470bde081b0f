/*
 * Turns path strings into local file and directory wrappers, returning null instead of a wrapper
 * when the path is null or empty; the path is not checked for existence here.
 */
using System;
using System.IO;
using SelveNor.Fta;

namespace SelveNor.Services
{
	internal class LocalFileProvider : ILocalFileProvider
	{
		public ILocalFileInfo GetFile( string sourceFilePath )
		{
			return string.IsNullOrEmpty( sourceFilePath ) ? null : new LocalFileInfo( new FileInfo( sourceFilePath ) );
		}

		public IDirectoryFileInfo GetDirectory( string sourceDirectoryPath )
		{
			return String.IsNullOrEmpty( sourceDirectoryPath ) ? null : new LocalDirectoryFileInfo( new DirectoryInfo( sourceDirectoryPath ) );
		}
	}
}
