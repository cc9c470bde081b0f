/*
 * Exposes the calling thread's culture and UI culture as a culture manager, so every read and
 * write touches only Thread.CurrentThread, while culture lookup by id goes to the shared
 * CultureInfoMatcher.
 */
using System.Globalization;
using System.Threading;
using SelveNor.Settings;

namespace SelveNor.Settings
{
    class CultureThreadManager : ICultureManager
    {
        public CultureInfo CurrentCulture
        {
            get { return Thread.CurrentThread.CurrentCulture; }
            set { Thread.CurrentThread.CurrentCulture = value; }
        }

        public CultureInfo CurrentUICulture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set { Thread.CurrentThread.CurrentUICulture = value; }
        }

        public CultureInfo GetCultureInfo(string id)
        {
            return CultureInfoMatcher.Shared.GetCultureInfo(id);
        }
    }
}
