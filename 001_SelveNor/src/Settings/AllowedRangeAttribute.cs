using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// This attribute specifies an allowed range for the decorated property and also a default value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AllowedRangeAttribute : Attribute
    {
        /// <summary>
        /// The attribute only holds the values; checking them is left to whoever reads it.
        /// </summary>
        public int Min { get; set; }
        public int Max { get; set; }
        public int DefaultValue { get; set; }
    }
}
