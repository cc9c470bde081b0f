using System.Collections.Concurrent;

namespace SelveNor.FileSystem;

/// <summary>
/// Instances of this class lets you acquire file level threading locks.
/// </summary>
/// <remarks>
/// <para> Instance of this class should be a singleton for an application. Do not share instance of this class between different app instances or processes, as this won't work.
/// </para>
/// </remarks>
internal sealed class SemaphoreLockHolder : IDisposable, ILockHolder
{
	private bool isDisposed;

	/// <summary>
	/// Case-insensitive keys, so paths differing only in case share one semaphore.
	/// </summary>
	private readonly ConcurrentDictionary<string, SemaphoreData> semaphores = new(StringComparer.OrdinalIgnoreCase);

	public void Dispose()
	{
		isDisposed = true;
		foreach (var item in semaphores.ToArray())
			if (semaphores.TryRemove(item))
				item.Value.Dispose();
	}

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
	private void CheckDisposed()
	{
		if (isDisposed)
			throw new ObjectDisposedException(ToString());
	}

	public IDisposable Lock(string key)
	{
		CheckDisposed();
		// Blocks until the key is free; disposing the returned object releases it.
		var theLock = new SemaphoreLock { Parent = this };
		theLock.Lock(key);
		return theLock;
	}

	private sealed class SemaphoreData : IDisposable
	{
		public SemaphoreSlim Semaphore { get; } = new(1);

		public volatile int Pending;

		public void Dispose()
		{
			Semaphore.Dispose();
		}
	}

	private sealed class SemaphoreLock : IDisposable
	{
		public SemaphoreLockHolder Parent { get; set; }
		private SemaphoreData current;
		private string key;

		public void Lock(string key)
		{
			this.key = key;
			while (true) {
				current = Parent.semaphores.GetOrAdd(key, s => new());
				// Pending is raised before waiting, so a holder releasing meanwhile sees a waiter and
				// keeps the entry in the dictionary.
				lock (current)
					if (Parent.semaphores.TryGetValue(key, out var mapped) && ReferenceEquals(mapped, current)) {
						Interlocked.Increment(ref current.Pending);
						break;
					}
			}
			current.Semaphore.Wait();
		}

		public void Dispose()
		{
			lock (this)
				if (current is not null) {
					Utils.ExecuteAndLogError(() => current.Semaphore.Release());
					// The last user removes the entry only if the key still maps to this same
					// SemaphoreData; a later Lock on the key creates a fresh one.
					lock (current)
						if (Interlocked.Decrement(ref current.Pending) == 0)
							if (Parent.semaphores.TryRemove(new(key, current))) {
								current.Dispose();
								current = null;
							}
				}
		}
	}
}
