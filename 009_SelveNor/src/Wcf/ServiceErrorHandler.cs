/*
 * Acts as both a WCF service behavior and an error handler. When applied to a host it registers
 * itself with every channel dispatcher, logs each unhandled error, and turns exceptions that are
 * not already FaultExceptions into a typed ApplicationFault message.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

#pragma warning disable 1591

namespace SelveNor.Wcf
{
  public class ServiceErrorHandler : IErrorHandler, IServiceBehavior {
    public const string GenericFaultAction = "http://selvenor.com/wcf3/GenericFault";

    public bool HandleError(Exception error) {
      if (error != null) {
        Trace.TraceError(error.ToString());
      }

      // Returning false leaves WCF's default error handling in place; this method only logs.
      return false;
    }

    public void ProvideFault(Exception error, MessageVersion version, ref Message fault) {
      if (error == null) throw new ArgumentNullException("error");
      // FaultExceptions pass through unchanged. Any other error becomes a fault carrying its
      // message and full ToString text, including the stack trace, under the UnhandledException
      // code and GenericFaultAction.
      if (!(error is FaultException)) {
        var e = new FaultException<ApplicationFault>(new ApplicationFault
        {
          ErrorMessage = error.Message,
          ErrorStack = error.ToString()
        }, error.Message, new FaultCode("UnhandledException"));
        fault = Message.CreateMessage(version, e.CreateMessageFault(), GenericFaultAction);
      }
    }

    public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) {
      // none
    }

    public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
      if (serviceHostBase == null) throw new ArgumentNullException("serviceHostBase");
      foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers) {
        ((ChannelDispatcher)channelDispatcherBase).ErrorHandlers.Add(this);
      }
    }

    public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) {
      // nothing
    }
  }
}
