/*
 * Tracks disposable services, exempt services and callbacks in per-instance sets and releases them
 * in one shutdown pass. ShutDownInner disposes ordinary services first, then any ClassFactory
 * found in the set, then runs the callbacks and clears all three sets. Registration throws
 * InvalidOperationException only while that pass runs. Afterwards the flag resets, so the same
 * instance accepts new registrations and can shut down again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor
{
	public sealed class DisposableServices : IDisposable, IDisposableServices
	{
		/// <summary>
		/// These sets belong to the instance, so every DisposableServices instance, and so every factory,
		/// keeps its own registry.
		/// </summary>
		private readonly HashSet<IDisposable> disposableServices = new HashSet<IDisposable>();
		private readonly HashSet<IDisposable> disposableServicesException = new HashSet<IDisposable>();
		private readonly HashSet<Action> disposableCallbacks = new HashSet<Action>();
		private bool inShutDown;

		[DependencyInjection]
		public ITraceWriter Trace { get; set; }

		public DisposableServices()
		{
		}

		#region IDisposableServices Members

		public void RegisterDisposableCallback(Action action)
		{
			VerifyNotShutdown();

			disposableCallbacks.Add(action);
		}

		public void RegisterDisposableService(IDisposable service)
		{
			VerifyNotShutdown();

			// The HashSet ignores repeats, so a service registered twice is disposed only once per
			// shutdown.
			disposableServices.Add(service);
		}

		public void RegisterNoAutoDispose(IDisposable service)
		{
			VerifyNotShutdown();

			disposableServicesException.Add(service);
		}

		#endregion

		private void VerifyNotShutdown()
		{
			if (inShutDown)
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Exempt services and null are skipped. Any exception from Dispose goes to Trace,
		/// including one raised by a service that tries to register during shutdown, and a failure
		/// of the trace itself is swallowed.
		/// </summary>
		public void DisposeService(IDisposable service)
		{
			try
			{
				// the containing class registered for autodispose must implement Dispose() method anyway, and dispose contained services manually
				if (!disposableServicesException.Contains(service))
				{
					if (service != null)
					{
						service.Dispose();
					}
				}
			}
            catch (Exception e)
			{
				try
				{
					Trace?.TraceError(e.ToString());
				}
				catch
				{
				}
			}
		}

		public void Dispose()
		{
			ShutdownSession();
		}

		public void ShutdownSession()
		{
			if (!inShutDown)
			{
				inShutDown = true;

				try
				{
					ShutDownInner();
				}
				finally
				{
					inShutDown = false;
				}
			}
		}

		void ShutDownInner()
		{
			// shutdown singleton factory at last
			var factories = new List<IDisposable>();

			foreach (var disposable in disposableServices)
			{
				if (disposable is ClassFactory)
				{
					factories.Add(disposable);
				}
				else if (disposable != this)
				{
					DisposeService(disposable);
				}
			}

			foreach (var disposable in factories)
			{
				DisposeService(disposable);
			}

			Utils.ExecuteAndLogError(disposableCallbacks.ToArray());

			disposableServices.Clear();
			disposableServicesException.Clear();
			disposableCallbacks.Clear();
		}
	}
}
