/*
 * Keeps the culture and UI culture last set through it and also applies each to the current
 * thread; until one is set, or after it is set to null, the getter falls back to the thread's own
 * culture.
 */
using System.Globalization;

namespace SelveNor.Settings
{
    class CultureThreadManager : ICultureManager
    {
        public CultureInfo CurrentCulture
        {
            get { return currentCultureCache ?? CultureInfo.CurrentCulture; }
            set
            {
                currentCultureCache = value;
                // Assigns through the getter, so setting null writes the thread's existing culture
                // back.
                CultureInfo.CurrentCulture = CurrentCulture;
            }
        }

        public CultureInfo CurrentUICulture
        {
            get { return currentUiCultureCache ?? CultureInfo.CurrentUICulture; }
            set
            {
                currentUiCultureCache = value;
                CultureInfo.CurrentUICulture = CurrentUICulture;
            }
        }

        public CultureInfo GetCultureInfo(string id)
        {
            return CultureInfoMatcher.Shared.GetCultureInfo(id);
        }

        CultureInfo currentCultureCache;
        CultureInfo currentUiCultureCache;
    }
}
