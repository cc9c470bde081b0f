/*
 * Adds a two-argument Create shortcut that rejects a null factory and passes null as the factory's
 * third argument.
 */
using SelveNor.Settings.ValueProviders;
using System;

namespace SelveNor.HttpHelpers
{
    public static class HttpRequestServiceFactoryExtensions
    {
        public static IHttpRequestService Create(this IHttpRequestServiceFactory factory, Uri uri, SelveNor.Settings.ISharedSettingsValueProvider settings)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            return factory.Create(uri, settings, null);
        }
    }
}
