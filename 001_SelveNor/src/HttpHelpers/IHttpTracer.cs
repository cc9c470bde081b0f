/*
 * Supplies trace files named by a prefix and a suffix.
 */
namespace SelveNor.HttpHelpers
{
    public interface IHttpTracer
    {
        ITraceFile GetWriteTraceFile(string filePrefix, string fileSuffix);
    }
}
