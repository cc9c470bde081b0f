using System;

namespace SelveNor
{
    /// <summary>
    /// Holds an Outlook object for the length of a using block. With autoRelease the COM reference is
    /// released on dispose; objects that are not COM objects (as under the Outlook stand-in) are only dropped.
    /// </summary>
    internal class ComItemWrapper<T> : IDisposable where T : class
    {
        private readonly bool _autoRelease;

        public ComItemWrapper(T comItem, bool autoRelease)
        {
            ComItem = comItem;
            _autoRelease = autoRelease;
        }

        public ComItemWrapper(T comItem)
            : this(comItem, true)
        {
        }

        public T ComItem { get; private set; }

        public bool HasValue => ComItem != null;

        public T Unwrap()
        {
            return ComItem;
        }

        protected virtual void Dispose(bool isDisposing)
        {
            var comItem = ComItem;
            ComItem = null;
            if (_autoRelease)
            {
                WindowsUtilities.SafeReleaseComObject(comItem);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class ComItemWrapper : ComItemWrapper<object>
    {
        public ComItemWrapper(object comItem)
            : base(comItem)
        {
        }

        /// <summary>
        /// Reads an Outlook object through the accessor; an accessor that throws gives an empty wrapper.
        /// </summary>
        public static ComItemWrapper<T> Wrap<T>(Func<T> accessor) where T : class
        {
            return new ComItemWrapper<T>(Utils.ExecuteAndLogError(accessor));
        }
    }
}
