/*
 * Clones a template Outlook ribbon group into further groups and answers the ribbon callbacks of
 * the template and of every clone from the preferences of the current Outlook item. The
 * constructor registers the template. Each AddGroup call runs a DuplicationWorker that walks the
 * template's controls recursively, builds a matching copy of each recognised control, attaches
 * event handlers and records the copy in a per-control map of group data. During the first
 * AddGroup call the template's own controls are hooked as well, after which ModelEventsHooked
 * turns true. Property callbacks read item values through ActiveItemProcessor and click callbacks
 * update them, each inside RibbonUtils.ExecuteAndNotify so an error becomes a user notification.
 * Checkboxes and the security gallery of one group are paired so a click can invalidate its
 * siblings.
 */
using AddinExpress.MSO;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.Wcf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SelveNor.OfficeRibbon
{
    internal sealed class RibbonStructureHandler : IDisposable
    {
        /// <summary>
        /// Template group whose Controls collection is the source of every AddGroup copy.
        /// </summary>
        private readonly ADXRibbonGroup _modelGroup;
        /// <summary>
        /// Passed to every new control constructor in DuplicationWorker, so each copy is created
        /// inside this container.
        /// </summary>
        private readonly IContainer _container;
        private readonly RibbonLocalizationHelper _ribbonLocalizationHelper;

        /// <summary>
        /// The converter also stores the RibbonStructureLogic, so the RibbonStructureLogic property
        /// throws if a null converter is given here.
        /// </summary>
        public RibbonStructureHandler(IContainer container,
            RibbonLocalizationHelper ribbonLocalizationHelper,
            RibbonMenuSecureOptionIndexConverter secureOptionIndexConverter,
            ADXRibbonGroup modelGroup,
            OutlookItemContext itemContext)
        {
            _container = container;
            _modelGroup = modelGroup;
            _ribbonLocalizationHelper = ribbonLocalizationHelper;
            tabSendRibbonOptionConverter = secureOptionIndexConverter;

            // The template group gets an empty InnerId; only its ItemContext is read later, by
            // GetItemContext and when the template's drop-downs are hooked.
            _modelGroupData = new GroupData
            {
                InnerId = "",
                ItemContext = itemContext
            };
            // HookGroup also records the template as a copy of itself and adds it to hookedGroups,
            // so GetCopiesOf(_modelGroup) includes the template and InvalidateAction refreshes the
            // template's top-level controls too.
            HookGroup(modelGroup, _modelGroupData);
        }

        private RibbonLocalizationHelper RibbonLocalizationHelper => _ribbonLocalizationHelper;

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key, so each control, and
        /// therefore each group passed to AddGroup, can be registered only once.
        /// </summary>
        private void RegisterHook(IADXRibbonComponent control, GroupData data)
        {
            hookedControls.Add(control, data);
        }

        /// <summary>
        /// Per-group settings: InnerId is spliced into the Id of every control copied into the
        /// group, and ItemContext is the Outlook item context passed to ActiveItemProcessor for
        /// callbacks from that group's controls.
        /// </summary>
        private class GroupData
        {
            public string InnerId { get; set; }
            public OutlookItemContext ItemContext { get; set; }
        }

        /// <summary>
        /// All four steps are needed: the data registration feeds GetItemContext, the copy-cache
        /// entry lists the group as a copy of the template, the PropertyChanging handler drives
        /// group visibility, and hookedGroups feeds InvalidateAction.
        /// </summary>
        private void HookGroup(ADXRibbonGroup group, GroupData innerData)
        {
            RegisterHook(group, innerData);
            AddCopyOf(_modelGroup, group);
            group.PropertyChanging += Group_PropertyChanging;
            hookedGroups.Add(group);
        }

        /// <summary>
        /// Reads and writes through to the converter's Logic, so the handler and the converter
        /// share one logic instance; while it is null, ActiveItemProcessor is null as well.
        /// </summary>
        [DependencyInjection]
        public IRibbonStructureLogic RibbonStructureLogic
        {
            get => tabSendRibbonOptionConverter.Logic;
            set => tabSendRibbonOptionConverter.Logic = value;
        }

        private ActiveItemProcessor ActiveItemProcessor => RibbonStructureLogic?.ActiveItemProcessor;
        /// <summary>
        /// Maps every hooked control (groups, copies and, from the first AddGroup on, template
        /// controls) to its GroupData; controls missing from it fall back to
        /// OutlookItemContext.Either in GetItemContext.
        /// </summary>
        private Dictionary<IADXRibbonComponent, GroupData> hookedControls = new Dictionary<IADXRibbonComponent, GroupData>();

        /// <summary>
        /// Gate used by most callbacks: without an ActiveItemProcessor they leave e.Value as the
        /// ribbon supplied it, or skip the update.
        /// </summary>
        private bool OkToProcessRibbonCallback()
        {
            if (this.ActiveItemProcessor != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The cast holds because only HookGroup attaches this handler, and it does so only to
        /// groups.
        /// </summary>
        private void Group_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleGroupPropertyChanging((ADXRibbonGroup)sender, e), nameof(Group_PropertyChanging));
        }

        /// <summary>
        /// Only Visible is answered: the group shows when the current item, wrapped for this
        /// group's item context, exists and reports IsSupported. A null wrapper gives false; the
        /// using block disposes a non-null wrapper after the check and, as C# using does, skips
        /// disposal for null.
        /// </summary>
        private void HandleGroupPropertyChanging(ADXRibbonGroup group, ADXRibbonPropertyChangingEventArgs e)
        {
            if (e.PropertyType == ADXRibbonControlPropertyType.Visible && OkToProcessRibbonCallback())
            {
                using (var wrapper = ActiveItemProcessor.ItemWrapperFactory.WrapFromContext(e.Context, GetItemContext(group)))
                {
                    e.Value = wrapper != null && wrapper.IsSupported;
                }
            }
        }

        /// <summary>
        /// Template group plus each group passed to AddGroup; InvalidateAction walks these to
        /// refresh their top-level controls.
        /// </summary>
        private readonly HashSet<ADXRibbonGroup> hookedGroups = new HashSet<ADXRibbonGroup>();

        /// <summary>
        /// Each call must receive a group not seen before, since RegisterHook throws on a
        /// duplicate. The first call also hooks the template's controls, because ModelEventsHooked
        /// is still false while CopyChildren runs, and then closes the template builder so that
        /// later calls hook only the new copies.
        /// </summary>
        public void AddGroup(ADXRibbonGroup ribbonGroup, string innerId, OutlookItemContext itemContext)
        {
            var groupData = new GroupData()
            {
                InnerId = innerId,
                ItemContext = itemContext
            };
            HookGroup(ribbonGroup, groupData);

            // The worker carries this group's data and Ribbons value to every copy it creates,
            // nested children included.
            var worker = new DuplicationWorker(this, groupData, ribbonGroup.Ribbons);

            // Tell controls that they should dupe their children
            // the DuplicationWorker will do this recursively.
            worker.CopyChildren(_modelGroup.Controls, ribbonGroup.Controls);

            // Hook up callbacks between pairs of elements
            if (modelBuilder != null)
            {
                // Pairing must happen before modelBuilder is set to null; the assignment that
                // follows is what turns ModelEventsHooked true.
                CompletePairing(modelBuilder);
                modelBuilder = null;
            }
            // currentBuilder collected the checkboxes and gallery copied into this group; after
            // pairing, a fresh builder replaces it so the next AddGroup call cannot overwrite
            // these entries.
            CompletePairing(currentBuilder);
            currentBuilder = new RibbonBuilderGroup();
        }

        /// <summary>
        /// Holds the paired controls of one group; a checkbox click finds its builder through
        /// buildersByCheckbox to invalidate siblings whose state depends on the same item
        /// preferences.
        /// </summary>
        private class RibbonBuilderGroup
        {
            public ADXRibbonCheckBox RequireAuthentication { get; set; }
            public ADXRibbonCheckBox PrivateMessage { get; set; }
            public ADXRibbonGallery SecuritySelector { get; set; }
        }

        /// <summary>
        /// Records, for every template control, the controls copied from it, including the template
        /// group listed as a copy of itself.
        /// </summary>
        private readonly CopyCache copyCache = new CopyCache();

        private void AddCopyOf(ADXRibbonCustomControl control, ADXRibbonCustomControl newCopy)
        {
            copyCache.AddCopyOf(control, newCopy);
        }

        /// <summary>
        /// Yields nothing for a control with no recorded copies.
        /// </summary>
        public IEnumerable<ADXRibbonCustomControl> GetCopiesOf(ADXRibbonCustomControl control)
        {
            return copyCache.GetCopiesOf(control);
        }

        private class CopyCache
        {
            private Dictionary<ADXRibbonCustomControl, HashSet<ADXRibbonCustomControl>> copiesOf = new Dictionary<ADXRibbonCustomControl, HashSet<ADXRibbonCustomControl>>();

            /// <summary>
            /// Lazy iterator: the set is read when the sequence is enumerated, not when this is
            /// called, so adding a copy of the same control during enumeration makes HashSet throw
            /// InvalidOperationException.
            /// </summary>
            public IEnumerable<ADXRibbonCustomControl> GetCopiesOf(ADXRibbonCustomControl control)
            {
                if (copiesOf.ContainsKey(control))
                {
                    foreach (var x in copiesOf[control])
                    {
                        yield return x;
                    }
                }
            }

            /// <summary>
            /// Creates the set on first use; adding the same copy twice leaves one entry because
            /// HashSet ignores duplicates.
            /// </summary>
            public void AddCopyOf(ADXRibbonCustomControl control, ADXRibbonCustomControl newCopy)
            {
                HashSet<ADXRibbonCustomControl> copies;
                if (!copiesOf.ContainsKey(control))
                {
                    copies = new HashSet<ADXRibbonCustomControl>();
                    copiesOf.Add(control, copies);
                }
                else
                {
                    copies = copiesOf[control];
                }
                copies.Add(newCopy);
            }
        }

        /// <summary>
        /// Combo controllers created by HookDropDown; this handler owns them and disposes them in
        /// Dispose.
        /// </summary>
        private readonly HashSet<IDisposable> disposables = new HashSet<IDisposable>();

        /// <summary>
        /// The factory runs before the try, so if the factory itself throws, the exception
        /// propagates and there is nothing to dispose.
        /// </summary>
        private void AddDisposable(Func<IDisposable> disposableFactory)
        {
            // If the call to Add() below fails, any object
            // returned by the factory must be disposed.
            IDisposable disposable = disposableFactory();
            try
            {
                disposables.Add(disposable);
            }
            catch
            {
                disposable?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Disposes only the controllers gathered through AddDisposable; clearing the set makes a
        /// second call do nothing further.
        /// </summary>
        public void Dispose()
        {
            foreach (var disposable in disposables)
            {
                disposable.Dispose();
            }
            disposables.Clear();
        }

        /// <summary>
        /// A value of 1 gives the singular ExpiresInOneDay text; any other value, e.g. 7, is
        /// formatted into ExpiresInDays.
        /// </summary>
        private string GetDaysExpirationCaption(int value)
        {
            if (value == 1)
            {
                return RibbonLocalizationHelper.ExpiresInOneDay;
            }
            return RibbonUtils.Format(RibbonLocalizationHelper.ExpiresInDays, value);
        }

        /// <summary>
        /// Zero or negative means no limit; otherwise the count gets group separators in the
        /// current culture, e.g. 1500 becomes 1,500 under en-US.
        /// </summary>
        private string GetDownloadsAvailableCaption(int itemValue)
        {
            if (itemValue <= 0)
            {
                return RibbonLocalizationHelper.NoLimit;
            }
            return itemValue.ToString("#,##0", CultureInfo.CurrentCulture);
        }

        private static class RibbonUtils
        {
            public static string Format(string format, object value)
            {
                return Utils.Format(format, value);
            }

            /// <summary>
            /// Runs the callback inside a verbose log scope named after the caller. An exception
            /// returned by Utils.ExecuteAndReturnError is not rethrown; its message is shown as an
            /// error notification through a WcfHelper created for that failure, and the
            /// notification attempt itself runs inside Utils.ExecuteAndLogError.
            /// </summary>
            public static void ExecuteAndNotify(Action a, [CallerMemberName] string callerMemberName = "")
            {
                using (Utils.VerboseActionLogger(FormattableStringFactory.Create("{0}", callerMemberName)))
                {
                    var exception = Utils.ExecuteAndReturnError(a);
                    if (exception != null)
                    {
                        Utils.ExecuteAndLogError(() =>
                        {
                            using (var wcf = ClassFactory.Instance.CreatePolicy<WcfHelper>())
                            {
                                wcf.ExecuteAction(s => s.DisplayNotification(null, NotificationIcon.Error, exception.Message));
                            }
                        });
                    }
                }
            }

            /// <summary>
            /// Returns defaultValue when f fails before assigning; AutoUploadFromContext, for
            /// example, passes null, so a failed read yields null and the auto-upload gallery then
            /// shows index 0.
            /// </summary>
            public static T ExecuteAndNotify<T>(Func<T> f, T defaultValue, [CallerMemberName] string callerMemberName = "")
            {
                T value = defaultValue;
                ExecuteAndNotify(() =>
                {
                    value = f();
                }, callerMemberName);
                return value;
            }
        }

        /// <summary>
        /// Maps between gallery item indexes and SecureOption values and also stores the
        /// RibbonStructureLogic.
        /// </summary>
        private readonly RibbonMenuSecureOptionIndexConverter tabSendRibbonOptionConverter;
        /// <summary>
        /// Lives on the handler rather than the worker, so ids generated for source ids without an
        /// underscore stay unique across groups: counter000, counter001 and so on.
        /// </summary>
        private int idCounter;

        /// <summary>
        /// Data for the template group; the template's controls are registered with it during the
        /// first AddGroup.
        /// </summary>
        private readonly GroupData _modelGroupData;

        /// <summary>
        /// One worker per AddGroup call; it copies controls into the target group recursively and,
        /// while the template is not yet hooked, also hooks each template control it visits.
        /// </summary>
        private class DuplicationWorker
        {
            private readonly RibbonStructureHandler _parent;
            private readonly GroupData _groupData;
            private readonly ADXRibbons _ribbons;
            public DuplicationWorker(RibbonStructureHandler parent, GroupData groupData, ADXRibbons ribbons)
            {
                _parent = parent;
                _groupData = groupData;
                _ribbons = ribbons;
            }

            /// <summary>
            /// Splices the group InnerId in before the last underscore-separated part so that the
            /// suffix, which CreateDuplicate matches with EndsWith, survives: tab_SecuritySelector
            /// with InnerId Mail becomes tab_Mail_SecuritySelector. An id with no underscore gets a
            /// counter prefix instead, e.g. button1 becomes counter000_Mail_button1; a null id is
            /// treated as empty.
            /// </summary>
            string CreateInnerId(string sourceId)
            {
                var parts = (sourceId ?? "").Split('_');

                var groupName = _groupData.InnerId;

                if (parts.Length > 1)
                {
                    var partsList = parts.ToList();
                    partsList.Insert(parts.Length - 1, groupName);
                    return string.Join("_", partsList);
                }
                else
                {
                    return string.Join("_", "counter" + _parent.idCounter++.ToString("000", CultureInfo.InvariantCulture), groupName, sourceId);
                }
            }

            /// <summary>
            /// The foreach casts each element to ADXRibbonCustomControl. Controls for which
            /// CreateDuplicate returns null (unrecognised types, or galleries, checkboxes and
            /// drop-downs whose Id lacks a known suffix) are skipped together with their children.
            /// </summary>
            public void CopyChildren(ADXRibbonControlCollection copyFrom, ADXRibbonControlCollection copyTo)
            {
                foreach (ADXRibbonCustomControl source in copyFrom)
                {
                    // CreateDuplicate also attaches the event handlers to the copy and, until the
                    // first AddGroup finishes, to the source.
                    var dupOfSource = CreateDuplicate(source);
                    if (dupOfSource is ADXRibbonCustomControl custom)
                    {
                        // Add returns the control placed in the collection; that returned
                        // instance, not custom, is the one registered and configured below.
                        var dupOfSourceAsCustom = copyTo.Add(custom);
                        if (dupOfSourceAsCustom is IADXRibbonComponent ribbonComponent)
                        {
                            _parent.AddCopyOf(source, dupOfSourceAsCustom);

                            _parent.RegisterHook(dupOfSourceAsCustom, _groupData);
                            // Template controls are registered only during the first AddGroup;
                            // registering them again in a later call would hit a duplicate key in
                            // hookedControls.
                            if (!ModelEventsHooked)
                            {
                                _parent.RegisterHook(source, _parent._modelGroupData);
                            }

                            IADXRibbonComponent comp = source;
                            // Appearance and selection state are copied from the template; only
                            // the Id is rewritten per group, so copies in different groups do not
                            // share an Id.
                            ribbonComponent.Ribbons = _ribbons;
                            ribbonComponent.ImageMso = comp.ImageMso;
                            ribbonComponent.ImageList = comp.ImageList;
                            ribbonComponent.Image = comp.Image;
                            ribbonComponent.Id = CreateInnerId(comp.Id);
                            ribbonComponent.Caption = comp.Caption;
                            ribbonComponent.Visible = comp.Visible;
                            ribbonComponent.Enabled = comp.Enabled;
                            ribbonComponent.Glyph = comp.Glyph;
                            ribbonComponent.Size = comp.Size;
                            ribbonComponent.SelectedItemIndex = comp.SelectedItemIndex;
                            ribbonComponent.SelectedItemId = comp.SelectedItemId;

                            if (comp.Controls != null)
                            {
                                CopyChildren(comp.Controls, ribbonComponent.Controls);
                            }
                            // Drop-down copies already received their items in their initializer,
                            // so the Items.Count check keeps those items from being copied twice.
                            if (comp.Items != null && ribbonComponent.Items.Count == 0)
                            {
                                CopyChildren(comp.Items, ribbonComponent.Items);
                            }
                            if (comp.BottomItems != null)
                            {
                                CopyChildren(comp.BottomItems, ribbonComponent.BottomItems);
                            }
                            if (comp.TopItems != null)
                            {
                                CopyChildren(comp.TopItems, ribbonComponent.TopItems);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Item context of the target group, used when the copied drop-downs' controllers are
            /// created.
            /// </summary>
            private OutlookItemContext ItemContext => _groupData.ItemContext;

            /// <summary>
            /// Creates the combo model for the mode and wraps dropDown in an
            /// AdxRibbonComboController that the handler disposes later; its invalidate callback
            /// refreshes the drop-down and every top-level control of all hooked groups. Any other
            /// mode creates nothing and returns null; callers ignore the result.
            /// </summary>
            private ADXRibbonDropDown HookDropDown(ADXRibbonDropDown dropDown, DropDownMode mode, OutlookItemContext itemContext)
            {
                switch (mode)
                {
                    case DropDownMode.DownloadsCount:
                        DownloadsAvailableCombo downloadsAvailable;
                        ClassFactory.Create(out downloadsAvailable);
                        _parent.AddDisposable(() => new AdxRibbonComboController(
                            dropDown,
                            downloadsAvailable,
                            itemContext,
                            _parent.GetDownloadsAvailableCaption,
                            _parent.ExtendedControlIsHidden,
                            () => _parent.InvalidateAction(dropDown),
                            () => ButtonCaptions.LabelNumberOfDownloadsShort
                        ));
                        return dropDown;
                    case DropDownMode.ExpiresIn:
                        DaysExpirationCombo daysExpirationCombo;
                        ClassFactory.Create(out daysExpirationCombo);
                        _parent.AddDisposable(() => new AdxRibbonComboController(
                            dropDown,
                            daysExpirationCombo,
                            itemContext,
                            _parent.GetDaysExpirationCaption,
                            _parent.ExtendedControlIsHidden,
                            () => _parent.InvalidateAction(dropDown),
                            () => ButtonCaptions.LabelFilesExpire
                        ));
                        return dropDown;
                    default:
                        return null;
                }
            }

            /// <summary>
            /// True once the first AddGroup has finished; until then each CreateDuplicate also
            /// hooks the template control it copies.
            /// </summary>
            private bool ModelEventsHooked => _parent.ModelEventsHooked;
            private IContainer Container => _parent._container;
            /// <summary>
            /// Split buttons, buttons and dialog box launchers all forward clicks to
            /// ConfigurableButtonClick; the template is hooked once and every copy is hooked in its
            /// initializer.
            /// </summary>
            private ADXRibbonSplitButton CreateDuplicate(ADXRibbonSplitButton splitButton)
            {
                if (!ModelEventsHooked)
                {
                    _parent.HookButton(splitButton);
                }
                return Utils.ExecuteInitialize(() => new ADXRibbonSplitButton(Container), b => _parent.HookButton(b));
            }

            /// <summary>
            /// The mode comes from the case-insensitive Id suffix, and a gallery with neither
            /// suffix is not copied. The template gallery is hooked with isModel true so it fills
            /// the template builder, the copy with false so it fills the current group's builder;
            /// Rows and Columns are copied before the copy is hooked.
            /// </summary>
            private ADXRibbonGallery CreateDuplicate(ADXRibbonGallery gallery)
            {
                GalleryMode mode;
                if (gallery.Id.EndsWith("_SecuritySelector", StringComparison.OrdinalIgnoreCase))
                {
                    mode = GalleryMode.SecuritySelector;
                }
                else if (gallery.Id.EndsWith("_AutoUploadSelector", StringComparison.OrdinalIgnoreCase))
                {
                    mode = GalleryMode.AutoUploadSelector;
                }
                else
                {
                    mode = GalleryMode.Unknown;
                    return null;
                }

                if (!ModelEventsHooked)
                {
                    _parent.HookGallery(gallery, mode, true);
                }

                return Utils.ExecuteInitialize(() => new ADXRibbonGallery(Container), g =>
                {
                    g.Rows = gallery.Rows;
                    g.Columns = gallery.Columns;
                    _parent.HookGallery(g, mode, false);
                });
            }

            /// <summary>
            /// Only checkboxes with a recognised suffix are copied and hooked; the builder slot
            /// they fill is how a click later finds the sibling controls to invalidate.
            /// </summary>
            private ADXRibbonCheckBox CreateDuplicate(ADXRibbonCheckBox checkbox)
            {
                CheckboxMode mode;
                if (checkbox.Id.EndsWith("_PrivateMessageSelector", StringComparison.OrdinalIgnoreCase))
                {
                    mode = CheckboxMode.PrivateMessageSelector;
                }
                else if (checkbox.Id.EndsWith("_RequireAuthenticationSelector", StringComparison.OrdinalIgnoreCase))
                {
                    mode = CheckboxMode.RequireAuthenticationSelector;
                }
                else
                {
                    return null;
                }

                if (!ModelEventsHooked)
                {
                    _parent.HookCheckbox(checkbox, mode, true);
                }

                return Utils.ExecuteInitialize(() => new ADXRibbonCheckBox(Container), c => _parent.HookCheckbox(c, mode, false));
            }

            private ADXRibbonButton CreateDuplicate(ADXRibbonButton button)
            {
                if (!ModelEventsHooked)
                {
                    _parent.HookButton(button);
                }
                return Utils.ExecuteInitialize(() => new ADXRibbonButton(Container), b => _parent.HookButton(b));
            }

            private ADXRibbonDialogBoxLauncher CreateDuplicate(ADXRibbonDialogBoxLauncher dialogLauncher)
            {
                if (!ModelEventsHooked)
                {
                    _parent.HookButton(dialogLauncher);
                }
                return Utils.ExecuteInitialize(() => new ADXRibbonDialogBoxLauncher(Container), b => _parent.HookButton(b));
            }

            /// <summary>
            /// Drop-downs also need a known suffix. The template is hooked with the template
            /// group's item context and each copy with the target group's; the copy's items are
            /// duplicated in the initializer, before its controller is created.
            /// </summary>
            private ADXRibbonDropDown CreateDuplicate(ADXRibbonDropDown dropDown)
            {
                DropDownMode mode;
                if (dropDown.Id.EndsWith("_DownloadsCount", StringComparison.OrdinalIgnoreCase))
                {
                    mode = DropDownMode.DownloadsCount;
                }
                else if (dropDown.Id.EndsWith("_ExpiresIn", StringComparison.OrdinalIgnoreCase))
                {
                    mode = DropDownMode.ExpiresIn;
                }
                else
                {
                    return null;
                }

                if (!ModelEventsHooked)
                {
                    HookDropDown(dropDown, mode, _parent._modelGroupData.ItemContext);
                }

                return Utils.ExecuteInitialize(() => new ADXRibbonDropDown(Container), newDropDown =>
                {
                    CopyChildren(dropDown.Items, newDropDown.Items);
                    HookDropDown(newDropDown, mode, ItemContext);
                });
            }

            /// <summary>
            /// Dispatches on the runtime type in the order written, so the first matching test
            /// wins. Menus, boxes and plain items get no event hooks: a menu keeps its ItemSize and
            /// a box its BoxStyle. Any other type returns null and is left out of the copy.
            /// </summary>
            private ADXRibbonCustomControl CreateDuplicate(ADXRibbonCustomControl control)
            {
                if (control is ADXRibbonSplitButton)
                {
                    return CreateDuplicate((ADXRibbonSplitButton)control);
                }
                if (control is ADXRibbonMenu menu)
                {
                    return Utils.ExecuteInitialize(() => new ADXRibbonMenu(Container), m => m.ItemSize = menu.ItemSize);
                }
                if (control is ADXRibbonGallery gallery)
                {
                    return CreateDuplicate(gallery);
                }
                if (control is ADXRibbonBox box)
                {
                    return Utils.ExecuteInitialize(() => new ADXRibbonBox(Container), c => c.BoxStyle = box.BoxStyle);
                }
                if (control is ADXRibbonCheckBox checkbox)
                {
                    return CreateDuplicate(checkbox);
                }
                if (control is ADXRibbonButton button)
                {
                    return CreateDuplicate(button);
                }
                if (control is ADXRibbonDialogBoxLauncher dialogLauncher)
                {
                    return CreateDuplicate(dialogLauncher);
                }
                if (control is ADXRibbonItem)
                {
                    return new ADXRibbonItem(Container);
                }
                if (control is ADXRibbonDropDown dropDown)
                {
                    return CreateDuplicate(dropDown);
                }

                return null;
            }
        }

        /// <summary>
        /// Selects which click and property handlers HookCheckbox attaches and which builder slot
        /// the checkbox fills.
        /// </summary>
        private enum CheckboxMode
        {
            Unknown,
            RequireAuthenticationSelector,
            PrivateMessageSelector,
        }

        /// <summary>
        /// Selects which combo model and caption function HookDropDown attaches.
        /// </summary>
        private enum DropDownMode
        {
            Unknown,
            DownloadsCount,
            ExpiresIn,
        }

        /// <summary>
        /// Unknown is set for a gallery with no recognised suffix, just before CreateDuplicate
        /// returns null.
        /// </summary>
        private enum GalleryMode
        {
            Unknown,
            SecuritySelector,
            AutoUploadSelector,
        }

        /// <summary>
        /// Raised for clicks on the template and copied buttons, split buttons and dialog box
        /// launchers, with the clicked control as sender.
        /// </summary>
        public event ADXRibbonOnAction_EventHandler ConfigurableButtonClick;

        /// <summary>
        /// Filled by CompletePairing; maps each paired checkbox to the builder of its own group.
        /// </summary>
        private Dictionary<ADXRibbonCheckBox, RibbonBuilderGroup> buildersByCheckbox = new Dictionary<ADXRibbonCheckBox, RibbonBuilderGroup>();
        /// <summary>
        /// Collects the template's paired controls during the first AddGroup and is null
        /// afterwards.
        /// </summary>
        private RibbonBuilderGroup modelBuilder = new RibbonBuilderGroup();
        private RibbonBuilderGroup currentBuilder = new RibbonBuilderGroup();

        /// <summary>
        /// modelBuilder becomes null at the end of the first AddGroup, so this is false before that
        /// call and while its copying runs.
        /// </summary>
        public bool ModelEventsHooked => modelBuilder == null;

        /// <summary>
        /// Returns null for a checkbox that was never paired, which is why the click handlers use
        /// null-conditional calls.
        /// </summary>
        private RibbonBuilderGroup GetRibbonBuilder(ADXRibbonCheckBox cb)
        {
            return buildersByCheckbox.ContainsKey(cb) ? buildersByCheckbox[cb] : null;
        }

        /// <summary>
        /// Only checkboxes become keys; the gallery slot is reached as a value through either
        /// checkbox, and null slots add no entries.
        /// </summary>
        private void CompletePairing(RibbonBuilderGroup group)
        {
            var checkbox = group.RequireAuthentication;
            if (checkbox != null)
            {
                buildersByCheckbox[checkbox] = group;
            }
            checkbox = group.PrivateMessage;
            if (checkbox != null)
            {
                buildersByCheckbox[checkbox] = group;
            }
        }

        /// <summary>
        /// Once the template is hooked, modelBuilder is null, so a call with isModel true records
        /// nothing.
        /// </summary>
        private void HookOnBuilder(bool isModel, Action<RibbonBuilderGroup> a)
        {
            var builder = isModel ? modelBuilder : currentBuilder;
            if (builder != null)
            {
                a(builder);
            }
        }

        /// <summary>
        /// Any other mode attaches nothing and records nothing.
        /// </summary>
        private void HookCheckbox(ADXRibbonCheckBox checkbox, CheckboxMode mode, bool isModel)
        {
            switch (mode)
            {
                case CheckboxMode.RequireAuthenticationSelector:
                    checkbox.PropertyChanging += RequireAuthentication_PropertyChanging;
                    checkbox.OnClick += RequireAuthentication_OnClick;
                    HookOnBuilder(isModel, g => g.RequireAuthentication = checkbox);
                    break;
                case CheckboxMode.PrivateMessageSelector:
                    checkbox.PropertyChanging += PrivateMessage_PropertyChanging;
                    checkbox.OnClick += PrivateMessage_OnClick;
                    HookOnBuilder(isModel, g => g.PrivateMessage = checkbox);
                    break;
            }
        }

        /// <summary>
        /// Only the security selector is recorded in the builder; the auto-upload gallery takes
        /// part in no pairing.
        /// </summary>
        private void HookGallery(ADXRibbonGallery gallery, GalleryMode mode, bool isModel)
        {
            switch (mode)
            {
                case GalleryMode.SecuritySelector:
                    gallery.PropertyChanging += GallerySecuritySelector_PropertyChanging;
                    gallery.ItemPropertyChanging += GallerySecuritySelector_ItemPropertyChanging;
                    gallery.OnAction += GallerySecuritySelector_OnAction;
                    HookOnBuilder(isModel, g => g.SecuritySelector = gallery);
                    break;
                case GalleryMode.AutoUploadSelector:
                    gallery.PropertyChanging += AutoUploadSelector_PropertyChanging;
                    gallery.ItemPropertyChanging += AutoUploadSelector_ItemPropertyChanging;
                    gallery.OnAction += AutoUploadSelector_OnAction;
                    break;
            }
        }

        private void HookButton(ADXRibbonSplitButton button)
        {
            button.OnClick += Button_OnClick;
        }

        private void HookButton(ADXRibbonDialogBoxLauncher button)
        {
            button.OnAction += Button_OnClick;
        }

        private void HookButton(ADXRibbonButton button)
        {
            button.OnClick += Button_OnClick;
        }

        /// <summary>
        /// Passes the click through unchanged to subscribers.
        /// </summary>
        private void Button_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            ConfigurableButtonClick?.Invoke(sender, control, pressed);
        }

        public RibbonMenuSecureOptionIndexConverter TabSendRibbonOptionConverter => tabSendRibbonOptionConverter;

        private void GallerySecuritySelector_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleGallerySecuritySelectorPropertyChanging((ADXRibbonGallery)sender, e), nameof(GallerySecuritySelector_PropertyChanging));
        }

        /// <summary>
        /// For Caption, when the converter yields no option for the index, the gallery's own item
        /// caption is used if the index lies in 0..Items.Count-1; otherwise e.Value is left alone.
        /// </summary>
        private void HandleGallerySecuritySelectorPropertyChanging(ADXRibbonGallery gallery, ADXRibbonPropertyChangingEventArgs e)
        {
            var itemContext = GetItemContext(gallery);

            switch (e.PropertyType)
            {
                case ADXRibbonControlPropertyType.Caption:
                    int selectedItemIndex = gallery.SelectedItemIndex;
                    if (OkToProcessRibbonCallback())
                    {
                        var selectedSecureOption = ActiveItemProcessor.GetCurrentItemValue(e.Context, itemContext, p => p.SelectedSecureOption);
                        // Get index of the menu item for which caption we should return.
                        // Use already selected menu item index as fall back (null dependency).
                        selectedItemIndex = tabSendRibbonOptionConverter.PickIndex(selectedSecureOption) ?? selectedItemIndex;
                    }

                    // Return caption of selected option.
                    SecureOption? currentOption = tabSendRibbonOptionConverter.PickOption(selectedItemIndex);
                    if (currentOption != null)
                    {
                        e.Value = GetCaption(currentOption.Value);
                    }
                    else if (selectedItemIndex >= 0 && gallery.Items.Count > selectedItemIndex)
                    {
                        var item = gallery.Items[selectedItemIndex];
                        e.Value = item.AsRibbonItem.Caption;
                    }
                    break;
                // Enabled only when the logic allows changing secure options and the current item
                // either has not selected Anyone or is in private message mode; the same
                // expression drives the RequireAuthentication checkbox's Pressed state.
                case ADXRibbonControlPropertyType.Enabled:
                    if (OkToProcessRibbonCallback())
                    {
                        bool b = RibbonStructureLogic.AllowChangeSecureOptions &&
                            ActiveItemProcessor.GetCurrentItemValue(e.Context, itemContext, p => !p.SelectedAnyone || p.PrivateMessageMode);
                        e.Value = b;
                    }
                    break;
                case ADXRibbonControlPropertyType.Visible:
                    // Without a processor Visible is set to false, unlike most callbacks here,
                    // which leave the value untouched.
                    e.Value = OkToProcessRibbonCallback() && !ExtendedControlIsHidden(gallery, e);
                    break;
                case ADXRibbonControlPropertyType.ItemCount:
                    e.Value = GetSecuritySelectorItemCount();
                    break;
                case ADXRibbonControlPropertyType.SelectedItemIndex:
                    if (OkToProcessRibbonCallback())
                    {
                        var selectedSecureOption = ActiveItemProcessor.GetCurrentItemValue(e.Context, itemContext, p => p.SelectedSecureOption);
                        var selectedIndex = tabSendRibbonOptionConverter.PickIndex(selectedSecureOption);
                        // A null index leaves the ribbon's value unchanged.
                        if (selectedIndex != null)
                        {
                            e.Value = selectedIndex.Value;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// SetAvailableOptions runs before ItemCount is read so that the count reflects the options
        /// available at this moment.
        /// </summary>
        public int GetSecuritySelectorItemCount()
        {
            tabSendRibbonOptionConverter.SetAvailableOptions();
            return tabSendRibbonOptionConverter.ItemCount;
        }

        /// <summary>
        /// A new UpdateRibbonResourceWorker is created for every caption lookup.
        /// </summary>
        private static string GetCaption(SecureOption option)
        {
            var updateRibbonResourceWorker = new UpdateRibbonResourceWorker();
            return updateRibbonResourceWorker.GetCaption(option);
        }

        private void GallerySecuritySelector_ItemPropertyChanging(object sender, ADXRibbonItemPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleGallerySecuritySelectorItemPropertyChanging(e), nameof(GallerySecuritySelector_ItemPropertyChanging));
        }

        /// <summary>
        /// An index with no option leaves the item's Caption unchanged and makes the item disabled.
        /// </summary>
        private void HandleGallerySecuritySelectorItemPropertyChanging(ADXRibbonItemPropertyChangingEventArgs e)
        {
            if (OkToProcessRibbonCallback())
            {
                switch (e.PropertyType)
                {
                    case ADXRibbonControlPropertyType.Caption:
                        string selectorCaption = GetSecuritySelectorCaptionByIndex(e.Index);
                        if (selectorCaption != null)
                        {
                            e.Value = selectorCaption;
                        }
                        break;
                    case ADXRibbonControlPropertyType.Enabled:
                        SecureOption? selectedOption = tabSendRibbonOptionConverter.PickOption(e.Index);
                        e.Value = selectedOption != null && RibbonStructureLogic.IsOptionEnabled(selectedOption.Value);
                        break;
                }
            }
        }

        public string GetSecuritySelectorCaptionByIndex(int index)
        {
            SecureOption? selectedOption = tabSendRibbonOptionConverter.PickOption(index);
            if (selectedOption != null)
            {
                return GetCaption(selectedOption.Value);
            }
            return null;
        }

        private void GallerySecuritySelector_OnAction(object sender, IRibbonControl Control, string selectedId, int selectedIndex)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleGallerySecuritySelectorOnAction(sender, Control, selectedIndex), nameof(GallerySecuritySelector_OnAction));
        }

        /// <summary>
        /// An index the converter cannot map is ignored. Otherwise the current item's
        /// SelectedSecureOption is updated, the gallery's SelectedItemIndex is set, and Invalidate
        /// makes the ribbon query its caption and selection again.
        /// </summary>
        private void HandleGallerySecuritySelectorOnAction(object sender, IRibbonControl Control, int selectedIndex)
        {
            SecureOption? selectedOption = tabSendRibbonOptionConverter.PickOption(selectedIndex);
            if (selectedOption != null)
            {
                var gallery = (ADXRibbonGallery)sender;
                var itemContext = GetItemContext(gallery);
                ActiveItemProcessor.UpdateCurrentItem(Control.Context, itemContext, s => s.SelectedSecureOption = selectedOption.Value);
                gallery.SelectedItemIndex = selectedIndex;
                gallery.Invalidate();
            }
        }

        /// <summary>
        /// Refreshes the given control and the top-level controls of every hooked group, the
        /// template group included; nested children are not walked here.
        /// </summary>
        private void InvalidateAction(ADXRibbonCustomControl control)
        {
            control.Invalidate();
            foreach (var ribbonGroup in hookedGroups)
            {
                foreach (ADXRibbonCustomControl control2 in ribbonGroup.Controls)
                {
                    control2.Invalidate();
                }
            }
        }

        private void AutoUploadSelector_ItemPropertyChanging(object sender, ADXRibbonItemPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleAutoUploadSelectorItemPropertyChanging(e), nameof(AutoUploadSelector_ItemPropertyChanging));
        }

        /// <summary>
        /// Item captions and icons come from the localization helper for the value the index stands
        /// for; an index outside 0..2 throws, and the exception ends up as a notification.
        /// </summary>
        private void HandleAutoUploadSelectorItemPropertyChanging(ADXRibbonItemPropertyChangingEventArgs e)
        {
            if (OkToProcessRibbonCallback())
            {
                switch (e.PropertyType)
                {
                    case ADXRibbonControlPropertyType.ItemCaption:
                        e.Value = RibbonLocalizationHelper.GetAutoUploadPreferenceCaption(AutoUploadFromIndex(e.Index));
                        break;
                    case ADXRibbonControlPropertyType.Image:
                    case ADXRibbonControlPropertyType.ItemImage:
                        e.Value = RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(AutoUploadFromIndex(e.Index));
                        break;
                }
            }
        }

        /// <summary>
        /// Looked up by control instance; unregistered controls, such as template controls before
        /// the first AddGroup, get OutlookItemContext.Either.
        /// </summary>
        private OutlookItemContext GetItemContext(IADXRibbonComponent ribbonControl)
        {
            return hookedControls.ContainsKey(ribbonControl) ? hookedControls[ribbonControl].ItemContext : OutlookItemContext.Either;
        }

        /// <summary>
        /// Reads the current item's AutoUploadAll for the gallery's group; a failure is notified
        /// and yields null.
        /// </summary>
        private bool? AutoUploadFromContext(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            var itemContext = GetItemContext((ADXRibbonGallery)sender);
            return RibbonUtils.ExecuteAndNotify(() => ActiveItemProcessor.GetCurrentItemValue(e.Context, itemContext, p => p.AutoUploadAll), null);
        }

        private void AutoUploadSelector_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleAutoUploadSelectorPropertyChanging(sender, e), nameof(AutoUploadSelector_PropertyChanging));
        }

        /// <summary>
        /// Visible, Caption and the tips are answered even without a processor; SelectedItemIndex
        /// and Image need one.
        /// </summary>
        private void HandleAutoUploadSelectorPropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            switch (e.PropertyType)
            {
                case ADXRibbonControlPropertyType.Visible:
                    e.Value = !RibbonStructureLogic.HideManualOverrideAttachAll;
                    break;
                case ADXRibbonControlPropertyType.Caption:
                    e.Value = ButtonCaptions.SecureAttachAllCaption;
                    break;
                case ADXRibbonControlPropertyType.ScreenTip:
                    e.Value = ButtonCaptions.SecureAttachAllScreenTip;
                    break;
                case ADXRibbonControlPropertyType.SuperTip:
                    e.Value = ButtonCaptions.SecureAttachAllSuperTip;
                    break;
                case ADXRibbonControlPropertyType.SelectedItemIndex:
                    if (OkToProcessRibbonCallback())
                    {
                        // Null, true and false map to indexes 0, 1 and 2 through
                        // IndexFromAutoUpload.
                        var selectedValue = AutoUploadFromContext(sender, e);
                        RibbonUtils.ExecuteAndNotify(() => e.Value = IndexFromAutoUpload(selectedValue), nameof(HandleAutoUploadSelectorPropertyChanging));
                    }
                    break;
                case ADXRibbonControlPropertyType.Image:
                    if (OkToProcessRibbonCallback())
                    {
                        var selectedValue = AutoUploadFromContext(sender, e);
                        RibbonUtils.ExecuteAndNotify(() => e.Value = RibbonLocalizationHelper.GetAutoUploadPreferenceIcon(selectedValue), nameof(HandleAutoUploadSelectorPropertyChanging));
                    }
                    break;
            }
        }

        private void AutoUploadSelector_OnAction(object sender, IRibbonControl Control, string selectedId, int selectedIndex)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleAutoUploadSelectorOnAction((ADXRibbonGallery)sender, Control, selectedIndex), nameof(AutoUploadSelector_OnAction));
        }

        /// <summary>
        /// The index is turned into the tri-state value first, so an index outside 0..2 throws
        /// before the item is touched.
        /// </summary>
        private void HandleAutoUploadSelectorOnAction(ADXRibbonGallery gallery, IRibbonControl Control, int selectedIndex)
        {
            var autoUploadAll = AutoUploadFromIndex(selectedIndex);
            var itemContext = GetItemContext(gallery);
            ActiveItemProcessor.UpdateCurrentItem(Control.Context, itemContext, s => s.AutoUploadAll = autoUploadAll);
            gallery.SelectedItemIndex = selectedIndex;
            gallery.Invalidate();
        }

        /// <summary>
        /// 0 means no explicit choice (null), 1 means true and 2 means false; IndexFromAutoUpload
        /// is the inverse, so false maps to 2 and back to false.
        /// </summary>
        private static bool? AutoUploadFromIndex(int index)
        {
            switch (index)
            {
                case 1:
                    return true;
                case 2:
                    return false;
                case 0:
                    return null;
            }
            throw new ArgumentOutOfRangeException(nameof(index), index, "Must be 0, 1 or 2");
        }

        private static int IndexFromAutoUpload(bool? value)
        {
            if (value == null)
            {
                return 0;
            }
            else if (!value.Value)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// A non-null override wins: true shows the extended controls (returns false) and false
        /// hides them. Without an override the processor decides for the control's item context.
        /// The method is also given to the combo controllers as their hidden test.
        /// </summary>
        private bool ExtendedControlIsHidden(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            var overrideVisibilityExtendedRibbon = RibbonStructureLogic.OverrideVisibilityExtendedRibbon;
            if (overrideVisibilityExtendedRibbon != null)
            {
                return !overrideVisibilityExtendedRibbon.Value;
            }

            var itemContext = GetItemContext((IADXRibbonComponent)sender);
            if (!ActiveItemProcessor.ShowExtendedPreferences(e.Context, itemContext))
            {
                return true;
            }
            return false;
        }

        private void RequireAuthentication_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleRequiredAuthenticationPropertyChanging(sender, e), nameof(RequireAuthentication_PropertyChanging));
        }

        /// <summary>
        /// Used only by checkbox handlers; the sender cast fails for any other control.
        /// </summary>
        private T GetCachedValue<T>(object sender, ADXRibbonPropertyChangingEventArgs e, Func<OutlookItemPreferences, T> getValue)
        {
            var itemContext = GetItemContext((ADXRibbonCheckBox)sender);
            return ActiveItemProcessor.GetCurrentItemValue(e.Context, itemContext, getValue);
        }

        /// <summary>
        /// Visible needs RequireUserAccount to be enabled and the extended controls to be shown. In
        /// private message mode Pressed is forced true and Enabled false, so the box cannot be
        /// cleared while private messaging is on. Caption is set after the switch even when no
        /// processor is available.
        /// </summary>
        private void HandleRequiredAuthenticationPropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            if (OkToProcessRibbonCallback())
            {
                switch (e.PropertyType)
                {
                    case ADXRibbonControlPropertyType.Visible:
                        var visible = RibbonStructureLogic.IsOptionEnabled(SecureOption.RequireUserAccount);
                        if (visible && ExtendedControlIsHidden(sender, e))
                        {
                            visible = false;
                        }
                        e.Value = visible;
                        break;
                    case ADXRibbonControlPropertyType.Pressed:
                        e.Value = GetCachedValue(sender, e, p => !p.SelectedAnyone || p.PrivateMessageMode);
                        break;
                    case ADXRibbonControlPropertyType.Enabled:
                        e.Value = GetCachedValue(sender, e, p => !p.PrivateMessageMode);
                        break;
                }
            }

            if (e.PropertyType == ADXRibbonControlPropertyType.Caption)
            {
                e.Value = RibbonLocalizationHelper.RibbonCheckboxRequireAuthenticationCaption;
            }
        }

        private void RequireAuthentication_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            RibbonUtils.ExecuteAndNotify(() => HandleRequireAuthenticationClick(sender, control, pressed), nameof(RequireAuthentication_OnClick));
        }

        /// <summary>
        /// Clearing the box outside private message mode sets SelectedAnyone true; checking it, or
        /// any click in private message mode, sets it false. The paired security selector is
        /// invalidated because its Enabled state reads SelectedAnyone.
        /// </summary>
        private void HandleRequireAuthenticationClick(object sender, IRibbonControl control, bool pressed)
        {
            if (OkToProcessRibbonCallback())
            {
                var requireAuthentication = (ADXRibbonCheckBox)sender;
                var itemContext = GetItemContext(requireAuthentication);
                ActiveItemProcessor.UpdateCurrentItem(control.Context, itemContext, p => p.SelectedAnyone = !pressed && !p.PrivateMessageMode);
                GetRibbonBuilder(requireAuthentication)?.SecuritySelector?.Invalidate();
            }
        }

        private void PrivateMessage_PropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            RibbonUtils.ExecuteAndNotify(() => HandlePrivateMessagePropertyChanging(sender, e), nameof(PrivateMessage_PropertyChanging));
        }

        /// <summary>
        /// Pressed mirrors PrivateMessageMode; Visible is only ever forced to false, otherwise the
        /// ribbon's value stays; Enabled comes from the logic. Caption is set whether or not a
        /// processor is available.
        /// </summary>
        private void HandlePrivateMessagePropertyChanging(object sender, ADXRibbonPropertyChangingEventArgs e)
        {
            if (OkToProcessRibbonCallback())
            {
                switch (e.PropertyType)
                {
                    case ADXRibbonControlPropertyType.Pressed:
                        var checkbox = (ADXRibbonCheckBox)sender;
                        var itemContext = GetItemContext(checkbox);
                        e.Value = ActiveItemProcessor.GetCurrentItemValue(e.Context, itemContext, p => p.PrivateMessageMode);
                        break;
                    case ADXRibbonControlPropertyType.Visible:
                        if (ExtendedControlIsHidden(sender, e))
                        {
                            e.Value = false;
                        }
                        break;
                    case ADXRibbonControlPropertyType.Enabled:
                        e.Value = RibbonStructureLogic.AllowChangePrivateMessage;
                        break;
                }
            }

            if (e.PropertyType == ADXRibbonControlPropertyType.Caption)
            {
                e.Value = ButtonCaptions.SecureSendCaption;
            }
        }

        private void PrivateMessage_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            RibbonUtils.ExecuteAndNotify(() => HandlePrivateMessageOnClick(sender, control, pressed), nameof(PrivateMessage_OnClick));
        }

        /// <summary>
        /// After the mode switches, the paired RequireAuthentication checkbox (its Pressed and
        /// Enabled read the mode) and the security selector (its Enabled reads it) are invalidated;
        /// a checkbox without a builder skips this step.
        /// </summary>
        private void HandlePrivateMessageOnClick(object sender, IRibbonControl control, bool pressed)
        {
            if (OkToProcessRibbonCallback())
            {
                var privateMessage = (ADXRibbonCheckBox)sender;
                var itemContext = GetItemContext(privateMessage);
                ActiveItemProcessor.UpdateCurrentItem(control.Context, itemContext, p => p.PrivateMessageMode = pressed);
                var ribbonBuilder = GetRibbonBuilder(privateMessage);
                ribbonBuilder?.RequireAuthentication?.Invalidate();
                ribbonBuilder?.SecuritySelector?.Invalidate();
            }
        }
    }
}
