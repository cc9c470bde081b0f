/*
 * Registers an OLE drop target on a window handle and helps release data objects after a drop.
 * RegisterDragDrop first reads a drop target pointer stored on the window under the
 * OleDropTargetInterface property. If that object is an IOleDropTarget, it registers a passthrough
 * around it with the given callback; otherwise it registers a new DropTarget. A failed
 * registration is revoked and retried once, and the caller owns the returned disposable.
 * ReleaseDataObject walks private innerData fields by reflection to find and release the
 * underlying COM data object, and two shared static dictionaries keep its warnings from repeating.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using SelveNor.OutlookModel;

namespace SelveNor.DragDropHooks
{
    internal static class DragDropHelper
    {
        /// <summary>
        /// Types whose innerData lookup returned null; TryAdd succeeds only the first time, so each
        /// type is warned about once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, bool> warnedOnTypes = new ConcurrentDictionary<Type, bool>();
        /// <summary>
        /// Exception texts already warned about; new entries are only added while it holds fewer
        /// than 100, so it cannot grow without bound.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> warnedOnExceptions = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Holds the registered target while RegisterDragDrop tries both strategies; a target that
        /// is never extracted is disposed along with the helper.
        /// </summary>
        private class RegistrationHelper : IDisposable
        {
            private readonly IntPtr hwnd;
            private readonly IDropTargetCallback dropTargetCallback;
            private object originalInterfaceObject;
            private IDisposable registeredInfo;

            public RegistrationHelper(IntPtr hwnd, IDropTargetCallback dropTargetCallback)
            {
                this.hwnd = hwnd;
                this.dropTargetCallback = dropTargetCallback;
            }

            ~RegistrationHelper()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            public bool HasValue => registeredInfo != null;

            /// <summary>
            /// Hands ownership of the registered target to the caller and clears the field, so the
            /// helper's later Dispose leaves it alive.
            /// </summary>
            public IDisposable ExtractValue()
            {
                if (registeredInfo == null)
                {
                    throw new InvalidOperationException();
                }
                IDisposable result = registeredInfo;
                registeredInfo = null;
                return result;
            }

            /// <summary>
            /// The registered target is disposed only on explicit disposal, but the object read
            /// from the window property is released on both paths; the passthrough was given the
            /// raw pointer, not this object.
            /// </summary>
            protected virtual void Dispose(bool isDisposing)
            {
                if (isDisposing)
                {
                    Utils.SafeDispose(registeredInfo);
                    registeredInfo = null;
                }
                if (originalInterfaceObject != null)
                {
                    WindowsUtilities.SafeReleaseComObject(originalInterfaceObject);
                    originalInterfaceObject = null;
                }
            }

            public void CreateTargetFromCom()
            {
                if (registeredInfo != null)
                {
                    throw new InvalidOperationException();
                }

                // Reads the interface pointer stored under this window property; zero skips
                // wrapping and leaves CreateTargetDefault to register a new target.
                IntPtr originalInterface = NativeMethods.GetProp(hwnd, @"OleDropTargetInterface");
                if (originalInterface != IntPtr.Zero)
                {
                    if (originalInterfaceObject != null)
                    {
                        throw new InvalidOperationException();
                    }

                    originalInterfaceObject = Marshal.GetObjectForIUnknown(originalInterface);
                    // Only an IOleDropTarget is wrapped; any other object registers nothing here
                    // but is still released on Dispose.
                    if (originalInterfaceObject is IOleDropTarget)
                    {
                        registeredInfo = CreateAndRegister(hwnd, () =>
                        {
                            // Builds the passthrough around the original pointer and callback, and
                            // wraps it in DropTargetPassthroughSafe through
                            // Utils.CreateChainedDisposable.
                            Func<DropTargetPassthrough, DropTargetPassthroughSafe<DropTargetPassthrough>> chainer = t => new DropTargetPassthroughSafe<DropTargetPassthrough>(t);
                            return Utils.CreateChainedDisposable(chainer, () => new DropTargetPassthrough(originalInterface, dropTargetCallback));
                        });
                    }
                }
            }

            public void CreateTargetDefault()
            {
                // Fallback that runs only when no passthrough was registered: the property was
                // absent, was not a drop target, or its registration failed.
                if (registeredInfo == null)
                {
                    registeredInfo = CreateAndRegister(hwnd, () => new DropTarget(hwnd, dropTargetCallback));
                }
            }
        }

        /// <summary>
        /// Returns the registered target for the caller to dispose, or null when hwnd is zero or
        /// both registration attempts fail.
        /// </summary>
        public static IDisposable RegisterDragDrop(IntPtr hwnd, IDropTargetCallback dropCallback)
        {
            if (hwnd != IntPtr.Zero)
            {
                using (RegistrationHelper rh = new RegistrationHelper(hwnd, dropCallback))
                {
                    rh.CreateTargetFromCom();
                    rh.CreateTargetDefault();
                    if (rh.HasValue)
                    {
                        return rh.ExtractValue();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// On success value is set to null so the finally block does not dispose it; on failure the
        /// new target is disposed and null is returned, and an exception propagates after disposal.
        /// </summary>
        private static T CreateAndRegister<T>(IntPtr hwnd, Func<T> constructor) where T : class, IDisposable, IOleDropTarget
        {
            T value = constructor();
            try
            {
                if (RegisterDragDropInner(hwnd, value))
                {
                    T result = value;
                    value = null;
                    return result;
                }
            }
            finally
            {
                value?.Dispose();
            }
            return null;
        }

        private static bool RegisterDragDropInner(IntPtr hwnd, IOleDropTarget target)
        {
            int hr = NativeMethods.OleRegisterDragDrop(hwnd, target);
            TraceVerbose(FormattableStringFactory.Create("Registering DragDrop for {0:X}", (int) hwnd));
            // If the first registration fails, for example because a target is already registered,
            // it revokes and tries once more; if the revoke also fails, false is returned without
            // an error trace.
            if (hr != (int) HRESULT_FROM_WIN32.S_OK && NativeMethods.OleRevokeDragDrop(hwnd) == (int) HRESULT_FROM_WIN32.S_OK)
            {
                TraceVerbose(FormattableStringFactory.Create("re-registering DragDrop for {0:X}", (int) hwnd));
                hr = NativeMethods.OleRegisterDragDrop(hwnd, target);
                if (hr != (int) HRESULT_FROM_WIN32.S_OK)
                {
                    Utils.TraceError(string.Format(CultureInfo.CurrentCulture, "Unable to register DragDrop for {0:X}: error {1:X}", (int)hwnd, (int)hr));
                }
            }
            return hr == (int) HRESULT_FROM_WIN32.S_OK;
        }

        private static void TraceVerbose(FormattableString formattableString)
        {
            Utils.TraceVerbose(formattableString);
        }

        /// <summary>
        /// True only when the MK_LBUTTON bit is set in grfKeyState.
        /// </summary>
        public static bool IsValidDropIntercept(int grfKeyState)
        {
            return DropInterceptKeyStateHelper.IsValidDropIntercept(grfKeyState);
        }

        /// <summary>
        /// Reads the private instance field innerData by reflection, and varName only labels the
        /// warning. Lookup errors are captured instead of thrown, so the result stays null.
        /// </summary>
        private static object GetInnerData(object data, string varName)
        {
            object innerData = null;
            string exceptionInfo = Utils.ExecuteAndReturnError(() => {
                innerData = data.GetType().InvokeMember("innerData", BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.Instance, null, data,
                    null, CultureInfo.InvariantCulture);
            }, false)?.ToString();
            Type type = data.GetType();
            // Warns once per new exception text or once per type whose field was null; for
            // example, ten drops of one type with null innerData log a single warning.
            if ((exceptionInfo != null && warnedOnExceptions.Count < 100 && warnedOnExceptions.TryAdd(exceptionInfo, true))
                || (innerData == null && warnedOnTypes.TryAdd(type, true)))
            {
                Utils.TraceWarning(FormattableStringFactory.Create("when releasing {0}: reflection lookup of '{1}' (expected to populate '{2}') returned null; exception: {3}", 
                    type.FullName, "innerData", varName, exceptionInfo ?? "none"));
            }
            return innerData;
        }

        /// <summary>
        /// IDropTarget implementations may not release the data object immediately in their .Leave() method; thus
        /// an easy way to release the COM IDataObject doesn't work for us: we need to release the data object when
        /// the ole drop target is destroyed, which it may be after user cancellation on multiple occasions.  This
        /// is a specific request for DataObjectWrapper to release its owned sysDataObject.
        /// </summary>
        public static void ReleaseDataObject(IDataObject data)
        {
            if (data != null)
            {
                // Two-level lookup: the wrapper's innerData is expected to be a converter whose
                // own innerData is the system data object.
                object oleConverter = GetInnerData(data, "oleConverter");

                bool releaseData = true;
                if (oleConverter != null)
                {
                    object sysDataObject = GetInnerData(oleConverter, "sysDataObject");
                    if (sysDataObject != null)
                    {
                        WindowsUtilities.SafeReleaseComObject(sysDataObject);
                        // Releasing the inner object takes the place of releasing the wrapper; the
                        // wrapper itself is released only when no inner object is found.
                        releaseData = false;
                    }
                }

                if (releaseData)
                {
                    WindowsUtilities.SafeReleaseComObject(data);
                }
            }
        }
    }
}
