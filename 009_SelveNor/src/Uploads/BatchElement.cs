/*
 * Holds one upload's file item, session, batch state and error text, and tests it against filter
 * options.
 */
using System;
using System.Runtime.InteropServices;
using SelveNor.Wcf;

#pragma warning disable 1591

namespace SelveNor.Uploads
{
  [Serializable]
  [ComVisible(false)]
  public struct BatchElement
  {
    public FileItemCore FileItem {
      get; set;
    }
    public Guid SessionId {
      get; set;
    }
    public BatchState BatchState {
      get; set;
    }
    public string BatchError {
      get; set;
    }

    /// <summary>
    /// Both filters must pass. An empty SessionId in the options matches any session, and
    /// ErrorsOnly keeps only elements in the Error state.
    /// </summary>
    public bool IsMatch(UploadFilterOptions options) {
      if (options == null) throw new ArgumentNullException("options");
      if (options.SessionId != Guid.Empty) {
        if (SessionId != options.SessionId)
          return false;
      }

      if (options.ErrorsOnly) {
        if (BatchState != BatchState.Error)
          return false;
      }

      return true;
    }
  }
}
