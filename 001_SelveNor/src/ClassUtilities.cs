/*
 * Wraps a class factory with helpers that get instances through its CreatePolicy method, including
 * one that creates a value only when a reference is still null. It also exposes a shared default
 * instance, built over ClassFactory.Instance on first access and reused afterwards.
 */
using System;

namespace SelveNor
{
    public class ClassUtilities
    {
        public ClassUtilities(IClassFactory factory)
        {
            Factory = factory;
        }

        public IClassFactory Factory { get; private set; }

        private static ClassUtilities _instance;

        public static ClassUtilities Instance
        {
            get
            {
                var n = _instance ?? new ClassUtilities(ClassFactory.Instance);
                _instance = n;
                return n;
            }
        }


        public void CreatePolicy<T>(out T value) where T : class
        {
            value = Factory.CreatePolicy<T>();
        }

        public T Create<T>() where T:class,IDisposable
        {
            return Factory.CreatePolicy<T>();
        }

        /// <summary>
        /// Creates only when value is null; the new object is written back through ref, so the
        /// caller's variable keeps it.
        /// </summary>
        public T Ensure<T>(ref T value) where T : class
        {
            if (value == null)
            {
                CreatePolicy(out value);
            }
            return value;
        }
    }
}
