/*
 * Builds objects for the parent factory by reflection. CreateObjectByType takes the public
 * constructor with the most parameters that can be filled from the parent's CreatePolicy or from
 * declared defaults. InjectDependentProperties then fills the writable [DependencyInjection]
 * properties the same way. Per-thread sets of types and objects in progress keep re-entry through
 * the parent from recursing. SetParent comes first: without a parent nothing resolves and
 * injection does nothing.
 */
using System.Reflection;

namespace SelveNor
{
    /// <summary>
    /// The object builder of <see cref="ClassFactory"/>: creates objects by type, filling constructor parameters with
    /// the services registered in the parent factory, and sets the properties marked [DependencyInjection].
    /// </summary>
    public class ReflectionObjectBuilder : IClassFactoryObjectBuilder
    {
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The parameterless generic CreatePolicy&lt;T&gt;. Resolve closes it over each service
        /// type at run time, because that type is only known as a Type value.
        /// </summary>
        private static readonly MethodInfo createPolicyMethod =
            typeof(IClassFactory).GetMethod(nameof(IClassFactory.CreatePolicy), Type.EmptyTypes);

        // types being constructed and objects being injected on this thread: a cycle gets null instead of recursing
        [ThreadStatic] private static HashSet<Type> typesInConstruction;
        /// <summary>
        /// ThreadStatic fields start null on every thread whatever their initialisers say, so both
        /// sets are created lazily where they are used.
        /// </summary>
        [ThreadStatic] private static HashSet<object> objectsInInjection;

        private IClassFactory parent;

        public void SetParent(IClassFactory classFactory)
        {
            parent = classFactory;
        }

        /// <summary>
        /// Returns null for an interface, an abstract class or a type none of whose public constructors can be served.
        /// With <paramref name="attemptDefault"/> a parameterless constructor is taken first, else the one with the most
        /// parameters that can all be served.
        /// </summary>
        public object CreateObjectByType(Type createType, bool attemptDefault)
        {
            if (createType == null) throw new ArgumentNullException(nameof(createType));
            if (createType.IsInterface || createType.IsAbstract || createType.ContainsGenericParameters)
            {
                return null;
            }
            // GetConstructor with EmptyTypes finds only a public parameterless constructor. This
            // path skips cycle tracking and parameter resolution altogether.
            if (attemptDefault && createType.GetConstructor(Type.EmptyTypes) != null)
            {
                return Activator.CreateInstance(createType);
            }

            var inConstruction = typesInConstruction ?? (typesInConstruction = new HashSet<Type>());
            // Add fails when this thread is already building the type. If A needs B, B needs A,
            // and the parent builds B through this builder, then B's request for A gets null here.
            // B then falls back to another constructor or to a default value.
            if (!inConstruction.Add(createType))
            {
                return null;
            }
            try
            {
                // Larger constructors are tried first, and the first one whose parameters all
                // resolve is used. With (IX, IY) and (IX), an IY that cannot be resolved leads to
                // the one-parameter constructor.
                foreach (ConstructorInfo constructor in createType.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
                {
                    if (TryResolveParameters(constructor.GetParameters(), out object[] arguments))
                    {
                        return constructor.Invoke(arguments);
                    }
                }
                return null;
            }
            finally
            {
                // Removed on every exit, so a later request for the same type that is not nested
                // is not taken for a cycle.
                inConstruction.Remove(createType);
            }
        }

        private bool TryResolveParameters(ParameterInfo[] parameters, out object[] arguments)
        {
            arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                object value = Resolve(parameters[i].ParameterType);
                if (value == null)
                {
                    // A parameter that cannot be resolved rejects the whole constructor unless it
                    // declares a default. For (IFoo foo, int retries = 3), the int never resolves
                    // and gets 3.
                    if (!parameters[i].HasDefaultValue)
                    {
                        return false;
                    }
                    value = parameters[i].DefaultValue;
                }
                arguments[i] = value;
            }
            return true;
        }

        /// <summary>A service of the parent factory; null for types a factory cannot give (values, strings, arrays).</summary>
        private object Resolve(Type serviceType)
        {
            // && binds tighter than ||, so value types, strings, arrays and a missing parent all
            // give null.
            if (parent == null || !serviceType.IsClass && !serviceType.IsInterface || serviceType == typeof(string) || serviceType.IsArray)
            {
                return null;
            }
            if (serviceType.IsInstanceOfType(parent))
            {
                return parent;
            }
            try
            {
                return createPolicyMethod.MakeGenericMethod(serviceType).Invoke(parent, null);
            }
            catch (TargetInvocationException ex)
            {
                Utils.LogError(ex.InnerException);
                return null;
            }
        }

        public void InjectDependentProperties(object service)
        {
            if (service == null || parent == null)
            {
                return;
            }
            // Compared by reference, so objects that override Equals are still tracked as
            // themselves.
            var inInjection = objectsInInjection ?? (objectsInInjection = new HashSet<object>(ReferenceComparer.Instance));
            if (!inInjection.Add(service))
            {
                return;
            }
            try
            {
                if (service is IHasDependencyFactory hasFactory && hasFactory.DependencyFactory == null)
                {
                    hasFactory.DependencyFactory = parent;
                }
                // Walks each class up the hierarchy with DeclaredOnly, because GetProperties does
                // not return private properties declared on base types.
                for (Type type = service.GetType(); type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (PropertyInfo property in type.GetProperties(InstanceMembers | BindingFlags.DeclaredOnly))
                    {
                        if (property.IsDefined(typeof(DependencyInjectionAttribute), true) && property.CanWrite &&
                            property.GetIndexParameters().Length == 0)
                        {
                            object value = Resolve(property.PropertyType);
                            if (value != null)
                            {
                                property.SetValue(service, value, null);
                            }
                        }
                    }
                }
            }
            finally
            {
                inInjection.Remove(service);
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            /// <summary>
            /// Identity hash that matches ReferenceEquals and ignores any GetHashCode override.
            /// </summary>
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
