/*
 * Data-contract request giving an open-file dialog's parent window, whether it selects folders,
 * and whether it replaces the original dialog.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class OpenFileDialogRequest
    {
        [DataMember]
        public NativeWindowInfo ParentWindow { get; set; }

        [DataMember]
        public bool SelectFolders { get; set; }

        [DataMember]
        public bool SubstituteOriginalDialog { get; set; }
    }
}
