using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using SelveNor.ItemContainers;
using SelveNor.OutlookModel;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// The add-in's services for the class factory: its secure-attachment marker, the connection to the agent
    /// (started if it does not run) and one address processor shared by all. When the agent cannot be reached,
    /// the connection hands out a stand-in service that IsDummyService recognises, so a call reports that the
    /// agent is unavailable instead of doing nothing.
    /// </summary>
    internal sealed class AddinResourcesAssemblyService : IClassFactoryAssemblyService
    {
        public void Preregister()
        {
        }

        public void Register(IClassFactory factory)
        {
            factory.Register<ISecureAttachmentMarkWorker, SecureAttachmentMarkWorkerByName>();
            factory.Register<SmtpAddressProcessor, SmtpAddressProcessor>(true);
            factory.Register<RemoteUploadingServiceFactory, RemoteUploadingServiceFactory>(true);
            factory.Register<IUploaderServiceFactory>(c => new AgentServiceFactory(c.CreatePolicy<RemoteUploadingServiceFactory>()));
        }

        public void Load(IClassFactory factory)
        {
        }

        public static bool IsDummyService(IUploaderService service)
        {
            return service != null && RemotingServices.IsTransparentProxy(service) &&
                   RemotingServices.GetRealProxy(service) is UnavailableAgentProxy;
        }

        private sealed class AgentServiceFactory : IUploaderServiceFactory
        {
            private readonly RemoteUploadingServiceFactory _remote;

            public AgentServiceFactory(RemoteUploadingServiceFactory remote)
            {
                _remote = remote;
            }

            public bool IsSingleton => false;

            public IUploaderService CreateService()
            {
                return _remote.AttachToUploadingService() ?? (IUploaderService)new UnavailableAgentProxy().GetTransparentProxy();
            }

            public void DisposeService(IUploaderService uploaderService)
            {
                // The connection the remote factory handed out stays open while it is the one its polling
                // pings (the agent's sign that Outlook still runs, policy CloseAgentOnQuitOutlook).
                if (!IsDummyService(uploaderService) && !_remote.IsLastKnownService(uploaderService) && uploaderService is IDisposable disposable)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch (CommunicationException)
                    {
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// The stand-in service: every call fails as an unreachable endpoint does.
        /// </summary>
        private sealed class UnavailableAgentProxy : RealProxy
        {
            public UnavailableAgentProxy()
                : base(typeof(IUploaderService))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                return new ReturnMessage(new EndpointNotFoundException(AddinResources.UnableToConnectToSelveNorAgent), (IMethodCallMessage)msg);
            }
        }
    }
}
