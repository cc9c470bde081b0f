/*
 * Creates and disposes IUploaderService instances, is itself disposable, and exposes an
 * IsSingleton flag.
 */
using System;

namespace SelveNor.Wcf
{
    public interface IUploaderServiceFactory : IDisposable
    {
        IUploaderService CreateService();

        void DisposeService(IUploaderService uploaderService);

        bool IsSingleton { get; }
    }
}
