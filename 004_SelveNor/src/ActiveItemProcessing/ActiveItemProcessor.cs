/*
 * Caches OutlookItemPreferences per window context in a keyed timeout cache. Preferences are
 * loaded from the item's serializer, the secure-attachment flag is re-read once it is stale, and
 * changes made through UpdateCurrentItem are written back to the item. Every public accessor goes
 * through GetActiveItemCacheInner. LastCache only records the most recently returned entry for
 * tracing.
 */
using SelveNor.ItemContainers;
using System;
using System.Runtime.InteropServices;

namespace SelveNor.ActiveItemProcessing
{
    internal class ActiveItemProcessor
    {
        private readonly OutlookItemWrapperFactory _itemWrapperFactory;

        public OutlookItemWrapperFactory ItemWrapperFactory => _itemWrapperFactory;

        private KeyedCacheWithTimeout<object, ActiveItemPreferenceCache> cacheData =
            new KeyedCacheWithTimeout<object, ActiveItemPreferenceCache>();

        public ActiveItemProcessor(OutlookItemWrapperFactory itemWrapperFactory)
        {
            _itemWrapperFactory = itemWrapperFactory;
        }

        public void DropCache(object windowContext)
        {
            cacheData.Remove(windowContext);
        }

        public void ResetCache()
        {
            // Replaces the whole cache; entries are not disposed.
            cacheData = new KeyedCacheWithTimeout<object, ActiveItemPreferenceCache>();
        }

        public void UpdateCurrentItem(object context, OutlookItemContext itemContext, Action<OutlookItemPreferences> action)
        {
            GetActiveItemCache(context, itemContext, action);
        }

        public T GetCurrentItemValue<T>(object context, OutlookItemContext itemContext, Func<OutlookItemPreferences, T> getValue)
        {
            // If the cached entry has no preferences, the defaults are read instead.
            var preferences = GetActiveItemCache(context, itemContext).Preferences ?? MainLogic.DefaultPreferences;
            return getValue(preferences);
        }

        public bool ShowExtendedPreferences(object context, OutlookItemContext itemContext)
        {
            return GetActiveItemCache(context, itemContext).DetectShowExtendedPreferences();
        }

        public ActiveItemPreferenceCache GetActiveItemCache(object windowContext, OutlookItemContext itemContext)
        {
            return GetActiveItemCache(windowContext, itemContext, null);
        }

        public ActiveItemPreferenceCache LastCache { get; private set; }

        private ActiveItemPreferenceCache GetActiveItemCache(object windowContext, OutlookItemContext itemContext, Action<OutlookItemPreferences> action)
        {
            var result = GetActiveItemCacheInner(windowContext, itemContext, action);
            // Traces only when a different cache entry is returned than the previous call.
            if (!ReferenceEquals(LastCache, result))
            {
                LastCache = result;
                Utils.TraceVerbose($"Preferences cached:{result?.Preferences}");
            }

            return result;
        }

        private ActiveItemPreferenceCache GetActiveItemCacheInner(object windowContext, OutlookItemContext itemContext, Action<OutlookItemPreferences> action)
        {
            // Follows the cache-hit path when the entry belongs to the same context object and no
            // action is pending, returning early unless the three-second refresh is due. Otherwise
            // useCache means the existing entry is updated in place: its preferences are not
            // deserialized again, and the secure flag is re-read only when stale.
            var cache = cacheData.Get(windowContext);
            bool useCache = false;
            
            if (cache?.WindowContext == windowContext)
            {
                if (action == null && !cache.NeedRefreshFlag)
                {
                    return cache;
                }

                useCache = true;
            }

            // A miss starts from a clone of the defaults, so edits do not leak into the shared
            // default preferences.
            if (!useCache || cache == null)
            {
                cache = new ActiveItemPreferenceCache
                {
                    WindowContext = windowContext,
                    Preferences = MainLogic.DefaultPreferences.Clone()
                };
            }

            try
            {
                using (IOutlookItemWrapper itemWrapper = ItemWrapperFactory.WrapFromContext(windowContext, itemContext))
                using (IOutlookItemPreferencesSerializer serializer = itemWrapper?.CreatePreferencesSerializer())
                {
                    if (itemWrapper != null)
                    {
                        if (!useCache)
                            cache.Preferences = serializer?.Deserialize() ?? cache.Preferences;
                        if (!useCache || cache.NeedRefreshFlag)
                        {
                            using (ISecureAttachmentWorker worker = itemWrapper.CreateSecureAttachmentWorker())
                                cache.AnySecuredAttachments = worker.HasSecureAttachments();
                        }
                    }
                    else if(!useCache)
                        cache.AnySecuredAttachments = false;
                        
                    if (action != null)
                    {
                        action(cache.Preferences);
                        cache.DetectShowExtendedPreferences();
                        
                        Utils.TraceVerbose($"Preferences updated: {cache.Preferences}");
                        
                        // Without a serializer there is no item to store to, so the edited
                        // preferences become the global defaults instead.
                        serializer?.Serialize(cache.Preferences);
                        
                        if (serializer == null)
                            MainLogic.DefaultPreferences = cache.Preferences;
                    }
                }
            }
            catch (COMException ex)
            {
                Utils.Trace(ex);
                action?.Invoke(cache.Preferences);
            }

            cacheData.Set(windowContext, cache);
            return cache;
        }
    }
}
