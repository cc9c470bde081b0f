/*
 * Request to show a file dialog over a parent window, selecting files or folders, with a flag for
 * substituting the original dialog.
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
