using System.Diagnostics;
using System.Runtime.Serialization.Json;
using SelveNor.Uploads;

namespace SelveNor.Windows
{
    public class SelveNorFileExtensionHandler
    {
        private readonly DataContractJsonSerializer uploadStatusSerializer = new(typeof(UploadStatusFile));

        private static Stream OpenStreamWithReadLock(string filePath)
        {
            return File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public void ExecuteOpen(string filePath)
        {
            var cannotAddToProcessContext = false;
            string? errorMessage = null;
            var shouldWarn = false;

            var openPath = filePath;
            
            try
            {
                string? filePathToOpen;

                using (var stream = OpenStreamWithReadLock(filePath))
                {
                    cannotAddToProcessContext = true;
                    filePathToOpen = ((UploadStatusFile)uploadStatusSerializer.ReadObject(stream)).SourcePath;
                }

                if (string.IsNullOrWhiteSpace(filePathToOpen))
                {
                    shouldWarn = true;
                }
                else
                {
                    openPath = filePathToOpen;

                    using (OpenStreamWithReadLock(filePathToOpen))
                    {
                    }

                    // A type that PATHEXT names is a program or script, which the file does not start.
                    var programExtensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? "").Split(';');
                    if (programExtensions.Contains(Path.GetExtension(filePathToOpen), StringComparer.OrdinalIgnoreCase))
                    {
                        shouldWarn = true;
                    }
                    else
                    {
                        using (Process.Start(new ProcessStartInfo(filePathToOpen) { UseShellExecute = true }))
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Trace(ex);
                errorMessage = ex.Message;

                shouldWarn = cannotAddToProcessContext;
            }

            if (!string.IsNullOrEmpty(errorMessage) || shouldWarn)
            {
                if (shouldWarn)
                {
                    var message = Utils.Format(Utils.Messages.CannotOpenTempFile, openPath);

                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = message;
                    }
                    else
                    {
                        errorMessage = message + Environment.NewLine + Environment.NewLine + errorMessage;
                    }
                }

                BasicFormUtils.ShowEx(errorMessage);
            }
        }
    }
}
