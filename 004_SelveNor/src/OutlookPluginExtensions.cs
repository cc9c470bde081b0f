using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SelveNor.OutlookModel;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Extension forms the add-in's code calls.
    /// </summary>
    internal static class OutlookPluginExtensions
    {
        /// <summary>
        /// The window as the agent's dialogs take their owner; null for no window.
        /// </summary>
        public static NativeWindowInfo ToNativeWindowInfo(this IWin32Window window)
        {
            return window.Wrap();
        }

        public static void LogError(this Exception exception)
        {
            Utils.LogError(exception);
        }

        public static void EnsureItemSaved(this object comItem)
        {
            OutlookComHelper.EnsureItemSaved(comItem);
        }

        public static void ReleaseComObject(this object comObject)
        {
            OutlookComHelper.ReleaseComObject(comObject);
        }

        /// <summary>
        /// A single value as a sequence of one.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this T value)
        {
            return new[] { value };
        }
    }
}
