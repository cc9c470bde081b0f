/*
 * Creates uploader service channels through the shared connection factory and reports itself as a
 * singleton. It disposes a given service while ignoring errors from an already disposed or broken
 * connection.
 */
namespace SelveNor.Wcf
{
  using System;
  using System.ServiceModel;
  using System.ServiceModel.Channels;

  public sealed class ConnectUploaderServiceFactory : ConnectServiceFactory<IUploaderService>, IUploaderServiceFactory,
      IDisposable
  {
    public ConnectUploaderServiceFactory(IWcfConnectionParameters connectionParameters): base(connectionParameters)
    {
    }

    public bool IsSingleton
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// A service that is not IDisposable is left untouched.
    /// </summary>
    public void DisposeService(IUploaderService uploaderService)
    {
      var c = uploaderService as IDisposable;
      if (c != null)
      {
        try
        {
          c.Dispose();
        }
        catch (ObjectDisposedException)
        {
          // ignore
        }
        catch (CommunicationException)
        {
          // ignore
        }
      }
    }
  }
}
