/*
 * WCF contract on the host; DisplaySendFiles is one-way, so callers never wait for it.
 */
using System.ServiceModel;

namespace SelveNor.Wcf
{
    [ServiceContract]
    public interface IOutlookHostService
    {
        [OperationContract(IsOneWay = true)]
        void DisplaySendFiles(string[] sourceFiles);

        bool IsInShutdown();
    }
}
