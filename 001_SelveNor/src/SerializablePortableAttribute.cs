using System;

namespace SelveNor
{
    /// <summary>
    /// Attribute to use for classes/structs that are serializable (DataContract)
    /// but don't want it serialized when porting to Windows Phone
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    public sealed class SerializablePortableAttribute : Attribute
    {
    }
}
