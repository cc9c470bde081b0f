/*
 * Creates and disposes uploader service instances, with an IsSingleton flag.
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
