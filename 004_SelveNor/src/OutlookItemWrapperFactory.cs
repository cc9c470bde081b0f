/*
 * Builds late-bound wrappers around Outlook COM items. From an inspector or explorer context it
 * accepts only unsent mail and meeting items. Context lookup picks an inspector wrapper, or an
 * explorer inline-response wrapper when inline responses are supported or no host info has been
 * given. It then wraps the current item with auto release and releases any item it rejects.
 * Wrappers auto-save COM properties unless AutoSaveCOMProperties is set to false.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using SelveNor.OutlookModel;

namespace SelveNor
{
    namespace ItemContainers
    {
        /// <summary>
        /// LateBinding COM API access implementation for <see cref="IOutlookItemWrapperFactory"/>.
        /// </summary>
        internal class OutlookItemWrapperFactory : IOutlookItemWrapperFactory
        {
            /// <summary>
            /// Null until Connect is called; a null value is treated as inline responses being
            /// supported.
            /// </summary>
            private IHostInfo _hostInfo;

            public OutlookItemWrapperFactory()
            {
                // nothing to do
            }

            public void Connect(IHostInfo hostInfo)
            {
                _hostInfo = hostInfo;
            }

            public bool? AutoSaveCOMProperties { get; set; }

            /// <summary>
            /// A null item gives a null wrapper. An unset AutoSaveCOMProperties means true.
            /// </summary>
            private IOutlookItemWrapper Wrap(object currentItem, bool autoRelease)
            {
                if (currentItem != null)
                {
                    return new LateBindingOutlookItemWrapper(currentItem, autoRelease, AutoSaveCOMProperties ?? true);
                }
                return null;
            }

            // autoRelease is optional: the one-argument calls wrap an item their caller keeps
            public IOutlookItemWrapper WrapOutlookComObject(object comObject, bool autoRelease = false)
            {
                return Wrap(comObject, autoRelease);
            }

            /// <summary>
            /// The wrapper takes ownership of a supported item: currentItem is nulled so the
            /// finally block does not release it. An unsupported item is released, and the method
            /// returns null.
            /// </summary>
            public IOutlookItemWrapper WrapFromContext(IOutlookItemContext itemContext)
            {
                var currentItem = itemContext.GetCurrentItem();
                try
                {
                    if (IsComObjectSupported(currentItem))
                    {
                        var result = Wrap(currentItem, true);
                        currentItem = null;
                        return result;
                    }
                }
                finally
                {
                    OutlookComHelper.ReleaseComObject(currentItem);
                }
                return null;
            }

            /// <summary>
            /// Tri-state result: null when the object is not a mail item, so the next check
            /// decides; true only when it has not been sent. A COMException on reading Sent counts
            /// as unsupported.
            /// </summary>
            private static bool? IsSupportedMailItem(object comObject)
            {
                var mailItem = comObject as _MailItem;
                if (mailItem != null)
                {
                    try
                    {
                        return !mailItem.Sent;
                    }
                    // there are various invalid messages (i.e. failed to expand distribution list) which throw
                    catch (COMException)
                    {
                        return false;
                    }
                }
                return null;
            }

            /// <summary>
            /// Same tri-state rule as the mail check, applied to meeting items.
            /// </summary>
            private static bool? IsSupportedMeetingItem(object comObject)
            {
                var meetingItem = comObject as _MeetingItem;
                if (meetingItem != null)
                {
                    try
                    {
                        return !meetingItem.Sent;
                    }
                    // there are various invalid messages (i.e. failed to expand distribution list) which throw
                    catch (COMException)
                    {
                        return false;
                    }
                }
                return null;
            }

            /// <summary>
            /// Checked in this order; the first non-null answer wins.
            /// </summary>
            private static IEnumerable<Func<object, bool?>> SupportedItemChecks
            {
                get
                {
                    yield return IsSupportedMailItem;
                    yield return IsSupportedMeetingItem;
                }
            }

            /// <summary>
            /// For example, a sent mail item gets false from the mail check and returns at once,
            /// without running the meeting check. An object that neither check recognises gives
            /// false.
            /// </summary>
            public bool IsComObjectSupported(object comObject)
            {
                foreach (var func in SupportedItemChecks)
                {
                    var result = func(comObject);
                    if (result != null)
                    {
                        return result.Value;
                    }
                }
                return false;
            }

            /// <summary>
            /// The Inspector flag is tried first. If the context object is not of the type its flag
            /// expects, the method falls through to the next case and ends with null.
            /// </summary>
            public IOutlookItemWrapper WrapFromContext(object context, OutlookItemContext itemContext)
            {
                if (itemContext.HasFlag(OutlookItemContext.Inspector))
                {
                    var inspector = context as _Inspector;
                    if (inspector != null)
                    {
                        return WrapFromContext(new InspectorContextWrapper(inspector));
                    }
                }
                if (_hostInfo == null || _hostInfo.InlineResponseSupported)
                {
                    if (itemContext.HasFlag(OutlookItemContext.Explorer))
                    {
                        var explorer = context as _Explorer;
                        if (explorer != null)
                        {
                            return WrapFromContext(new InlineResponseContextWrapper(explorer));
                        }
                    }
                }
                return null;
            }
        }
    }
}
