using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace SelveNor.Wcf
{
  /// <summary>
  /// Establishes a connection with a service over HTTP and handles the connection
  /// </summary>
  /// <typeparam name="T">The class to load as a channel.</typeparam>
  public class ConnectDuplexServiceFactory<T, TCallback> :  ConnectServiceFactory<T, DuplexChannelFactory<T>> 
    where T : class
  {
    private TCallback _callback;
    private readonly TCallback _defaultCallback;

    /// <summary>
    /// Falls back to the default callback whenever no callback has been set or it has been set to
    /// null.
    /// </summary>
    public TCallback Callback
    {
      get
      {
        if (_callback == null)
        {
          _callback = _defaultCallback;
        }
        return _callback;
      }
      set
      {
        _callback = value;
      }
    }

    public ConnectDuplexServiceFactory(IWcfConnectionParameters connectionParameters, TCallback defaultCallback) : 
      base(connectionParameters)
    {
      _defaultCallback = defaultCallback;
    }

    protected override DuplexChannelFactory<T> CreateChannelFactory(ServiceEndpoint endpoint)
    {
      // Duplex channels need the callback instance at the time the factory is created.
      return new DuplexChannelFactory<T>(Callback, endpoint);
    }
  }
}
