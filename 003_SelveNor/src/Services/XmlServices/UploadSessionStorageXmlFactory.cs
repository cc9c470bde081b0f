/*
 * Creates the upload-attachment state object, backed by one XML file per service. The file is
 * loaded when it exists, or fresh storage is used otherwise, and settings and the serializer are
 * then attached. The file lives in a "SelveNor" folder under per-user local app data for
 * interactive sessions and under machine-wide common app data otherwise. Its name comes from the
 * service key and the format "uploadsessions_{0}.xml".
 */
using System;
using System.IO;

using SelveNor.Settings;

namespace SelveNor.Services.XmlServices
{
    public class UploadSessionStorageXmlFactory : IFactory<Fta.IUploadAttachmentState>, IHasDependencyFactory
    {
        public IClassFactory DependencyFactory { get; set; }

        public Fta.IUploadAttachmentState Create()
        {
            var settings = DependencyFactory.CreatePolicy<ISelveNorServiceRequestSettings>();
            var fileName = SettingsProviderFile.GetFileNameByHostName("uploadsessions_{0}.xml", ServiceInfo.GetServiceKey(settings));

            var serializer = DependencyFactory.CreatePolicy<ISerializer<UploadSessionStorageXml>>();

            var elk = Environment.GetFolderPath(
                Environment.UserInteractive
                    ? Environment.SpecialFolder.LocalApplicationData
                    : Environment.SpecialFolder.CommonApplicationData);

            var localAppData = Path.Combine(elk, "SelveNor");

            if (!Directory.Exists(localAppData))
            {
                Directory.CreateDirectory(localAppData);
            }

            var filePath = Path.Combine(localAppData, fileName);

            UploadSessionStorageXml? storage = null;
            // The path is set before loading so Load reads this file and later saves go to the
            // same place.
            serializer.SetPath(filePath);

            Utils.ExecuteAndLogError(() => {
                if (File.Exists(filePath))
                {
                    storage = serializer.Load();
                }
            });

            // When the file is missing or Load yields nothing, an empty storage is used.
            if (storage == null)
            {
                storage = new UploadSessionStorageXml();
            }

            // Settings and Serializer are assigned after Buildup, so these values replace anything
            // Buildup set on them.
            DependencyFactory.Buildup(storage, true);

            storage.Settings = settings;
            storage.Serializer = serializer;

            return storage;
        }
    }
}
