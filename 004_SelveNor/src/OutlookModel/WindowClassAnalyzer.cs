using System;
using System.Collections.Generic;
using System.Linq;
using SelveNor.ActiveItemProcessing;

namespace SelveNor.OutlookModel
{
    /// <summary>
    /// This analyzer will enumerate the window tree to try and find the HTML editor window
    /// </summary>
    internal class WindowClassAnalyzer: IWindowAnalyzer
    {
        /// <summary>
        /// The main window for the Outlook item (inspector or message window)
        /// </summary>
        public IntPtr TopWindow { get; }

        /// <summary>
        /// Each entry is the window class looked for one level further down, in order. A null entry
        /// is passed as a null class to FindWindowEx, which matches any direct child. That level is
        /// still consumed whatever its class.
        /// </summary>
        private static readonly string[] HtmlEditorClassPath = new[]
        {
            "AfxWndW", // exists in all Outlooks tested so far
            "AfxWndW", // exists in all Outlooks tested so far
            null, // May exist in some cases
            "AfxWndA", // exists on Outlook 2007 and later
            "_WwB", // customized AfxWndA based control: https://docs.microsoft.com/en-us/archive/blogs/jmstall/efficiently-rendering-html-to-hwnd-with-wwg-for-outlook-activex-hosting
            "_WwG" // customized ATL control window: https://docs.microsoft.com/en-us/archive/blogs/jmstall/efficiently-rendering-html-to-hwnd-with-wwg-for-outlook-activex-hosting
        };

        private static readonly string[] AttachmentBoxClassPath = new[]
        {
            "AfxWndW", // exists in all Outlooks tested so far
            "AfxWndW",  // exists in all Outlooks tested so far
            null, // May exist in some cases
            "RichEdit20WPT" // Attachment control type - this seems to be used everywhere
            // With Outlook 2019 before the latest update, there's ALWAYS an EmptyAttachmentWindow here
            // After the latest update, there's no more EmptyAttachmentWindow till you have a recipient
            // Then you get this attachment ui
        };

        // Outlook 2019's first window is now tagged as 'rctrl_renwnd32', they even changed the text a bit.
        // To accomodate this, I branch early on here, and reuse the classpaths further down
        private static readonly string[] Outlook2019AttachmentBoxClassPath = new[]
        {
            "rctl_renwnd32", // New default window after the latest update
            "AfxWndW", // exists in all Outlooks tested so far
            "AfxWndW",  // exists in all Outlooks tested so far
            null, // May exist in some cases
            "rctl_renwnd32" // This window can have other children that do no contain the class we're looking form
        };
        
        /// <summary>
        /// The 2019 paths start one level higher at rctl_renwnd32. They are only tried in addition
        /// to the older paths, never instead of them.
        /// </summary>
        private static readonly string[] Outlook2019HtmlEditorClassPath = new[]
        {
            "rctl_renwnd32", // New default window after the latest update
            "AfxWndW", // exists in all Outlooks tested so far
            "AfxWndW", // exists in all Outlooks tested so far
            null, // May exist in some cases
            "AfxWndA", // exists on Outlook 2007 and later
            "_WwB", // customized AfxWndA based control
            "_WwG"  // FThis wwindow may have other children windows that do not contain the HTML editor window
            // The parent "rctl_renwnd32" window also has other children that no not contain the class we're looking form
        };

        public WindowClassAnalyzer(IntPtr hwnd, OutlookItemContext outlookItemContext, bool useOutlook2019)
        {
            this.TopWindow = hwnd;
            this._context = outlookItemContext;
            this.UseOutlook2019 = useOutlook2019;
        }
        private readonly OutlookItemContext _context;
        
        /// <summary>
        /// For every context except Inspector this yields the direct children of class
        /// rctrl_renwnd32. If there are none, GetChildWindowsByClasses hands back TopWindow itself,
        /// and the loop sets topReturned. Either way TopWindow is yielded at most once. Inspectors
        /// always yield only TopWindow.
        /// </summary>
        protected virtual IEnumerable<IntPtr> RootHwnds
        {
            get
            {
                // When formatting the inspector window as HTML, Outlook2013+ puts additional window on top of the inspector.
                // First visit any top-level window children of the type we're looking for, and then if we didn't get them,
                // return the inspector window.
                var foundsChildTopWindow = false;
                var topReturned = false;
                if (this._context != OutlookItemContext.Inspector)
                {
                    foreach (var topChild in GetChildWindowsByClasses(this.TopWindow, new[] { "rctrl_renwnd32" }))
                    {
                        yield return topChild;
                        foundsChildTopWindow = true;
                        if (topChild == this.TopWindow)
                        {
                            // make sure we don't generate duplicates
                            topReturned = true;
                        }
                    }
                }

                // In Outlook 2019 with the Dec.2021 update both 'rctl_renwnd32' and AfxWndW are siblings
                // We have to go with AfxWndW, but also handle this one
                if (!foundsChildTopWindow && !topReturned)
                {
                    yield return this.TopWindow;
                }
            }
        }
        
