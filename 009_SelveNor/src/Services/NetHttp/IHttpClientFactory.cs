using System.Net.Http;

namespace SelveNor.Services.NetHttp
{
    /// <summary>
    ///   Creates a new HttpClient based on given HttpMessageHandler.
    /// </summary>
    internal interface IHttpClientFactory
    {
        /// <summary>
        ///   Builds an HttpClient object using given handler.
        /// </summary>
        HttpClient Get(HttpMessageHandler messageHandler);
    }
}
