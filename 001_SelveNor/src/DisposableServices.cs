/*
 * Keeps a per-instance registry of disposable services and callbacks, and tears them all down in
 * ShutdownSession. Registration is refused while a shutdown is running. Shutdown disposes ordinary
 * services first, then any ClassFactory entries, then runs the callbacks, and finally empties all
 * three sets so the instance can be used again. Services that are also registered as
 * no-auto-dispose are skipped, and disposal errors are traced instead of rethrown.
 */
using System;
using System.Collections.Generic;
using SelveNor.Wcf;
using System.Linq;

namespace SelveNor
{
    public sealed class DisposableServices : IDisposable, IDisposableServices
    {
        [DependencyInjection]
        public ITraceWriter Trace { get; set; }

        /// <summary>
        /// The sets belong to the instance, so every factory keeps its own registry and a shutdown
        /// clears only that one.
        /// </summary>
        private readonly HashSet<IDisposable> disposableServices = new HashSet<IDisposable>();
        /// <summary>
        /// DisposeService never disposes a service in this set, even when the same service is also
        /// in disposableServices.
        /// </summary>
        private readonly HashSet<IDisposable> disposableServicesException = new HashSet<IDisposable>();
        private readonly HashSet<Action> disposableCallbacks = new HashSet<Action>();

        /// <summary>
        /// This is true only while ShutDownInner runs. It makes a nested ShutdownSession return
        /// early and makes registration calls throw.
        /// </summary>
        private bool inShutDown;

        public void RegisterDisposableCallback(Action action)
        {
            VerifyNotShutdown();
            disposableCallbacks.Add(action);
        }

        public void RegisterDisposableService(IDisposable service)
        {
            VerifyNotShutdown();
            disposableServices.Add(service);
        }

        public void RegisterNoAutoDispose(IDisposable service)
        {
            VerifyNotShutdown();
            disposableServicesException.Add(service);
        }

        void VerifyNotShutdown()
        {
            if (inShutDown)
                throw new InvalidOperationException();
        }

        public void DisposeService(IDisposable service)
        {
            if (service == null)
                return;
            // An exception from one service's Dispose is traced and swallowed, so the rest of the
            // shutdown still runs.
            try
            {
                if (!disposableServicesException.Contains(service))
                    service.Dispose();
            }
            catch (Exception ex)
            {
                try
                {
                    Trace?.TraceError(ex.ToString());
                }
                catch
                {
                    // not much that can be done in this case now if the trace fails as well
                }
            }
        }

        public void Dispose()
        {
            ShutdownSession();
        }

        public void ShutdownSession()
        {
            if (inShutDown)
                return; // already shut down

            inShutDown = true;
            try
            {
                ShutDownInner();
            }
            finally
            {
                // The flag is reset in a finally block, so the instance accepts registrations
                // again after shutdown, even when shutdown threw.
                inShutDown = false;
            }
        }

        void ShutDownInner()
        {
            var classFactories = new List<IDisposable>();
            foreach (var disposable in disposableServices)
            {
                // ClassFactory entries are held back and disposed after all other services. The
                // instance itself is skipped if it was registered.
                if (disposable is ClassFactory)
                    classFactories.Add(disposable);
                else if (disposable != this)
                    DisposeService(disposable);
            }

            foreach (var classFactory in classFactories)
            {
                DisposeService(classFactory);
            }

            var disposableActions = disposableCallbacks.ToArray();
            Utils.ExecuteAndLogError(disposableActions); // execute all registered actions now

            disposableServices.Clear();
            disposableServicesException.Clear();
            disposableCallbacks.Clear();
        }
    }
}
