using System;

namespace SelveNor
{
    /// <summary>
    /// A base class for to build replaceable classes based on <see cref="IDelegateListProvider"/> interface.
    /// </summary>
    public class DelegateListConsumer : IDisposable
    {
        IFactory<IDelegateListProvider> _eventsFactory;
        IDelegateListProvider _events;

        /// <summary>
        /// Gets/Sets a factory used to create the object that will raise the events wrapped by DelegateListConsumer
        /// </summary>
        /// <remarks>
        /// By default, ClassFactory will be used. It's possible to inject dependencies through interface.
        /// </remarks>
        /// <seealso cref="ClassFactory"/>
        [DependencyInjection]
        public IFactory<IDelegateListProvider> EventsFactory
        {
            get
            {
                // The default factory is built only on first read, so a factory set through the
                // setter before then replaces it. ClassFactory.Create fills the field through its
                // out parameter.
                if (_eventsFactory == null) ClassFactory.Create(out _eventsFactory);
                return _eventsFactory;
            }
            set { _eventsFactory = value; }
        }

        /// <summary>
        /// Gets an object that raise events.
        /// </summary>
        /// <remarks>
        /// If EventsFactory is not explicitly set, it will use <see cref="ClassFactory.Create{T}()"/> method by default.
        /// </remarks>
        protected IDelegateListProvider Events => _events ?? (_events = EventsFactory.Create());

        /// <summary>
        /// Destroy the object and, therefore, the event fields of the instance. If this object is disposed, the external references won't work.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When isDisposing is false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Only the provider created through Events is disposed, never the factory. Because
                // the field is cleared, a later read of Events asks the factory for a new
                // provider.
                _events?.Dispose();
                _events = null;
            }
        }
    }
}
