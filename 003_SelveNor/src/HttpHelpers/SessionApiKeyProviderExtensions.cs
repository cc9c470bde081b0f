using System;

namespace SelveNor.HttpHelpers;

/// <summary>
/// Extension methods for <see cref="ISessionApiKeyProvider"/>
/// </summary>
public static class SessionApiKeyProviderExtensions
{
    /// <summary>
    /// Runs the synchronization process for the specified session key provider.
    /// </summary>
    /// <param name="provider">The session API key provider to be synchronized.</param>
    /// <exception cref="System.ArgumentNullException">Thrown if the provider is null.</exception>
    public static void Run(this ISessionApiKeyProvider provider)
    {
        if (provider == null)
            throw new ArgumentNullException(nameof(provider));

        // Blocks the calling thread until RunAsync finishes; Task.Wait wraps any failure in an
        // AggregateException.
        provider.RunAsync().Wait();
    }
}
