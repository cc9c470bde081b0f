/*
 * Maps a type to ResourcesFolderName joined with its assembly's simple name, e.g. "Resources" and
 * "MyLib" give "Resources\MyLib" on Windows.
 */
using System;
using System.IO;

namespace SelveNor.FileLocalization
{
    public class FileLocalizationPathResolver
    {
        /// <summary>
        /// Defaults from application settings; can be replaced before lookups.
        /// </summary>
        public string ResourcesFolderName { get; set; } = Properties.Settings.Default.FileLocalizationResourcesFolderName;

        public string GetResourcePathByType(Type resourceType)
        {
            if (resourceType == null) throw new ArgumentNullException("resourceType");

            string assemblyName = resourceType.Assembly.GetName().Name;
            return Path.Combine(ResourcesFolderName, assemblyName);
        }
    }
}
