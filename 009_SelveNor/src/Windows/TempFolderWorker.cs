/*
 * Hands out temporary file paths, each in its own numbered subfolder under a per-application
 * folder in the system temp directory, and deletes them all on Dispose. GetFile picks the
 * subfolder from a running counter. CombineLongPath cleans the name, and when the path would pass
 * 256 characters it shortens the name and appends an 8-character hash. When the folder alone is
 * too long, a shortened folder is created and recorded so Dispose removes it too.
 */
using System.IO;
using System.Security.Cryptography;

namespace SelveNor.Windows
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;

  /// <summary>
  /// Each GetFile call hands out a numbered subfolder under %TEMP%\SelveNor\&lt;id&gt;, and Dispose
  /// deletes everything handed out.
  /// </summary>
  public sealed class TempFolderWorker : IDisposable
  {
    private readonly string tempPath;

    public TempFolderWorker(IEnvironmentInformation processInfo)
    {
      if (processInfo == null)
      {
        throw new ArgumentNullException("processInfo");
      }

      tempPath = Path.Combine(Path.GetTempPath(), "SelveNor", processInfo.HostApplicationOrPluginId);
    }

    public TempFolderWorker(string folderId)
    {
      tempPath = Path.Combine(Path.GetTempPath(), "SelveNor", folderId);
    }

    private static void DeleteFolder(string folderPath)
    {
      // Deletes recursively and skips a folder that is already gone, so Dispose can run more than
      // once.
      FileUtils.ExecuteWithLockRetries(() =>
                                         {
                                           if (Directory.Exists(folderPath))
                                           {
                                             Directory.Delete(folderPath, true);
                                           }
                                         });
    }

    public void Dispose()
    {
      DeleteFolder(tempPath);
      // cleanup temporary folders
      foreach (var oldPath in truncatedPaths)
      {
        DeleteFolder(oldPath);
      }
      truncatedPaths.Clear();
    }

    /// <summary>
    /// Folders created by CombineLongPath outside the numbered layout; Dispose deletes them after
    /// the main folder.
    /// </summary>
    private readonly HashSet<string> truncatedPaths = new HashSet<string>(); 

    /// <summary>
    /// Open files must not contain directory invalid characters!
    /// No trailing space or dots.
    /// No multiple dots or underscores
    /// </summary>
    private static readonly Regex regexSanitize = new Regex("[._]{2,}");

    /// <summary>
    /// One SHA256 instance, shared by all workers and created on first use; _hashLock serializes
    /// ComputeHash because a HashAlgorithm instance must not be used by several threads at once.
    /// </summary>
    private static readonly Lazy<SHA256> _hashProducer = new Lazy<SHA256>(SHA256.Create);

    private static readonly object _hashLock = new object();

    /// <summary>
    /// Replaces bad characters and multiple consecutive dots
    /// </summary>
    /// <param name="longFileName"></param>
    /// <returns>Safe temp sub folder name for the file</returns>
    private static string SanitizeFileName(string longFileName)
    {
      if (string.IsNullOrEmpty(longFileName))
      {
        return DefaultFileName;
      }

      var invalidChars = Path.GetInvalidFileNameChars();

      // Invalid characters are dropped, not replaced. Outer spaces and dots are then trimmed and
      // each run of dots or underscores becomes one underscore, so "my..report__v2." becomes
      // "my_report_v2".
      var fileNamepart = new string(longFileName.Where(c => !invalidChars.Contains(c)).ToArray());

      fileNamepart = fileNamepart.Trim(' ', '.');

      // to disallow opening of hidden system extensions like .exe .cmd .lnk   and so on
      fileNamepart = regexSanitize.Replace(fileNamepart, "_");
      if (!string.IsNullOrEmpty(fileNamepart))
      {
        return fileNamepart;
      }
      return DefaultFileName;
    }

    private const string DefaultFileName = "file";

    /// <summary>
    /// temporary path is limited to 260 characters
    /// so we have to truncate file name part 
    /// </summary>
    /// <param name="folderName"></param>
    /// <param name="longFileName"></param>
    /// <returns></returns>
    private string CombineLongPath(string folderName, string longFileName)
    {
      var extension = Path.GetExtension(longFileName);
      var fileNamepart = SanitizeFileName(Path.GetFileNameWithoutExtension(longFileName));
      // Subtracting 8 leaves room for the hash, so a shortened path ends up at most 256 characters
      // long.
      const int pathLimit = 256 // Modern UI has limit 256 characters. 
                            - 8; // include some space for hash
      // This is the room left for the name without its extension. A 60-character folder with
      // ".docx" leaves 248 - 60 - 1 - 5 = 182, so a 200-character name keeps 182 characters plus
      // the hash, 256 in all.
      var fileNamePartNewLength = pathLimit - folderName.Length - 1 - extension.Length;
      if (fileNamepart.Length <= fileNamePartNewLength)
      {
        return Path.Combine(folderName, fileNamepart + extension);
      }

      var truncatedFolderName = folderName;

      if (fileNamePartNewLength < 0)
      {
        // The folder alone is too long, so it is cut by the shortfall plus one and the file name
        // becomes just hash and extension. A 250-character folder with ".txt" gives -7, so 242
        // characters are kept and the path ends at 242 + 1 + 8 + 4 = 255.
        truncatedFolderName = truncatedFolderName.Substring(0, Math.Max(0, truncatedFolderName.Length + fileNamePartNewLength - 1));
        if (truncatedFolderName.Length < 10)
        {
          throw new InvalidOperationException("temp folder is too short:" + truncatedFolderName);
        }
        fileNamePartNewLength = 0;
        // An existing shortened folder this worker did not create is refused rather than reused,
        // so Dispose deletes only folders it made.
        if (!truncatedPaths.Contains(truncatedFolderName))
        {
          if (Directory.Exists(truncatedFolderName))
          {
            throw new InvalidOperationException("temp folder already exists:" + truncatedFolderName);
          }
          Directory.CreateDirectory(truncatedFolderName);
          truncatedPaths.Add(truncatedFolderName);
        }
      }

      var shortenedFileName = fileNamepart.Substring(0, fileNamePartNewLength);
      byte[] hashBytes;
      lock (_hashLock)
      {
        // The hash covers the whole cleaned name, not the kept prefix, so long names with the same
        // prefix still get different endings.
        hashBytes = _hashProducer.Value.ComputeHash(Encoding.UTF8.GetBytes(fileNamepart));
      }
      string hash = Convert.ToBase64String(hashBytes)
        .Replace("/", "_")
        .Replace("+", "-")
        .Substring(0, 8);
      return Path.Combine(truncatedFolderName,
        shortenedFileName + hash + extension);
    }

    private int fileCount;

    public TempFileWorker GetFile(string fileName)
    {
      // The counter gives each call its own folder, named 00000, 00001 and so on. Past 99999 the
      // number simply gets more digits.
      var subFolder = Path.Combine(tempPath, fileCount++.ToString("00000",
        CultureInfo.InvariantCulture));


      // Only the path is built here; TempFileWorker creates the numbered folder later.
      var fileInfo = new FileInfo(CombineLongPath(subFolder, fileName));

      return new TempFileWorker(fileInfo);
    }
  }

  public class TempFileWorker
  {
    private readonly FileInfo _file;

    public TempFileWorker(FileInfo file)
    {
      _file = file;
    }

    public FileInfo File
    {
      get
      {
        return _file;
      }
    }

    public void CreateFolder()
    {
      if (!_file.Directory.Exists)
      {
        _file.Directory.Create();
      }
    }

    public Stream CreateFile()
    {
      CreateFolder();
      // FileInfo.Create creates or truncates the file and returns an open stream the caller must
      // dispose.
      return _file.Create();
    }
  }
}
