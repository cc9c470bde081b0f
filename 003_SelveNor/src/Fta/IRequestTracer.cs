/*
 * Contract for tracing one request: writing lines, deriving a writer from a given one, and
 * exposing its trace file.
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
