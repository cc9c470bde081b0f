/*
 * Trace sink; the response reader writes bodies and error texts to it.
 */
namespace SelveNor.HttpHelpers
{
    public interface ITraceFile
    {
        void WriteTraceContent(string fullContent);

        void WriteErrorInfo(string errorInfo);
    }
}
