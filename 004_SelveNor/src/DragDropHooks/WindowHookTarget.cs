using System;
using System.Collections.Generic;
using SelveNor.OutlookModel;

namespace SelveNor.DragDropHooks
{
    /// <summary>
    /// The drop hooks of one Outlook window: every sub-window the analyzer finds (root, editor, attachment box)
    /// gets a drop target that hands dropped files to the callback. The sub-windows found are kept per type,
    /// the first found of each, for IWindowInfo.
    /// </summary>
    internal sealed class WindowHookTarget : IWindowInfo, IDisposable
    {
        private readonly WindowClassAnalyzer _analyzer;
        private readonly IDropTargetCallback _callback;
        private readonly Dictionary<IntPtr, IDisposable> _registrations = new Dictionary<IntPtr, IDisposable>();
        private Dictionary<SubWindowType, IntPtr> _subWindows;

        public WindowHookTarget(WindowClassAnalyzer analyzer, IDropTargetCallback callback)
        {
            _analyzer = analyzer;
            _callback = callback;
        }

        public IntPtr GetSubWindow(SubWindowType windowType)
        {
            if (_subWindows == null)
            {
                _subWindows = FindSubWindows();
            }
            return _subWindows.TryGetValue(windowType, out var hwnd) ? hwnd : IntPtr.Zero;
        }

        private Dictionary<SubWindowType, IntPtr> FindSubWindows()
        {
            var found = new Dictionary<SubWindowType, IntPtr>();
            foreach (var window in _analyzer.FindAllWindows())
            {
                if (!found.ContainsKey(window.Item2))
                {
                    found.Add(window.Item2, window.Item1);
                }
            }
            return found;
        }

        /// <summary>
        /// Sub-windows can appear later (the editor is created on demand), so this runs again on each
        /// activation; windows already hooked are kept.
        /// </summary>
        public void HookChildrenWindows()
        {
            _subWindows = FindSubWindows();
            foreach (var window in _analyzer.FindAllWindows())
            {
                var hwnd = window.Item1;
                if (hwnd == IntPtr.Zero || _registrations.ContainsKey(hwnd))
                {
                    continue;
                }
                var registration = Utils.ExecuteAndLogError(() => DragDropHelper.RegisterDragDrop(hwnd, _callback));
                if (registration != null)
                {
                    _registrations.Add(hwnd, registration);
                }
            }
        }

        public void Dispose()
        {
            foreach (var registration in _registrations.Values)
            {
                Utils.SafeDispose(registration);
            }
            _registrations.Clear();
        }
    }
}
