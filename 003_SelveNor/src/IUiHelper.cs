/*
 * Contract for error, warning and information notices tied to a native window, an error overload
 * that takes an exception, and registration of the main UI thread.
 */
using System.Threading;
using SelveNor.Wcf;

namespace SelveNor
{
    public interface IUiHelper
    {
        void UiNotifyError(NativeWindowInfo windowInfo, string message);

        void UiShowWarning(NativeWindowInfo windowInfo, string message);

        void UiNotifyInformation(NativeWindowInfo windowInfo, string message);

        void UiNotifyError(NativeWindowInfo windowInfo, System.Exception ex);

        void SetMainUIThread(Thread thread);
    }
}
