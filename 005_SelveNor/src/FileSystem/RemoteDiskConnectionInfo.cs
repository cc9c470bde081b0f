using System;
using SelveNor.Fta;

namespace SelveNor.FileSystem
{
    // no class status because is used inside API calls
    public struct RemoteDiskConnectionInfo
    {
        public RemoteDiskInfo RemoteDiskInfo { get; set; }
        public Boolean IsLegacyServer { get; set; }
    }
}
