using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace SelveNor.DotNetCore
{
    /// <summary>
    /// Class factory of the remote disk library: singletons by type, and objects created by type
    /// with their <see cref="DependencyInjectionAttribute"/> properties injected.
    /// </summary>
    public sealed class ClassFactory : IClassFactory
    {
        private readonly ConcurrentDictionary<Type, object> mappedSingletons = new ConcurrentDictionary<Type, object>();

        public void Register<T>(T value) where T : class
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // As in the Windows factory, the first registration wins and the value is built up
            // once it is stored, so a cycle back to T gets this instance.
            if (mappedSingletons.TryAdd(typeof(T), value))
            {
                InjectDependentProperties(value);
            }
        }

        public T CreatePolicy<T>() where T : class
        {
            return (T)CreatePolicy(typeof(T));
        }

        private object CreatePolicy(Type serviceType)
        {
            if (mappedSingletons.TryGetValue(serviceType, out object singleton))
            {
                return singleton;
            }
            if (serviceType.IsAbstract || serviceType.IsInterface)
            {
                throw new InvalidOperationException($"Type not registered: {serviceType.FullName}");
            }
            object result = Activator.CreateInstance(serviceType, nonPublic: true);
            InjectDependentProperties(result);
            return result;
        }

        private void InjectDependentProperties(object service)
        {
            // Only properties whose type has a registered singleton are set; the others keep the
            // default their getter supplies.
            foreach (PropertyInfo property in service.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.CanWrite && p.IsDefined(typeof(DependencyInjectionAttribute), true)))
            {
                if (mappedSingletons.TryGetValue(property.PropertyType, out object value))
                {
                    property.SetValue(service, value);
                }
            }
        }
    }
}
