/*
 * Disposable per-request tracer that writes lines, wraps a given TextWriter and exposes its trace
 * file.
 */
using System;
using System.IO;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    public interface IRequestTracer : IDisposable
    {
        void WriteLine(string line);

        TextWriter GetWriter(TextWriter writer);

        ITraceFile TraceFile { get; }
    }
}
