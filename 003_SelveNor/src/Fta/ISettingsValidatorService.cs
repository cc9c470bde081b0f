using System;
using System.Threading.Tasks;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    /// <summary>
    /// The sign-in attempt returns a plain Task, so its result reaches callers only through side
    /// effects.
    /// </summary>
    public interface ISettingsValidatorService
    {
        /// <summary>
        /// Checks if the auto-logon is allowed for settings provider.
        /// </summary>
        /// <param name="settingsProvider">The SelveNor settings provider.</param>
        /// <param name="withUiPermission">Do user want to get the UI notifications such SelveNor login window.</param>
        /// <returns>True if auto-logon is allowed.</returns>
        bool CanAttemptAutoSignIn(ISettingsProvider settingsProvider, bool withUiPermission);

        /// <summary>
        /// Attempts to connect the the remote service and validate the settings.
        /// </summary>
        /// <param name="settingsProvider">The SelveNor settings provider.</param>
        /// <param name="withUiPermission">Do user want to get the UI notifications such SelveNor login window.</param>
        /// <returns>The validation response.</returns>
        /// <exception cref="System.ArgumentNullException">If settingsProvider param is null.</exception>
        Task AttemptAutoSignInAsync(ISettingsProvider settingsProvider, bool withUiPermission);
    }
}
