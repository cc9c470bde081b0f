using System;

namespace SelveNor
{
	/// <summary>
	/// Creates a scoped variable, that will be disposed automatically.
	/// NOTE: Do not return the value, because it will be automatically disposed when leaving the scope
	/// Use Complete to set returning value.
	/// </summary>
	/// <typeparam name="T">Disposable handler</typeparam>
	public sealed class DisposableHandler<T> : IDisposable where T : class, IDisposable
	{
		/// <summary>
		/// The object the handler owns; it is disposed at the end of the scope unless Complete was
		/// called.
		/// </summary>
		readonly T coreObject;

		public bool NeedDispose { get; set; }

		public void Complete()
		{
			NeedDispose = false;
		}

		public DisposableHandler(Func<T> coreFunction)
		{
			if (coreFunction == null) throw new ArgumentNullException("coreFunction");

			// The delegate runs at once, inside the constructor.
			coreObject = coreFunction();

			NeedDispose = true;
		}

		public DisposableHandler(T core)
		{
			coreObject = core;

			NeedDispose = true;
		}

		/// <summary>
		/// Get disposable object contained within
		/// </summary>
		public T Value
		{
			get { return coreObject; }
		}

		public void Dispose()
		{
			if (NeedDispose)
			{
				// A null core object throws here, because no null check is made.
				coreObject.Dispose();
			}
		}
	}
}
