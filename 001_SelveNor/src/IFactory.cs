namespace SelveNor
{
    /// <summary>
    /// describes service with contex of factory dependencies
    /// </summary>
    public interface IHasDependencyFactory
    {
        /// <summary>
        /// gets or sets a instance of factory
        /// </summary>
        IClassFactory DependencyFactory { get; set; }
    }

    /// <summary>
    /// describes factory contract to create entities of the specified type
    /// </summary>
    /// <typeparam name="T">valid instance type</typeparam>
    /// <remarks>
    /// Explicit factory instead of IOC container suppose
    /// independent architecture and independent classes</remarks>
    public interface IFactory<out T> : IHasDependencyFactory
    {
        /// <summary>
        /// creates instance of specified type
        /// </summary>
        /// <returns>instance of type</returns>
        T Create();
    }
}
