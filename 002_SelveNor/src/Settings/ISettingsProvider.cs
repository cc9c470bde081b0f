/*
 * Owns the current shared settings and updates them from a server HTTP response and its request
 * URI. It saves the current or a given settings object and raises Saved, and exposes a worker and
 * a shared data provider.
 */
using System;
using SelveNor.HttpHelpers;

namespace SelveNor.Settings
{
    public interface ISettingsProvider
    {
        SharedSettings CurrentSettings { get; }
        void UpdateFromServerResponse(IContentEncodingService encodingService, HttpResponseData rawData, Uri requestUri);
        ISettingsProviderWorker SettingsWorker { get; }
        void Save();
        void Save(SharedSettings settings);
        event EventHandler Saved;
        ISharedDataProvider SharedDataProvider { get; }
    }
}
