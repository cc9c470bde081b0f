/*
 * Wraps an OLE drop target and forwards the four drag-and-drop calls to it. Each call runs inside
 * Utils.ExecuteAndLogError, and the inner HRESULT is returned. If the inner call never produces a
 * result, the wrapper returns 0 (S_OK).
 */
using System;
using System.Runtime.InteropServices;
using SelveNor.DragDropHooks;

namespace SelveNor
{
    namespace DragDropHooks
    {
        /// <summary>
        /// Hook wrapper for exception handling
        /// </summary>
        /// <typeparam name="T">Type of drop target to wrap</typeparam>
        internal sealed class DropTargetPassthroughSafe<T> : IOleDropTarget, IDisposable where T: IOleDropTarget, IDisposable
        {
            /// <summary>
            /// The wrapped target; disposing the wrapper disposes it.
            /// </summary>
            private readonly T _inner;

            public DropTargetPassthroughSafe(T innerObject)
            {
                _inner = innerObject;
            }

            public void Dispose()
            {
                _inner.Dispose();
            }

            public int OleDragEnter([In, MarshalAs(UnmanagedType.Interface)] object pDataObj, [In, MarshalAs(UnmanagedType.U4)] int grfKeyState, [In, MarshalAs(UnmanagedType.U8)] long pt, [In, Out] ref int pdwEffect)
            {
                // A ref parameter cannot be captured by a lambda, so the effect value is copied
                // into a local, passed by ref to the inner call and copied back afterwards.
                var effect = pdwEffect;
                var result = 0;
                Utils.ExecuteAndLogError(() =>
                {
                    result = _inner.OleDragEnter(pDataObj, grfKeyState, pt, ref effect);
                });
                // The caller gets whatever the inner call left in the local, or the value it
                // passed in if the inner call never wrote it.
                pdwEffect = effect;
                return result;
            }

            public int OleDragOver([In, MarshalAs(UnmanagedType.U4)] int grfKeyState, [In, MarshalAs(UnmanagedType.U8)] long pt, [In, Out] ref int pdwEffect)
            {
                var effect = pdwEffect;
                var result = 0;
                Utils.ExecuteAndLogError(() =>
                {
                    result = _inner.OleDragOver(grfKeyState, pt, ref effect);
                });
                pdwEffect = effect;
                return result;
            }

            public int OleDragLeave()
            {
                var result = 0;
                Utils.ExecuteAndLogError(() =>
                {
                    // The lambda assigns the captured result; the value it returns is not read
                    // here.
                    return result = _inner.OleDragLeave();
                });
                return result;
            }

            /// <summary>
            /// Follows the same copy-in, copy-out pattern for the effect as OleDragEnter.
            /// </summary>
            public int OleDrop([In, MarshalAs(UnmanagedType.Interface)] object pDataObj, [In, MarshalAs(UnmanagedType.U4)] int grfKeyState, [In, MarshalAs(UnmanagedType.U8)] long pt, [In, Out] ref int pdwEffect)
            {
                var effect = pdwEffect;
                var result = 0;
                Utils.ExecuteAndLogError(() =>
                {
                    result = _inner.OleDrop(pDataObj, grfKeyState, pt, ref effect);
                });
                pdwEffect = effect;
                return result;
            }
        }
    }
}
