using System.Net;

namespace SelveNor.Services {

	/// <summary>
	/// Hands out one settable proxy value whatever file path is asked about. Until it is set, it is
	/// Empty, with ProxySet false and no proxy object.
	/// </summary>
	public class DefaultProxyFactory : IProxyFactory {

		public DefaultProxyFactory() {
			this.Proxy = ProxyValue.Empty;
		}

		public ProxyValue PickProxy(string filePath) {
			return this.Proxy;
		}


		public ProxyValue Proxy { get; set; }

	}

	public struct ProxyValue {

		public IWebProxy ProxyObject { get; set; }

		public bool ProxySet { get; set; }

		public static ProxyValue Empty {
			get { return new ProxyValue { ProxySet = false }; }
		}
		
	}

} // end of SelveNor.Services
