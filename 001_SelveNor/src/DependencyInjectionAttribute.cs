/*
 * A member-less marker that tags properties, each at most once, for dependency injection.
 */
using System;

namespace SelveNor
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DependencyInjectionAttribute : Attribute
    {

    }
}
