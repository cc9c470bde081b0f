using System;
using System.Threading.Tasks;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    ///   Asynchronously waits for SessionApiKey.
    /// </summary>
    public interface ISessionApiKeyProvider : IDisposable
    {
        /// <summary>
        ///   After waiting for the key, it allows to access it.
        /// </summary>
		string ApiKey { get; }

        /// <summary>
        ///   Continuously starts listening for SAML SessionApiKey updates.
        /// </summary>
        Task RunAsync();

        /// <summary>
        ///   Starts a session at given address.
        /// </summary>
        void SetUri(Uri uri);

        /// <summary>
        ///   Opens an external window to perform the login posts.
        /// </summary>
        bool OpenExternalWindow();
    }
}
