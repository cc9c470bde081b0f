/*
 * Adds to IHttpTracer trace folder paths, a verbose switch, a disposable tracing scope per host,
 * and a tracer per request.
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

        bool AssumeVerbose { get; set; }

        IDisposable StartTracing(object traceHost);

        IRequestTracer GetRequestTracer(IHttpRequestService request);
    }
}
