using System;

namespace SelveNor
{
  /// <summary>
  /// Defines the factory to create metadata processors.
  /// </summary>
  public interface IFileItemMetadataProcessorFactory
  {
    /// <summary>
    /// Defines NeedProcess
    /// </summary>
    /// <param name="item"></param>
    /// <returns>
    /// The <see cref="IFileItemMetadataProcessor"/>
    /// </returns>
    IFileItemMetadataProcessor NeedProcess(FileItem item);

    /// <summary>
    /// Caches the processed files for reuse. Caching will be stopped when disposed is called.
    /// </summary>
    /// <returns></returns>
    IDisposable CacheData();
  }
}
