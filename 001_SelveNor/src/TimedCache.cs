/*
 * Holds a value made by a factory and makes a new one after its time span has passed. The first
 * read always calls the factory, because validUntilUtc starts at DateTime.MinValue.
 */
using System;

namespace SelveNor
{
    public class TimedCache<T>
    {
        #region Public properties

        /// <summary>
        /// Returns cached instance of type T. If it has expired a new instance is created.
        /// </summary>
        public T Value
        {
            get
            {
                if (!IsCacheValid)
                {
                    // The check is repeated under the lock so that only one waiting thread calls
                    // the factory per expiry; the others find the new deadline.
                    lock (this)
                    {
                        if (!IsCacheValid)
                        {
                            value = _factory.Invoke();
                            // The deadline counts from when the factory returns, not from when the
                            // read began.
                            validUntilUtc = DateTime.UtcNow.Add(_timeSpan);
                        }
                    }
                }

                return value;
            }
        }

        #endregion Public properties

        #region Construction

        public TimedCache(Func<T> factory, TimeSpan timeSpan)
        {
            _factory = factory;
            _timeSpan = timeSpan;
        }

        #endregion Construction

        #region Private properties

        private bool IsCacheValid => DateTime.UtcNow < validUntilUtc;

        #endregion Private properties

        #region Private instance fields

        private T value;

        private DateTime validUntilUtc;

        private readonly TimeSpan _timeSpan;

        private readonly Func<T> _factory;

        #endregion Private instance fields
    }
}
