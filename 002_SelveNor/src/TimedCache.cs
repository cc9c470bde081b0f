/*
 * Caches a value built by a factory for a fixed time span. Value rebuilds it once expired,
 * rechecking under the lock so that callers who waited reuse the value just built.
 */
using System;

namespace SelveNor
{
    public class TimedCache<T>
    {
        private T value;
        private DateTime validUntilUtc;

        private readonly TimeSpan _timeSpan;
        private readonly Func<T> _factory;

        public T Value
        {
            get
            {
                if (!IsCacheValid)
                {
                    lock (this)
                    {
                        if (!IsCacheValid)
                        {
                            value = _factory.Invoke();
                            // The lifetime counts from after the factory returns, and if the
                            // factory throws, the cache stays expired.
                            validUntilUtc = DateTime.UtcNow.Add(_timeSpan);
                        }
                    }
                }

                return value;
            }
        }

        private bool IsCacheValid => DateTime.UtcNow < validUntilUtc;

        public TimedCache(Func<T> factory, TimeSpan timeSpan)
        {
            _factory = factory;
            _timeSpan = timeSpan;
        }
    }
}
