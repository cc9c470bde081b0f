using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace SelveNor.Wcf
{
  /// <summary>
  /// Establishes a connection with a service over HTTP and handles the connection
  /// </summary>
  /// <typeparam name="T">The class to load as a channel.</typeparam>
  public class ConnectServiceFactory<T> : ConnectServiceFactory<T, ChannelFactory<T>> where T : class
  {
    public ConnectServiceFactory(IWcfConnectionParameters connectionParameters):base(connectionParameters)
    {
    }

    /// <summary>
    /// Simplex channel factory for the endpoint.
    /// </summary>
    protected override ChannelFactory<T> CreateChannelFactory(ServiceEndpoint endpoint)
    {
      return new ChannelFactory<T>(endpoint);
    }
  }
}
