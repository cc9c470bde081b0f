/*
 * Builds WCF service hosts for one or more contract types from connection parameters, one host per
 * binding, either around a singleton instance or around a type that WCF instantiates. Each
 * contract gets an endpoint at every base address of its binding, every operation's object-graph
 * limit is raised to int.MaxValue, and the ServiceErrorHandler behavior is added. The hosts are
 * returned wrapped in one IServiceHost, whose Open succeeds if any host opens and whose Dispose
 * disposes them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using SelveNor;
using Trace = System.Diagnostics.Trace;

#pragma warning disable 1591

namespace SelveNor.Wcf
{
  public static class UploaderServiceFactory
  {
    public static IServiceHost CreateServiceHost<T>(T singletonInstance, IWcfConnectionParameters connectionParameters) {
      return CreateServiceHost(singletonInstance, null, connectionParameters, new[] { typeof(T) });
    }

    /// <summary>
    /// No singleton is passed, so WCF creates TClass instances itself; T is the only contract
    /// exposed.
    /// </summary>
    public static IServiceHost CreateServiceHost<T, TClass>(IWcfConnectionParameters connectionParameters) where TClass:T {
      return CreateServiceHost(null, typeof(TClass), connectionParameters, new[] { typeof(T) });
    }

    private sealed class ServiceHostWrapper : IServiceHost
    {
      private readonly ServiceHostBase[] _hosts;

      public ServiceHostWrapper(IEnumerable<ServiceHostBase> hosts) {
        _hosts = hosts.ToArray();
      }

      /// <summary>
      /// Host failures are collected rather than thrown. Only when no host opens is the first
      /// failure rethrown, or an InvalidOperationException raised when there are no hosts.
      /// </summary>
      public void Open() {
        var exceptions = new List<Exception>();
        bool opened = false;
        foreach (var h in _hosts) {
          var ex = Utils.ExecuteAndReturnError(h.Open);
          if (ex != null) {
            exceptions.Add(ex);
          }
          else {
            Utils.TraceInformation(FormattableString.Invariant($"Opened host at {h.BaseAddresses[0]}"));
            opened = true;
          }
        }
        if (!opened) {
          if (exceptions.Count == 0)
            throw new InvalidOperationException("No Services defined");
          throw exceptions[0];
        }
      }

      public void Dispose() {
        foreach (var host in _hosts) {
          Utils.SafeDispose(host);
        }
      }
    }

    /// <summary>
    /// A non-null singletonInstance takes precedence over instanceType.
    /// </summary>
    public static IServiceHost CreateServiceHost(object singletonInstance, Type instanceType, IWcfConnectionParameters connectionParameters, IEnumerable<Type> serviceTypes)
    {
      if (connectionParameters == null) throw new ArgumentNullException("connectionParameters");
      if (serviceTypes == null) throw new ArgumentNullException("serviceTypes");

      var hosts = new List<ServiceHost>();
      try {
        foreach (var bindingData in connectionParameters.ServiceBindings()) {
          var baseAddresses = new List<Uri>();
          foreach (var uri in bindingData.Uri) {
            Utils.TraceInformation($"{DateTime.Now}: Opening host at {uri}");
            baseAddresses.Add(new Uri(uri));
          }
          ServiceHost host;

          const int maxObjectGraph = int.MaxValue;

          if (singletonInstance != null) {
            host = new ServiceHost(singletonInstance, baseAddresses.ToArray());
          } else {
            host = new ServiceHost(instanceType, baseAddresses.ToArray());
          }
          hosts.Add(host);
          var binding = bindingData.Binding;

          foreach (var t in serviceTypes) {
            foreach (var uri in baseAddresses) {
              foreach (OperationDescription operationDescription in host.AddServiceEndpoint(t, binding, uri).Contract.Operations) {
                // Reuses an existing serializer behavior or adds one, so the raised limit applies
                // in both cases.
                DataContractSerializerOperationBehavior behavior = operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (behavior == null)
                {
                  behavior = new DataContractSerializerOperationBehavior(operationDescription);
                  operationDescription.Behaviors.Add(behavior);
                }

                behavior.MaxItemsInObjectGraph = maxObjectGraph;
              }
            }
          }

          SetServiceHandlers(host);
        }
      }
      catch
      {
        // Any failure disposes the hosts built so far before rethrowing, so none is left
        // half-configured.
        foreach (var host in hosts) {
          Utils.SafeDispose(host);
        }
        throw;
      }

      // Reached with no hosts only when the connection parameters supplied no bindings.
      if (!hosts.Any()) {
        throw new InvalidOperationException("No Services Defined");
      }

      return new ServiceHostWrapper(hosts);
    }

    /// <summary>
    /// Adds the error handler behavior only if the host's description lacks one, so it is never
    /// registered twice.
    /// </summary>
    private static void SetServiceHandlers(ServiceHost host) {
      ServiceErrorHandler errorHandler = host.Description.Behaviors.Find<ServiceErrorHandler>();
      if (errorHandler == null)
      {
        errorHandler = new ServiceErrorHandler();
        host.Description.Behaviors.Add(errorHandler);
      }
    }
  }
}
