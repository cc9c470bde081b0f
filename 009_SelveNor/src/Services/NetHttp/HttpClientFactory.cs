/*
 * Keeps one HttpClient per message handler, creating it on first request and reusing it afterward,
 * and disposes all of them together. Each client is built to own its handler, so disposing the
 * factory also disposes the handlers it was given.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;

namespace SelveNor.Services.NetHttp
{
	internal sealed class HttpClientFactory : IHttpClientFactory, IDisposable
	{
		#region IHttpClientFactory Members

		readonly ConcurrentDictionary<HttpMessageHandler, HttpClient> clients = new ConcurrentDictionary<HttpMessageHandler, HttpClient>();

		public HttpClient Get(HttpMessageHandler messageHandler)
		{
			// Handlers are the dictionary keys, so repeated calls with the same handler instance
			// get the same client.
			return clients.GetOrAdd(messageHandler, CreateSingleClient);
		}

		#endregion

		static HttpClient CreateSingleClient(HttpMessageHandler messageHandler)
		{
			return new HttpClient(messageHandler, true);
		}

		#region IDisposable Members

		public void Dispose()
		{
			// Disposal works on a snapshot of the current values, and the dictionary is cleared
			// afterward.
			foreach (var client in clients.Values.ToArray())
			{
				Utils.SafeDispose(client);
			}
			clients.Clear();
		}

		#endregion
	}
}
