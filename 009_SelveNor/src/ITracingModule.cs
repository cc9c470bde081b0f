/*
 * Extends the HTTP tracer with trace folder paths, a verbose flag, a disposable tracing scope for
 * a host and a tracer for each request.
 */
using System;
using SelveNor.Fta;
using SelveNor.HttpHelpers;

namespace SelveNor
{
    public interface ITracingModule : IHttpTracer
    {
        string CoreTraceFolder { get; }
        string WebResponseFolder { get; }
        IDisposable StartTracing(object traceHost, bool cleanHostProcesses);
        IRequestTracer GetRequestTracer(IHttpRequestService request);
        bool AssumeVerbose { get; set; }
    }
}
