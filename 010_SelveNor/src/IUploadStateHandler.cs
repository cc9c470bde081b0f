using SelveNor.Settings;

namespace SelveNor
{
  /// <summary>
  ///  Wrapper around adding files to upload view
  /// </summary>
  public interface IUploadStateHandler 
  {
    /// <summary>
    /// Defines AddFile
    /// </summary>
    /// <param name="fileName">The fileName<see cref="string"/></param>
    /// <param name="isTemp">The isTemp<see cref="bool"/></param>
    /// <returns>The <see cref="FileItem"/></returns>
    FileItem AddFile(string fileName, bool isTemp);
  }
}
