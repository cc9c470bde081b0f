namespace SelveNor.Wcf
{
    /// <summary>
    /// Hands out the same service instance on every call. Callers may share it, so it is never
    /// disposed here.
    /// </summary>
    public sealed class SingletonUploaderServiceFactory : IUploaderServiceFactory
    {
        private readonly IUploaderService _innerService;

        public SingletonUploaderServiceFactory(IUploaderService service)
        {
            _innerService = service;
        }

        public IUploaderService CreateService()
        {
            return (_innerService);
        }

        public bool IsSingleton
        {
            get { return (true); }
        }

        /// <summary>
        /// Intentionally empty, because the shared service is reused by every caller.
        /// </summary>
        public void DisposeService(IUploaderService uploaderService)
        {
            // Does not dispose because it reuses the same InnerService all the time
        }

        public void Dispose()
        {
            // no unmanaged resources here (WCF Service is not disposed)
        }
    }
}
