/*
 * WCF contract: the caller sends file paths one-way, without awaiting a reply.
 */
using System.ServiceModel;

namespace SelveNor.Wcf
{
    [ServiceContract]
    public interface IOutlookHostService
    {
        [OperationContract(IsOneWay = true)]
        void DisplaySendFiles(string[] sourceFiles);
    }
}
