/*
 * Pairs a check with an async attempt at automatic sign-in; both take a settings provider and a
 * flag saying whether UI may be shown.
 */
using System.Threading.Tasks;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    public interface ISettingsValidatorService
    {
        Task AttemptAutoSignInAsync(ISettingsProvider settingsProvider, bool withUiPermission);

        bool CanAttemptAutoSignIn(ISettingsProvider settingsProvider, bool withUiPermission);
    }
}
