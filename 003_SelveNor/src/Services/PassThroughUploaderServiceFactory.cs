using System;
using SelveNor.Wcf;

namespace SelveNor.Services
{
    /// <summary>
    /// Uploader factory which passes the resonsibility to create and dispose to an IClassFactory
    /// </summary>
    public sealed class PassThroughUploaderServiceFactory : IUploaderServiceFactory, IDisposable
    {
        private readonly IClassFactory _factory;

        /// <summary>
        /// Create a new passthrough uploaderservice factory
        /// </summary>
        /// <param name="classFactory">the factory to use, may not be null</param>
        public PassThroughUploaderServiceFactory(IClassFactory classFactory)
        {
            this._factory = classFactory;
        }

        /// <summary>
        /// Create a uploaderservice
        /// </summary>
        /// <returns>a new uploaderservice</returns>
        public IUploaderService CreateService()
        {
            // Returns null once the class factory is disposed, so callers must handle a null
            // service.
            if (!_factory.IsDisposed)
            {
                return _factory.CreatePolicy<IUploaderService>();
            }

            return null;
        }

        /// <summary>
        /// Dispose the given uploaderservice
        /// </summary>
        /// <param name="uploaderService">the uploaderservice to dispose</param>
        public void DisposeService(IUploaderService uploaderService)
        {
            // Services that do not implement IDisposable are left alone.
            var disposable = uploaderService as IDisposable;

            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        public bool IsSingleton
        {
            get
            {
                return false;
            }
        }
            
        /// <summary>
        /// Disposal of the class factory itself is left to its owner.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
