/*
 * UI notifications of errors (from text or an exception), warnings and information, each tied to a
 * native window, plus registering the main UI thread.
 */
using System;
using System.Threading;
using SelveNor.Wcf;

namespace SelveNor
{
    public interface IUiHelper
    {
        void UiNotifyError(NativeWindowInfo windowInfo, string message);

        void UiShowWarning(NativeWindowInfo windowInfo, string message);

        void UiNotifyInformation(NativeWindowInfo windowInfo, string message);

        void UiNotifyError(NativeWindowInfo windowInfo, Exception ex);

        void SetMainUIThread(Thread thread);
    }
}
