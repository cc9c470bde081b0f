/*
 * Exposes an upload's error text, attachment id, start and finish times and byte counts as
 * properties that read and write straight through to one UploadStatusFile object, so the item and
 * its status never hold separate copies.
 */
using System;
using SelveNor.Wcf;

#pragma warning disable 1591

namespace SelveNor.Uploads
{
  public class FileItemCore
  {
    public string ErrorMessage {
      get { return UploadStatus.Error; } 
      set { UploadStatus.Error = value; }
    }

    public string AttachmentId
    {
      get { return UploadStatus.AttachmentId; }
      set { UploadStatus.AttachmentId = value; }
    }

    public DateTime? UploadStarted
    {
      get { return UploadStatus.UploadStarted; }
      set { UploadStatus.UploadStarted = value; }
    }

    public DateTime? UploadFinished
    {
      get { return UploadStatus.UploadFinished; }
      set { UploadStatus.UploadFinished = value; }
    }

    public long BytesTotal {
      get { return UploadStatus.BytesTotal; }
      set { UploadStatus.BytesTotal = value; }
    }

    public long BytesUploaded
    {
      get { return UploadStatus.BytesUploaded; }
      set { UploadStatus.BytesUploaded = value; }
    }

    /// <summary>
    /// Created once per item and has no setter, so every forwarding property above always reaches
    /// this same object.
    /// </summary>
    public UploadStatusFile UploadStatus { get; } = new UploadStatusFile();
  }
}
