using System;

namespace SelveNor
{
    ///<summary>
    ///describes keyed storage of delegates
    ///</summary>
    public interface IDelegateListProvider : IDisposable
    {
        /// <summary>
        /// Delegate stored under the key.
        /// </summary>
        Delegate this[object key] { get; }

        /// <summary>
        /// Adds value under key; Remove takes away the same pair.
        /// </summary>
        void Add(object key, Delegate value);

        void Remove(object key, Delegate value);
    }
}
