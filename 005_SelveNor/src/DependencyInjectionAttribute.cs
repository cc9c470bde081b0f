using System;

namespace SelveNor
{
    /// <summary>
    /// Marks a property to be filled by the dependency injection container
    /// (<see cref="SelveNor.DotNetCore.ClassFactory"/>) while it builds the object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DependencyInjectionAttribute : Attribute
    {

    }
}
