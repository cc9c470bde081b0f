/*
 * Contract for a wait window that polls an IWaitTask, reports cancellation and the task's fault,
 * and can be shown modally or modelessly.
 */
using System;
using System.Windows.Forms;

namespace SelveNor
{
    public enum AbortRetryIgnore
    {
        Abort,
        Retry,
        Ignore
    }

    public interface IWaitDialog : IDisposable
    {
        bool IsCanceled { get; }
        void SetCompleted(IWaitTask task);
        Exception RunException { get; }
        void Show(IWin32Window parentWindow);
        void ShowDialog(IWin32Window parentWindow);
        Wcf.NativeWindowInfo LoadingWindow { get; }
        void CreateWindow(IWin32Window parentWindow);
    }
}
