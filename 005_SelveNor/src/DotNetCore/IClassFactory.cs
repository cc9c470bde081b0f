namespace SelveNor.DotNetCore
{
    /// <summary>
    /// Class factory contract of the remote disk library: registered singletons, and objects
    /// built with their <see cref="DependencyInjectionAttribute"/> properties filled.
    /// </summary>
    public interface IClassFactory
    {
        /// <summary>
        /// Registers <paramref name="value"/> as the singleton returned for every request of <typeparamref name="T"/>.
        /// An earlier registration of <typeparamref name="T"/> is kept.
        /// </summary>
        void Register<T>(T value) where T : class;

        /// <summary>
        /// Returns the singleton registered for <typeparamref name="T"/>, else a new <typeparamref name="T"/>
        /// whose <see cref="DependencyInjectionAttribute"/> properties are filled from the registered singletons.
        /// </summary>
        T CreatePolicy<T>() where T : class;
    }
}
