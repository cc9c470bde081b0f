/*
 * Describes what a service request needs: one-time, persisted and resolved API keys, a default
 * base URL and URI builder, a URL fragment, a user name, recipient validation and an updateability
 * flag. ISelveNorServiceRequestSettings extends that data with Import, which takes another data
 * object, plus a settings value provider, an optional upload chunk length and per-feature checks
 * against ServerFeature values.
 */
using System;
using System.Collections.Generic;

namespace SelveNor.Settings
{
    public interface ISelveNorServiceRequestSettings : ISelveNorServiceRequestSettingsData
    {
        void Import(ISelveNorServiceRequestSettingsData data);
        ISharedSettingsValueProvider Settings { get; }
        long? ChunkLengthToUpload { get; }
        bool IsFeatureEnabled(ServerFeature feature);
    }

    public interface ISelveNorServiceRequestSettingsData
    {
        string OnetimeApiKey { get; set; }
        string PersistedApiKey { get; set; }
        string ResolvedApiKey { get; }
        Uri GetUri(string relativePath);
        string DefaultBaseUrl { get; set; }
        string UrlFragment { get; }
        string UserName { get; }
        bool ResolveValidateRecipients();
        IEnumerable<string> ValidateEmailAddresses(IEnumerable<string> emailAddresses);
        bool IsNotUpdateable { get; }
    }
}
