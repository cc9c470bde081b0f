using System;

namespace SelveNor.ItemContainers
{
    interface IOutlookItemPreferencesSerializer : IDisposable
    {
        /// <summary>
        /// Call Test first to avoid parsing when no data exists. Unlike PickSessionId,
        /// QuerySessionId never creates an identifier.
        /// </summary>
        OutlookItemPreferences Deserialize();

        /// <summary>
        /// Test if there is preferences data to read and parse without deserialization.
        /// </summary>
        /// <returns>True if data exist.</returns>
        bool Test();

        void Serialize(OutlookItemPreferences preferences);

        /// <summary>
        /// Queries an existing session identifier if exist.
        /// </summary>
        /// <returns>Null if no existing session identifier exist; otherwise a valid identifier.</returns>
        Guid? QuerySessionId();
    }
}
