using System;
using System.ServiceModel;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Runs calls on the uploader service. It keeps a single service and allows one retry after a
    /// connection failure.
    /// </summary>
    public sealed class WcfHelper : IDisposable
    {
        private readonly IFactory<IUploaderServiceFactory> _classFactory;
        private readonly System.Object lockService = new Object();
        private bool isDisposed;
        private IUploaderService _uploaderService;
        private IUploaderServiceFactory _uploaderFactory;

        public WcfHelper(IFactory<IUploaderServiceFactory> classFactory)
        {
            _classFactory = classFactory;
        }

        /// <summary>
        /// The service is returned to its factory before the factory itself is disposed. Reversing
        /// this order would hand the service back to a factory that is already disposed.
        /// </summary>
        private void DisposeFactory()
        {
            if (_uploaderService != null)
            {
                _uploaderFactory.DisposeService(_uploaderService);
                _uploaderService = null;
            }

            if (_uploaderFactory != null)
            {
                _uploaderFactory.Dispose();
                _uploaderFactory = null;
            }
        }

        public void Dispose()
        {
            isDisposed = true;
            DisposeFactory();
        }

        /// <summary>
        /// Gets or sets the UploaderServiceFactory to use in <see cref="ExecuteAction"/>, 
        /// the WcfHelper class creates a new instance with the ClassFactory if this is null  
        /// </summary>
        public IUploaderServiceFactory UploaderFactory
        {
            get { return (_uploaderFactory); }

            // Setting a new factory first disposes the current service and factory. Setting a
            // non-null value after Dispose throws, but setting null is allowed.
            set
            {
                DisposeFactory();

                if (value != null && isDisposed)
                {
                    throw (new ObjectDisposedException(typeof(WcfHelper).FullName));
                }

                _uploaderFactory = value;
            }
        }

        /// <summary>
        /// How often ExecuteAction tries again with a new connection after a communication failure.
        /// </summary>
        public int RetryConnectAttempts { get; set; } = 1;

        /// <summary>
        /// If set to true prevents <see cref="ExecuteAction"/> from obtaining a new 
        /// WCF connection in the event of an error
        /// </summary>
        public bool PreventReconnection
        {
            get;
            set;
        }

        private IUploaderService ReconnectIfNecessary()
        {
            // Once disposed, no service is created. The action is then skipped and no error is
            // reported.
            if (this.isDisposed)
            {
                return null;
            }

            // The lock makes concurrent callers share one service instead of each creating their
            // own.
            lock (lockService)
            {
                // When reconnection is prevented and there is no service, this returns null and
                // the action does not run.
                if (_uploaderService == null && !PreventReconnection)
                {
                    if (_uploaderFactory == null)
                    {
                        _uploaderFactory = _classFactory.Create();
                    }

                    if (_uploaderFactory == null)
                    {
                        // Thrown when the class factory could not create an uploader service
                        // factory.
                        throw new InvalidOperationException(Utils.FormatInvariant($"Unable to create {nameof(IUploaderServiceFactory)}"));
                    }

                    _uploaderService = _uploaderFactory.CreateService();
                }

                return _uploaderService;
            }
        }

        /// <summary>
        /// Returns the communication or disposal exception instead of throwing it, so the caller
        /// can decide whether to retry. Any other exception propagates at once.
        /// </summary>
        private Exception TryExecuteActionInner(Action<IUploaderService> action)
        {
            Exception exception = null;
            var service = ReconnectIfNecessary();

            if (service != null)
            {
                try
                {
                    action(service);
                }
                catch (CommunicationException ex)
                {
                    exception = ex;
                }
                catch (ObjectDisposedException ex)
                {
                    exception = ex;
                }

                // Drop the failed service so that the next attempt obtains a new one
                if (exception != null && (object)service == (object)_uploaderService)
                {
                    _uploaderService = null;
                }
            }

            return exception;
        }

        /// <summary>
        /// Execute the specified action, the first time the action is executed there is no guarantee that 
        /// a service is available. If the action throws a CommunicationException (indicating that the server
        /// restarted etc.), the action is repeated a second time with a known valid service (or no service).
        /// If an action still fails with the CommunicationException, the exception is rethrown.
        /// </summary>
        /// <param name="action"></param>
        public void ExecuteAction(Action<IUploaderService> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // If action fails with CommunicationException, we should allow one reconnect/retry event...
            Exception exception = null;
            // Runs at most twice, the second time with a service obtained again. The last
            // exception is rethrown.
            for (int i = 0; i <= RetryConnectAttempts; i++)
            {
                exception = TryExecuteActionInner(action);
                if (exception == null)
                {
                    break;
                }
            }

            if (exception != null)
            {
                // The rethrow resets the stack trace of the captured exception.
                throw exception;
            }
        }
    }
}
