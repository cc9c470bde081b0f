/*
 * Identifies a service by the host of its request URI together with its resolved API key. Two
 * settings objects compare as the same service only when both parts match.
 */
using System;
using SelveNor.Support.Serialization;

namespace SelveNor.Settings
{
    [SerializablePortable]
    public struct ServiceInfo : IEquatable<ServiceInfo>
    {
        public string ServiceKey
        {
            get;
        }

        public string APIKey
        {
            get;
        }

        public bool Equals(ServiceInfo other)
        {
            return String.Equals(this.ServiceKey, other.ServiceKey) && String.Equals(this.APIKey, other.APIKey);
        }

        public bool IsSameAs(ISelveNorServiceRequestSettingsData settings)
        {
            return this.Equals(new ServiceInfo(settings));
        }

        public ServiceInfo(ISelveNorServiceRequestSettingsData settings)
        {
            if(settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            this.APIKey = settings.ResolvedApiKey;
            this.ServiceKey = GetServiceKey(settings);
        }

        public static string GetServiceKey(ISelveNorServiceRequestSettingsData settings)
        {
            // A null settings object and a null URI both end in InvalidOperationException. Only
            // the host is kept, so differences in scheme, port or path leave the key unchanged.
            var uri = settings == null ? null : settings.GetUri("");
            if(uri == null)
            {
                throw new InvalidOperationException();
            }

            return uri.Host;
        }
    }
}
