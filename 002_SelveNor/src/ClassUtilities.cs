using System;
using System.Diagnostics.CodeAnalysis;

namespace SelveNor
{
	/// <summary>
	/// Provide instance of class factory along with helper methods
	/// </summary>
    public class ClassUtilities
	{
		static ClassUtilities _instance;

		/// <summary>
		/// Gets the singleton instance of ClassFactoryUtilities
		/// </summary>
		/// <exception cref="System.InvalidOperationException">Instance within ClassFactory is not initialized</exception>
		public static ClassUtilities Instance
		{
			// Cached on first use; it keeps the factory from that moment, even if
			// ClassFactory.Instance changes later.
			get { return _instance ?? (_instance = new ClassUtilities(ClassFactory.Instance)); }
		}

		/// <summary>
		/// Gets the associated class factory
		/// </summary>
		public IClassFactory Factory { get; private set; }

		/// <summary>
		/// Creates the factory utilities
		/// </summary>
		/// <param name="factory">The class factory</param>
		public ClassUtilities(IClassFactory factory)
		{
			this.Factory = factory;
		}

		/// <summary>
		/// Create an object from factory
		/// </summary>
		/// <typeparam name="T">Interface type to construct</typeparam>
		/// <param name="value">Result</param>
		public void CreatePolicy<T>(out T value) where T : class
		{
			value = Factory.CreatePolicy<T>();
		}

		/// <summary>
		/// Same as CreatePolicy; the IDisposable constraint only lets the caller wrap the result in
		/// using.
		/// </summary>
		public T Create<T>() where T : class, IDisposable
		{
			return Factory.CreatePolicy<T>();
		}

		/// <summary>
		/// Ensure <paramref name="value"/> will be not null along with returning it
		/// </summary>
		/// <typeparam name="T">Object type to ensure</typeparam>
		/// <param name="value">Object value to Ensure by reference</param>
		/// <returns>Ensured Object</returns>
		public T Ensure<T>(ref T value) where T : class
		{
			// Creates only when the reference is null, so an existing object is kept.
			if (value == null)
			{
				this.CreatePolicy<T>(out value);
			}

			return value;
		}
	}
}
