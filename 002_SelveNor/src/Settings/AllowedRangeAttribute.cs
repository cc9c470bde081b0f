/*
 * Property attribute carrying integer Min, Max and DefaultValue; it performs no range checking
 * itself.
 */
using System;

namespace SelveNor.Settings
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AllowedRangeAttribute : Attribute
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int DefaultValue { get; set; }
    }
}
