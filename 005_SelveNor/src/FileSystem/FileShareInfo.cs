/*
 * Plain data for one file share: its id, name, write permission, creation and update times, and
 * root folder.
 */
using System;

namespace SelveNor.FileSystem
{
    public class FileShareInfo
    {
        public String Id { get; set; }
        public String Name { get; set; }
        public Boolean CanWrite { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public RemoteFolderInfo RootFolder { get; set; }
    }
}
