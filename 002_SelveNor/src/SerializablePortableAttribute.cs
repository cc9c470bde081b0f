/*
 * Declares a marker attribute with no members that can be applied only to classes and structs.
 */
using System;

namespace SelveNor
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class SerializablePortableAttribute : Attribute
    {
    }
}
