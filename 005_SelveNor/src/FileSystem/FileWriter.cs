using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// This class makes sure that local data will not be corrupted.
    /// 
    /// As a temp file we use target.temp which then replaces target and target is copied to target.backup.
    /// </summary>
    public class FileWriter : IFileWriter, IDisposable
    {
        internal static string TempFileExtension = "temp";
        internal static string BackupFileExtension = "backup";
        private static Random rnd = new Random();

        // This is our original file name
        private readonly FileInfo targetFileInfo;
        // This is our temp file
        private FileInfo file;
        private IDisposable lockHeld;

        public FileWriter(FileInfo fileInfo, ILockHolder lockHolder)
        {
            this.targetFileInfo = fileInfo;
            // Held until Dispose; a null lockHolder means no lock is taken.
            this.lockHeld = lockHolder?.Lock(this.LockKey);
        }

        private string LockKey => this.targetFileInfo.FullName;

        public void Confirm(bool makeBackup, bool unhide)
        {
            // one can not call Confirm twice
            if (this.file == null)
            {
                // Already confirmed, or Create was never called.
                return;
            }

            this.file.Refresh();
            this.targetFileInfo.Refresh();

            FileInfo backupDestFile = null;
            // copy current file to the backup
            var targetFilePath = this.targetFileInfo.FullName;
            Utils.ExecuteWithRetries(() =>
            {
                this.targetFileInfo.Refresh();
                if (this.targetFileInfo.Exists)
                {
                    // The backup path is built once and reused on retries.
                    if (backupDestFile == null)
                    {
                        backupDestFile = new FileInfo(targetFilePath + "." + BackupFileExtension);
                    }
                    else
                    {
                        backupDestFile.Refresh();
                    }
                    // Any stale backup is removed before Replace stores the current target there.
                    if (backupDestFile.Exists)
                    {
                        backupDestFile.Delete();
                    }
                    // Transparently preserves Windows file properties like Attributes, ACL, EFS Key, Encryption flag
                    this.file.Replace(targetFilePath, backupDestFile.FullName, !makeBackup);
                }
                else
                {
                    // No existing target, so a plain move is enough and no backup exists.
                    this.file.MoveTo(targetFilePath);
                }
            }, 3, e =>
            {
                this.file.Refresh();
                // If the temp file is gone it has already been moved or replaced, so retrying
                // cannot succeed.
                if (!this.file.Exists)
                {
                    // Target file was locked, or moved/replaced... can not continue...
                    return false;
                }
                else
                {
                    Thread.Sleep(100);
                    return true;
                }
            });

            // FileAttributes.Normal clears every attribute, not only Hidden.
            if (unhide)
            {
                // drop the hidden attribute
                Utils.ExecuteWithRetries(() => { File.SetAttributes(targetFilePath, FileAttributes.Normal); }, 3,
                    e =>
                    {
                        Thread.Sleep(100);
                        return true;
                    });
            }

            // Replace still put the old version into the backup path, so it is removed here.
            if (!makeBackup && backupDestFile != null)
            {
                // delete the original file, now we have new version in the original file name
                try
                {
                    // may fail if file is locked, but we already have the correct file in place - since backup file is not used we can safely ignore it
                    backupDestFile.Delete();
                }
                catch (IOException)
                {
                }
            }
            // Clearing this keeps Dispose from deleting the confirmed file.
            this.file = null;
        }

        public Stream Create(bool useAsync)
        {
            FileStream fs = null;
            // this may rarely happen - multiple technologies trying to write the same file 
            Utils.ExecuteWithRetriesOnException<IOException>(
                () =>
                {
                    // A fresh name each attempt; CreateNew throws if another writer created it
                    // meanwhile, which triggers the retry.
                    this.file = GetTempFile(this.targetFileInfo);
                    fs = new FileStream(file.FullName,
                        FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync);
                }, 10);

            // hide the temp file
            File.SetAttributes(file.FullName, FileAttributes.Hidden);
            return fs;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            // The lock is released only on explicit Dispose, never from the finalizer.
            if (this.lockHeld != null && isDisposing)
            {
                Utils.ExecuteAndLogError(() =>
                {
                    this.lockHeld?.Dispose();
                    this.lockHeld = null;
                });
            }
            // An unconfirmed temp file is deleted on both Dispose and finalization.
            if (this.file != null)
            {
                Utils.ExecuteWithRetriesOnException<IOException>(() =>
                {
                    this.file?.Delete();
                    this.file = null;
                }, 3);
            }
        }

        ~FileWriter()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Find the first free temp name like original.ext.temp or original_20200729-123942.ext.temp - there may be more than one for single second.
        /// </summary>
        internal static FileInfo GetTempFile(FileInfo localFile)
        {
            // Pulls up to 1000 candidates with random gaps of up to 99 between suffixes, so
            // concurrent writers rarely collide; if none is free, the generator or the throw below
            // ends the search.
            foreach (var file in GenerateFileNameCopies(localFile.FullName, null, 1000, 100))
            {
                var dest = new FileInfo(file + "." + TempFileExtension);
                if (!dest.Exists)
                {
                    return dest;
                }
            }
            throw new InvalidOperationException("Cannot create a temp file for " + localFile.FullName);
        }

        public static IEnumerable<string> GenerateFileNameCopies(string originalName, DateTime? dateUpdated,
            int iterations = 100, int maxStep = 100)
        {
            // The unchanged name comes first, so the plain "name.temp" form is preferred when
            // free.
            yield return originalName;
            var ext = Path.GetExtension(originalName);
            DateTime date = validateDate(dateUpdated) ?? DateTime.Now;
            // Gives e.g. "report_20200729-123942.txt", then "report_20200729-123942_37.txt" and so
            // on as idx grows.
            date = date.ToLocalTime();
            string newName = Path.GetFileNameWithoutExtension(originalName) + "_" +
                             date.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            int idx = 0;
            for (int retry = 0; retry < iterations; retry++)
            {
                var trial = newName;
                if (idx > 0)
                {
                    trial += "_" + idx.ToString("0", CultureInfo.InvariantCulture);
                }
                yield return trial + ext;
                // rnd.Next(1, maxStep) adds 1 to maxStep-1, so suffixes strictly increase and
                // never repeat within one enumeration.
                if (maxStep > 1)
                    idx += rnd.Next(1, maxStep);
                else
                    idx++;
            }
            // Reached only if the caller keeps enumerating past every candidate.
            throw new InvalidOperationException($"Exhausted {iterations:#,##0} iterations.");

        }

        private static DateTime? validateDate(DateTime? dateUpdated)
        {
            // Years before 2000 are treated as invalid and replaced by the current time.
            if (dateUpdated != null && dateUpdated.Value.Year < 2000)
            {
                // Wrong dates
                return null;
            }

            return dateUpdated;
        }
    }
}
