using System;
using System.IO;

namespace SelveNor
{
  /// <summary>
  /// Defines how to do metadata for file item.
  /// </summary>
  public interface IFileItemMetadataProcessor : IDisposable
  {
    /// <summary>
    /// Runs the cleaning processed. Blocks execution.
    /// </summary>
    void Run();

    /// <summary>
    /// Gets the file name that must be uploaded instead of original item.
    /// </summary>
    /// <value>The processed file.</value>
    FileInfo ProcessedFile { get; }

    /// <summary>
    /// Cancels the processing.
    /// </summary>
    void CancelProcessing();

    /// <summary>
    /// Gets the state.
    /// </summary>
    /// <value>The state.</value>
    ProcessingState State { get; }

    /// <summary>
    /// Gets the error message.
    /// </summary>
    /// <value>The error message.</value>
    string ErrorMessage { get; }

    /// <summary>
    /// Gets or sets the timeout after witch Canncel Processing mst be called.
    /// </summary>
    /// <value>The timeout.</value>
    TimeSpan Timeout { get; set; }

    /// <summary>
    /// Gets the metadata clean failure action.
    /// </summary>
    /// <value>The metadata clean failure action.</value>
    MetadataCleanFailureAction MetadataCleanFailureAction { get; }
  }
}
