using System.Globalization;

namespace SelveNor.Settings
{
    public interface ICultureManager
    {
        /// <summary>
        /// Gets or sets the current culture used by the current thread.
        /// </summary>
        CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// Gets or sets the current culture used by the resource manager to look up culture specific resources at run time.
        /// </summary>
        CultureInfo CurrentUICulture { get; set; }

        /// <summary>
        /// Maps a culture id string to a CultureInfo for callers that hold only the id.
        /// </summary>
        CultureInfo GetCultureInfo(string id);
    }
}
