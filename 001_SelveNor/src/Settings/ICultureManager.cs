using System.Globalization;

namespace SelveNor.Settings
{
    /// <summary>
    /// Implements settings for culture
    /// </summary>
    public interface ICultureManager
    {
        /// <summary>
        /// Current culture
        /// </summary>
        CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// Current UI culture
        /// </summary>
        CultureInfo CurrentUICulture { get; set; }

        ///<summary>
        ///Gets culture info by specified id
        ///</summary>
        CultureInfo GetCultureInfo(string id);
    }
}
