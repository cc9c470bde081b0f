using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace SelveNor.Wcf
{
  public struct BindingData
  {
    public Binding Binding { get; set; }
    public string[] Uri { get; set; }
  }

  /// <summary>
  /// Establishes a connection with a service over HTTP and handles the connection
  /// </summary>
  /// <typeparam name="T">The class to load as a channel.</typeparam>
  /// <typeparam name="TCF">The class to load as a channel factory.</typeparam>
  public abstract class ConnectServiceFactory<T, TCF> : IDisposable where T : class where TCF : ChannelFactory<T>
  {
    private readonly IWcfConnectionParameters _connectionParameters;
    /// <summary>
    /// Holds the factory only once a channel has connected; it is never replaced until CloseFactory
    /// runs.
    /// </summary>
    private ChannelFactory factory;
    private T channel;

    protected abstract TCF CreateChannelFactory(ServiceEndpoint endpoint);

    protected ConnectServiceFactory(IWcfConnectionParameters connectionParameters)
    {
      _connectionParameters = connectionParameters;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool isDisposing)
    {
      if (isDisposing)
      {
        CloseFactory();
      }
    }

    /// <summary>
    /// Creates a service with the parameters.
    /// </summary>
    /// <returns>Upload Agent to the server</returns>
    // ReSharper disable once UnusedMethodReturnValue.Global
    // ReSharper disable once MemberCanBeProtected.Global
    public T CreateService()
    {
      // A faulted channel cannot be reused, so it is aborted and a new one is made from the
      // existing factory.
      var communicationObject = channel as ICommunicationObject;
      // if channel is faulted close it
      if (communicationObject != null && communicationObject.State == CommunicationState.Faulted)
      {
        communicationObject.Abort();
        channel = null;
      }

      if (channel != null)
      {
        // no channel abort/closing means channel continues to use the previously assigned configuration
        return channel;
      }

      if (factory is TCF c)
      {
        // channel factory has been set, so we try create channel again
        channel = c.CreateChannel();
        return channel;
      }

      // factory is not there so we need to create for the firsttime
      if (factory != null)
      {
        // Reached only when the stored factory is not a TCF.
        throw new InvalidOperationException(Utils.LocalizeString("Factory already created"));
      }

      // iterate all possible bindings
      // server MUST use same Uri endpoint that client tried
      // so base Uri string MUST be same on both ends
      var myBindings = _connectionParameters.ServiceBindings().ToArray();

      var contract = ContractDescription.GetContract(typeof(T));
      CommunicationException firstException = null;

      foreach (var myBinding in myBindings)
      {
        foreach (var uriString in myBinding.Uri)
        {
          try
          {

            var uri = new EndpointAddress(uriString);
            var endpoint = new ServiceEndpoint(contract, myBinding.Binding, uri);
            var channelFactory = CreateChannelFactory(endpoint);

            Utils.TraceInformation($"Connecting to Agent service at {uri.Uri}");
            var channelInstance = (ICommunicationObject)channelFactory.CreateChannel();
            // only if multiple third party bindings we need to validate if they can connect
            if (myBindings.Length > 1 || myBinding.Uri.Length > 1)
            {
              channelInstance.Open();
            }

            // factory and service have been successfully created
            factory = channelFactory;
            channel = (T)channelInstance;
            return (T)channelInstance;
          }
          catch (CommunicationException e)
          {
            // capture first exception
            if (firstException == null)
            {
              firstException = e;
            }
          }
        }
      }

      // throw first exception
      throw firstException;
    }

    public void CloseFactory()
    {
      // Channel goes before factory, since the channel belongs to the factory.
      WindowsUtilities.DisposeCommunicationObject(channel as ICommunicationObject);
      channel = null;

      WindowsUtilities.DisposeCommunicationObject(factory);
      factory = null;
    }
  }
}
