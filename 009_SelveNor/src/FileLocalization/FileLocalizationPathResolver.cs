using System;
using System.IO;

namespace SelveNor.FileLocalization
{
    public class FileLocalizationPathResolver
    {
        public string ResourcesFolderName { get; set; } = Properties.Settings.Default.FileLocalizationResourcesFolderName;

        /// <summary>
        /// For example, ResourcesFolderName "Res" and a type in assembly "SelveNor.WinUI" give
        /// "Res\SelveNor.WinUI". Only the simple assembly name is used, without version or culture.
        /// </summary>
        public string GetResourcePathByType(Type resourceType)
        {
            if (resourceType == null)
                throw new ArgumentNullException("resourceType");

            var assemblyName = resourceType.Assembly.GetName().Name;
            return Path.Combine(ResourcesFolderName, assemblyName);
        }
    }
}
