namespace SelveNor.Wcf
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.ServiceModel;
  using System.ServiceModel.Channels;
  using System.Xml;

  using global::SelveNor.Settings;

  /// <summary>
  /// Pipe endpoint is preferred and enabled by default.
  /// Windows only. HTTP requires admin priviledges to enable.
  /// </summary>
  public class DefaultWcfUploaderConnectionParameters : IWcfConnectionParameters
  {
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(20);
    private readonly string _netPipeEndpoint;
    private readonly string _httpEndpoint;

    // ReSharper disable once UnusedMember.Global
    public DefaultWcfUploaderConnectionParameters(SharedSettings settings) :
      this("UploaderService", settings)
    {
    }

    /// <summary>
    /// Reads the endpoint from policy settings or the default template and inserts the service id
    /// </summary>
    /// <param name="key"></param>
    /// <param name="serviceId"></param>
    /// <param name="settings"></param>
    /// <param name="defaultTemplate"></param>
    /// <returns></returns>
    private static string GetServiceUri(SharedSettings settings, string key, string serviceId, string defaultTemplate)
    {
      // The policy key is the base key followed by the service id, for example
      // "SelveNorAgentV3EndpointNetPipeUploaderService".
      var endpoint = settings.GetStringPolicySetting(key + serviceId) ?? defaultTemplate;

      if (string.IsNullOrEmpty(endpoint))
      {
        return endpoint;
      }

      var uploaderServiceEndpoint = endpoint.Replace("{serviceId}", serviceId);

      return uploaderServiceEndpoint.Contains(serviceId) ? uploaderServiceEndpoint
              : endpoint + "_" + serviceId;
    }

    // ReSharper disable once MemberCanBeProtected.Global
    public DefaultWcfUploaderConnectionParameters(string serviceId, SharedSettings settings)
    {
      _netPipeEndpoint =
        GetServiceUri(settings, "SelveNorAgentV3EndpointNetPipe", serviceId, "net.pipe://localhost/SelveNor/{serviceId}V3");
      // HTTP has no default, so it is used only when a policy sets it.
      _httpEndpoint = GetServiceUri(settings, "SelveNorAgentV3EndpointHttp", serviceId, null);
    }

    private static BindingData CreateBindingData(Func<Binding> c, string endpoint)
    {
      return new BindingData
      {
        Binding = c.Invoke(),
        // every session has its own endpoint
        Uri = new[] { endpoint + "_" + ProcessInfoCache.Current.SessionId.ToString("0", CultureInfo.InvariantCulture) }
      };
    }

    /// <summary>
    /// Pipe first, then HTTP; CreateService tries them in this order.
    /// </summary>
    public IEnumerable<BindingData> ServiceBindings()
    {
      if (!string.IsNullOrEmpty(_netPipeEndpoint))
      {
        yield return CreateBindingData(CreateBigObjectNamedPipesServiceBinding, _netPipeEndpoint);
      }

      if (!string.IsNullOrEmpty(_httpEndpoint))
      {
        yield return CreateBindingData(CreateDefaultWsSimplexBinding, _httpEndpoint);
      }
    }

    public static Binding CreateBigObjectNamedPipesServiceBinding()
    {
      // named pipes still require max buffer because named pipe and tcp binding are different and crash when connect
      var binding = new NetNamedPipeBinding
      {
        MaxConnections = 1500,
        MaxReceivedMessageSize = 99999998,
        MaxBufferSize = 99999998
      };
      SetBindingParams(binding);
      binding.TransactionFlow = false;
      SetMaxQuotas(binding.ReaderQuotas);
      binding.Security.Mode = NetNamedPipeSecurityMode.None;
      return binding;
    }

    private static void SetBindingParams(Binding binding)
    {
      binding.SendTimeout = DefaultTimeout; // = binding.ReceiveTimeout
      binding.OpenTimeout = DefaultTimeout;
      binding.ReceiveTimeout = DefaultTimeout;
      binding.CloseTimeout = TimeSpan.FromSeconds(5);
    }

    private static void SetMaxQuotas(XmlDictionaryReaderQuotas quotas)
    {
      quotas.MaxDepth = 96;
      quotas.MaxStringContentLength = 9000000;
      quotas.MaxArrayLength = 9000000;
      quotas.MaxBytesPerRead = 9000000;
    }

    public static WSHttpBinding CreateDefaultWsSimplexBinding()
    {
      var binding = new WSHttpBinding
      {
        MaxReceivedMessageSize = 99999998
      };
      SetBindingParams(binding);
      binding.TransactionFlow = false;
      SetMaxQuotas(binding.ReaderQuotas);
      binding.Security.Mode = SecurityMode.None;
      binding.ReliableSession.Ordered = true;
      // extend session inactivity timeout, because after pause it cannot be resumed and uploader returns error code
      binding.ReliableSession.InactivityTimeout = DefaultTimeout;
      return binding;
    }
  }
}
