using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// The services of the shared class factory that the WinForms UI and the agent use: settings,
    /// the UI helper, and calls on the uploader service with a sign-in when the server refuses the key.
    /// </summary>
    public sealed class MigrationUtils
    {
        public static MigrationUtils Instance { get; } = new MigrationUtils();

        public ISettingsProvider SettingsProvider => ClassFactory.Instance.CreatePolicy<ISettingsProvider>();

        public SharedSettings CurrentSettings => SettingsProvider.CurrentSettings;

        public ISettingsLoader SettingsLoader => ClassFactory.Instance.CreatePolicy<ISettingsLoader>();

        public UiHelperWinForm UiHelper => (UiHelperWinForm)ClassFactory.Instance.CreatePolicy<IWinUiHelper>();

        /// <summary>Raised by the settings loader when the UI culture has changed.</summary>
        public event EventHandler CultureChanged
        {
            add => SettingsLoader.CultureChanged += value;
            remove => SettingsLoader.CultureChanged -= value;
        }

        /// <summary>A silent sign-in through the auto sign-in service; a failure is only logged, the caller checks the settings.</summary>
        public void AttemptAutoSignIn(bool withUiPermission)
        {
            Utils.ExecuteAndLogError(() => Utils.TaskWait(() =>
                ClassFactory.Instance.CreatePolicy<ISettingsValidatorService>().AttemptAutoSignInAsync(SettingsProvider, withUiPermission)));
        }

        /// <summary>Runs the action on the uploader service that the class factory's IUploaderServiceFactory gives.</summary>
        public void ExecuteActionOnUploaderService(Action<IUploaderService> action)
        {
            using (var wcfHelper = ClassFactory.Instance.CreatePolicy<WcfHelper>())
            {
                wcfHelper.ExecuteAction(action);
            }
        }

        /// <summary>
        /// Runs the action; when the server refuses the API key, the sign-in dialog is shown and, once the
        /// configuration changed, the action runs again. InvalidApiKey when the user did not sign in or the
        /// key is still refused.
        /// </summary>
        public ActionWithLoginResult ExecuteActionWithLogin(Action action, IWin32Window owner, bool forceModal)
        {
            if (TryRunAuthorized(action))
            {
                return ActionWithLoginResult.OK;
            }
            if (UiHelper.ShowLogin(owner, SettingsProvider, ShowLoginBehavior.ShowLoginOnly, DisplayConfigRequest.Synchronous, forceModal) != ShowConfigResult.ConfigChanged)
            {
                return ActionWithLoginResult.InvalidApiKey;
            }
            return TryRunAuthorized(action) ? ActionWithLoginResult.OK : ActionWithLoginResult.InvalidApiKey;
        }

        /// <summary>Runs the action; false (traced) when the server refused the API key.</summary>
        private static bool TryRunAuthorized(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex) when (IsUnauthorized(ex))
            {
                Utils.Trace(ex);
                return false;
            }
        }

        /// <summary>Like <see cref="ExecuteActionWithLogin"/>; the task runs on the thread pool and is waited for.</summary>
        public ActionWithLoginResult ExecuteTaskWithLogin(Func<Task> task, IWin32Window owner, bool forceModal)
        {
            return ExecuteActionWithLogin(() => Utils.TaskWait(task), owner, forceModal);
        }

        private static bool IsUnauthorized(Exception ex)
        {
            var code = ClassFactory.Instance.CreatePolicy<IExceptionFactory>().GetUploadErrorCode(ex);
            return code == HttpErrorCode.Http_Unauthorized || code == HttpErrorCode.WcfUnauthorized;
        }
    }
}
