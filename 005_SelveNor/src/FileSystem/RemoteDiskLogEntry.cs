/*
 * Holds one remote disk log record: its action and log type, the items involved, the user, share,
 * folder and file ids, and creation time.
 */
using System;

namespace SelveNor.FileSystem
{
    public struct RemoteDiskLogEntry
    {
        public String ID { get; set; }
        public RemoteDiskLogAction Action { get; set; }
        public RemoteDiskLogType LogType { get; set; }
        public String Item { get; set; }
        public String Item2 { get; set; }
        public String UserID { get; set; }
        public String ShareID { get; set; }
        public String FolderID { get; set; }
        public String FileID { get; set; }
        public DateTime Created { get; set; }
    }

}