        public bool UseOutlook2019 { get; set; }

        /// <summary>
        /// Order matters to consumers: editor before attachment box, and older paths before the
        /// 2019 ones.
        /// </summary>
        private IEnumerable<Tuple<string[], SubWindowType>> GetClassPaths()
        {
            yield return Tuple.Create(HtmlEditorClassPath, SubWindowType.HtmlEditor);
            yield return Tuple.Create(AttachmentBoxClassPath, SubWindowType.AttachmentBox);
            
            if (this.UseOutlook2019)
            {
                // Outlook 2019 only uses new classes for these.
                // To make things work as much as possible the same way, we have these new classes in addition 
                yield return Tuple.Create(Outlook2019HtmlEditorClassPath, SubWindowType.HtmlEditor);
                yield return Tuple.Create(Outlook2019AttachmentBoxClassPath, SubWindowType.AttachmentBox);
            }
        }


        /// <summary>
        /// The window tree is walked lazily as the caller enumerates, so results reflect the
        /// windows present at that moment. Each root is yielded as Root before its matches. The
        /// same handle can come back under several types, e.g. a root returned for a path that
        /// fails at its first level.
        /// </summary>
        public IEnumerable<Tuple<IntPtr, SubWindowType>> FindAllWindows()
        {
            // We call recursively into subwindows here, as the right window may appear only after some delay.
            // If the full path is always found within the timeout, this doesn't really matter,
            // but it may cause things to appear a bit quicker.
            
            // We need to be able to correctly detect both the attachment control and the actual ui element, as the
            // attachment control will overlap the editor window when inserted on top.
            // Thus we need to find both, and look diffently when finding the HTML editor, which we must first locate using
            // the athatment control, and then covering all the areas not covered by it
            
            foreach (var topWindow in this.RootHwnds)
            {
                // Looking for attachment parent window. Fall back to empty attachment window if nothing found
                yield return Tuple.Create(topWindow, SubWindowType.Root);
                
                foreach (var classInfo in GetClassPaths())
                {
                    foreach (var foundWindow in GetChildWindowsByClasses(topWindow, classInfo.Item1))
                    {
                        yield return Tuple.Create(foundWindow, classInfo.Item2);
                    }
                }
            }
        }

        /// <summary>
        /// Finds all windows of a certain class in the hierarchy starting from some parent window
        /// </summary>
        /// <param name="parentWindow">Parent window handle</param>
        /// <param name="classes">An array of class names to look up on consecutive levels</param>
        /// <returns>The found windows, or an empty enumerable if none found</returns>
        protected static IEnumerable<IntPtr> GetChildWindowsByClasses(IntPtr parentWindow, string[] classes)
        {
            // The search goes down one class per level, replacing the frontier with the matching
            // children of every frontier window. At the first level with no match it stops and
            // returns the previous frontier, so the result is never empty. Example: parent P,
            // classes {A, B}. If P has A-children but none has a B-child, the A-children come
            // back. If P has no A-child, P itself comes back.
            var foundWindows = new List<IntPtr> { parentWindow };
            
            foreach (var winClass in classes)
            {
                // The HashSet drops duplicate handles across parents. It does not keep the
                // FindWindowEx order.
                var completeSearch = new HashSet<IntPtr>();
                foreach (var foundHwnd in foundWindows)
                {
                    foreach (var foundChild in GetChildWindowsByClassName(foundHwnd, winClass))
                    {
                        completeSearch.Add(foundChild);
                    }
                }
                
                if (completeSearch.Count == 0)
                {
                    // No windows found in the entire path - bail out now.
                    var searchTerm = string.Join(",", foundWindows.Select(handle => handle.ToString("X")));
                    Utils.TraceVerbose(
                        $"Unable to find any child windows of class '{winClass}' for windows {searchTerm}. " +
                        $"Top-level search window {parentWindow.ToInt64():X}, class chain {string.Join(",", classes)}");
                    break;
                }

                foundWindows.Clear(); // re-run search for any subsequent window
                foundWindows.AddRange(completeSearch);
            }

            return foundWindows;
        }

        /// <summary>
        /// Each FindWindowEx call continues after lastFound among the direct children of
        /// parentWindow. The loop ends on a zero handle or on a handle seen before, so it cannot
        /// cycle.
        /// </summary>
        private static IEnumerable<IntPtr> GetChildWindowsByClassName(IntPtr parentWindow, string className)
        {
            var found = new HashSet<IntPtr>();
            var lastFound = IntPtr.Zero;
            while (true)
            {
                var child = NativeMethods.FindWindowEx(parentWindow, lastFound, className, null);
                if (child == IntPtr.Zero || !found.Add(child)) break;
                yield return child;
                lastFound = child;
            }
        }
    }
}
