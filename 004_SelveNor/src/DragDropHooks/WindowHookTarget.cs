using System;
using System.Collections.Generic;
using System.Linq;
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
                _subWindows = FindSubWindows(_analyzer.FindAllWindows());
            }
            return _subWindows.TryGetValue(windowType, out var hwnd) ? hwnd : IntPtr.Zero;
        }

        private static Dictionary<SubWindowType, IntPtr> FindSubWindows(IEnumerable<Tuple<IntPtr, SubWindowType>> windows)
        {
            var found = new Dictionary<SubWindowType, IntPtr>();
            foreach (var window in windows)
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
            // the window tree is walked once for both
            var windows = _analyzer.FindAllWindows().ToList();
            _subWindows = FindSubWindows(windows);
            foreach (var window in windows)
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
