/*
 * Declares a folder abstraction for opening, finding and listing files by name and extension, and
 * a settings provider that looks up a ValueKey and returns a ValueSet typed as object, nullable
 * bool, nullable int or string array.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SelveNor.Settings
{
    public interface ISharedFolder
    {
        Stream Open(string fileName);
        Boolean Exists { get; }

        String FullName { get; }

        IEnumerable<string> EnumerateFiles(string fileName, string extension);
        IEnumerable<string> EnumerateFilesWithSubExtensions(string fileName, string extension);

        string GetLocalPath(string fileName);
    }

    public interface ISharedSettingsValueProvider
    {
        ValueSet<object> GetValue(ValueKey key);

        ValueSet<bool?> GetValueBool(ValueKey key);

        ValueSet<int?> GetValueInt32(ValueKey key);

        ValueSet<string[]> GetValueArray(ValueKey key);
    }
}
