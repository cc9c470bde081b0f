using System;
using System.Collections.Generic;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Keeps the skin builders that the toolkits register, keyed by skin interface and control
    /// type, and creates skins from them. A later registration for the same pair replaces the
    /// earlier one.
    /// </summary>
    public class SkinFactory : ISkinFactory
    {
        public static SkinFactory Instance { get; } = new SkinFactory();

        private class Builder
        {
            public Func<object, object, object> Create;
            public Func<object, object> DefaultContainer;
        }

        private readonly Dictionary<Tuple<Type, Type>, Builder> builders = new Dictionary<Tuple<Type, Type>, Builder>();

        /// <summary>Registers a skin builder whose default container is the control itself.</summary>
        public void RegisterSkinBuilder<T, TC, TX>(CreateSkinHandler<T, TC, TX> method) where T : ISkinElement
        {
            RegisterSkinBuilder(method, null);
        }

        public void RegisterSkinBuilder<T, TC, TX>(CreateSkinHandler<T, TC, TX> method, Converter<TC, TX> defaultContainer) where T : ISkinElement
        {
            if (method == null)
                throw new ArgumentNullException("method");
            var builder = new Builder
            {
                Create = (source, container) => method((TC)source, (TX)container),
                DefaultContainer = source => defaultContainer == null ? source : (object)defaultContainer((TC)source)
            };
            lock (builders)
                builders[Tuple.Create(typeof(T), typeof(TC))] = builder;
        }

        public void Create<T, TC>(TC source, out T value) where T : ISkinElement
        {
            var builder = GetBuilder(typeof(T), typeof(TC));
            value = (T)builder.Create(source, builder.DefaultContainer(source));
        }

        public void Create<T, TC, TX>(TC source, TX container, out T value) where T : ISkinElement
        {
            value = (T)GetBuilder(typeof(T), typeof(TC)).Create(source, container);
        }

        /// <summary>
        /// Takes the builder registered for the control type or, failing that, for its nearest base
        /// type, so a derived control gets the skin of the control it derives from.
        /// </summary>
        private Builder GetBuilder(Type skinType, Type controlType)
        {
            lock (builders)
            {
                for (var t = controlType; t != null; t = t.BaseType)
                {
                    Builder builder;
                    if (builders.TryGetValue(Tuple.Create(skinType, t), out builder))
                        return builder;
                }
            }
            throw new NotSupportedException(string.Format("No skin {0} is registered for {1}.", skinType.Name, controlType.FullName));
        }
    }
}
