/*
 * Makes WinHttpHandler send every request as HTTP/2 or later by raising any request version below
 * major 2 to 2.0 before the base handler sees it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNor.Services.NetHttp
{
	[SupportedOSPlatform("windows")]
	public class Http2WindowsHandler : WinHttpHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			// A 1.1 request becomes 2.0, while a 2.0 or 3.0 request is left unchanged.
			if (request.Version.Major < 2)
			{
				request.Version = new Version("2.0");
			}
			return base.SendAsync(request, cancellationToken);
		}
	}
}
