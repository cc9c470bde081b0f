/*
 * Adds an extension that maps a type to itself as a singleton, rejecting a null factory.
 */
using System;

namespace SelveNor
{
	public static class ClassFactoryExtensions
	{
		public static void RegisterSingleton<T>(this IClassFactory classFactory) where T : class
		{
			if (classFactory == null) throw new ArgumentNullException("classFactory");

			classFactory.Register<T, T>(true);
		}
	}
}
