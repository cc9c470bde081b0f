/*
 * Disposable contract exposing an API key, taking a URI, running asynchronously and opening an
 * external window.
 */
using System;
using System.Threading.Tasks;

namespace SelveNor.HttpHelpers
{
    public interface ISessionApiKeyProvider : IDisposable
    {
        string ApiKey { get; }

        Task RunAsync();

        void SetUri(Uri uri);

        bool OpenExternalWindow();
    }
}
