/*
 * Adds an extension that registers a class type as its own implementation on a class factory,
 * passing true, and rejects a null factory.
 */
using System;

namespace SelveNor
{
    public static class ClassFactoryExtensions
    {
        public static void RegisterSingleton<T>(this IClassFactory classFactory) where T : class
        {
            if (classFactory == null)
            {
                throw new ArgumentNullException(nameof(classFactory));
            }

            classFactory.Register<T, T>(true);
        }
    }
}
