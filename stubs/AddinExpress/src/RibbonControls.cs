// Stand-in for Add-in Express ribbon components: each control holds its properties and children. The host plays
// Office: GetProperty/GetItemProperty ask a property as a ribbon callback does (raising PropertyChanging /
// ItemPropertyChanging, whose handlers may answer another value), DoClick clicks a button, split button, check box
// or dialog launcher, Select picks an item of a gallery or drop-down. Invalidate counts redraw requests.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AddinExpress.MSO
{
    public interface IADXRibbonComponent
    {
        ADXRibbons Ribbons { get; set; }
        string ImageMso { get; set; }
        ImageList ImageList { get; set; }
        int Image { get; set; }
        string Id { get; set; }
        string Caption { get; set; }
        bool Visible { get; set; }
        bool Enabled { get; set; }
        object Glyph { get; set; }
        ADXRibbonXControlSize Size { get; set; }
        int SelectedItemIndex { get; set; }
        string SelectedItemId { get; set; }
        ADXRibbonControlCollection Controls { get; }
        ADXRibbonItems Items { get; }
        ADXRibbonControlCollection TopItems { get; }
        ADXRibbonControlCollection BottomItems { get; }
    }

    public class ADXRibbonControlCollection : IEnumerable<ADXRibbonCustomControl>
    {
        private readonly List<ADXRibbonCustomControl> list = new List<ADXRibbonCustomControl>();

        public int Count => list.Count;

        public ADXRibbonCustomControl this[int index] => list[index];

        public ADXRibbonCustomControl Add(ADXRibbonCustomControl control)
        {
            list.Add(control);
            return control;
        }

        public IEnumerator<ADXRibbonCustomControl> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public class ADXRibbonItems : ADXRibbonControlCollection
    {
        public new ADXRibbonItem this[int index] => (ADXRibbonItem)base[index];
    }

    public abstract class ADXRibbonCustomControl : Component, IADXRibbonComponent
    {
        protected ADXRibbonCustomControl(IContainer container)
        {
            container?.Add(this);
        }

        public event ADXRibbonPropertyChanging_EventHandler PropertyChanging;

        public string Id { get; set; }
        public string IdMso { get; set; }
        public ADXRibbons Ribbons { get; set; }
        public string Caption { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public object Glyph { get; set; }
        public int Image { get; set; } = -1;
        public ImageList ImageList { get; set; }
        public string ImageMso { get; set; }
        public Color ImageTransparentColor { get; set; }
        public ADXRibbonXControlSize Size { get; set; }
        public int SelectedItemIndex { get; set; }
        public string SelectedItemId { get; set; }
        public virtual ADXRibbonControlCollection Controls => null;
        public virtual ADXRibbonItems Items => null;
        public ADXRibbonControlCollection TopItems => null;
        public ADXRibbonControlCollection BottomItems => null;

        /// <summary>How many times the add-in asked Office to redraw this control.</summary>
        public int InvalidationCount { get; private set; }

        public ADXRibbonBox AsRibbonBox => this as ADXRibbonBox;
        public ADXRibbonButton AsRibbonButton => this as ADXRibbonButton;
        public ADXRibbonButtonGroup AsRibbonButtonGroup => this as ADXRibbonButtonGroup;
        public ADXRibbonCheckBox AsRibbonCheckBox => this as ADXRibbonCheckBox;
        public ADXRibbonComboBox AsRibbonComboBox => this as ADXRibbonComboBox;
        public ADXRibbonCommand AsRibbonCommand => this as ADXRibbonCommand;
        public ADXRibbonDialogBoxLauncher AsRibbonDialogBoxLauncher => this as ADXRibbonDialogBoxLauncher;
        public ADXRibbonDropDown AsRibbonDropDown => this as ADXRibbonDropDown;
        public ADXRibbonEditBox AsRibbonEditBox => this as ADXRibbonEditBox;
        public ADXRibbonGallery AsRibbonGallery => this as ADXRibbonGallery;
        public ADXRibbonGroup AsRibbonGroup => this as ADXRibbonGroup;
        public ADXRibbonItem AsRibbonItem => this as ADXRibbonItem;
        public ADXRibbonLabel AsRibbonLabel => this as ADXRibbonLabel;
        public ADXRibbonMenu AsRibbonMenu => this as ADXRibbonMenu;
        public ADXRibbonMenuSeparator AsRibbonMenuSeparator => this as ADXRibbonMenuSeparator;
        public ADXRibbonSeparator AsRibbonSeparator => this as ADXRibbonSeparator;
        public ADXRibbonSplitButton AsRibbonSplitButton => this as ADXRibbonSplitButton;

        /// <summary>Asks for the redraw of this control and of the controls in it.</summary>
        public void Invalidate()
        {
            // The request is only counted and passed down to the child controls. Nothing is
            // redrawn and no callback runs, so a changed value shows up only when the host next
            // calls GetProperty.
            InvalidationCount++;
            foreach (var child in (IEnumerable<ADXRibbonCustomControl>)Controls ?? new ADXRibbonCustomControl[0])
            {
                child.Invalidate();
            }
        }

        /// <summary>Host side: the value Office shows for a property in the given window.</summary>
        public object GetProperty(ADXRibbonControlPropertyType propertyType, object context)
        {
            var e = new ADXRibbonPropertyChangingEventArgs(propertyType, OwnValue(propertyType), context);
            ADXAddinModule.Guard(() => PropertyChanging?.Invoke(this, e));
            return e.Value;
        }

        /// <summary>Host side: clicks the control in the given window; a check box is set to pressed.</summary>
        public virtual void DoClick(object context, bool pressed = false)
        {
        }

        protected virtual object OwnValue(ADXRibbonControlPropertyType propertyType)
        {
            switch (propertyType)
            {
                case ADXRibbonControlPropertyType.Visible:
                    return Visible;
                case ADXRibbonControlPropertyType.Caption:
                    return Caption;
                case ADXRibbonControlPropertyType.Enabled:
                    return Enabled;
                case ADXRibbonControlPropertyType.ScreenTip:
                    return ScreenTip;
                case ADXRibbonControlPropertyType.SuperTip:
                    return SuperTip;
                // Only Glyph is given as the image. The ImageList with its Image index and
                // ImageMso are not looked at here, while Add-in Express can draw a control's image
                // from them.
                case ADXRibbonControlPropertyType.Image:
                    return Glyph;
                case ADXRibbonControlPropertyType.ItemCount:
                    return Items?.Count ?? 0;
                case ADXRibbonControlPropertyType.SelectedItemIndex:
                    return SelectedItemIndex;
                default:
                    return null;
            }
        }

        protected IRibbonControl ControlIn(object context) => new ADXRibbonControlContext(Id, context);
    }

    public abstract class ADXRibbonContainerControl : ADXRibbonCustomControl
    {
        private readonly ADXRibbonControlCollection controls = new ADXRibbonControlCollection();

        protected ADXRibbonContainerControl(IContainer container) : base(container) { }

        public override ADXRibbonControlCollection Controls => controls;
    }

    public class ADXRibbonTab : ADXRibbonContainerControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }

        /// <summary>The contextual tab set the tab belongs to, e.g. "Context.TabComposeTools"; empty for a normal tab.</summary>
        public string Context { get; set; }
        public string InsertAfterIdMso { get; set; }
    }

    public class ADXRibbonGroup : ADXRibbonContainerControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }

        public bool AutoScale { get; set; }
        public string InsertAfterIdMso { get; set; }
        public string InsertBeforeIdMso { get; set; }
    }

    public class ADXRibbonBox : ADXRibbonContainerControl
    {
        public ADXRibbonBox(IContainer container) : base(container) { }

        public ADXRibbonXBoxStyle BoxStyle { get; set; }
    }

    public class ADXRibbonButtonGroup : ADXRibbonContainerControl
    {
        public ADXRibbonButtonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonMenu : ADXRibbonContainerControl
    {
        public ADXRibbonMenu(IContainer container) : base(container) { }

        public ADXRibbonXItemSize ItemSize { get; set; }
    }

    public class ADXRibbonSplitButton : ADXRibbonContainerControl
    {
        public ADXRibbonSplitButton(IContainer container) : base(container) { }

        public event ADXRibbonOnAction_EventHandler OnClick;

        public override void DoClick(object context, bool pressed = false)
        {
            ADXAddinModule.Guard(() => OnClick?.Invoke(this, ControlIn(context), pressed));
        }
    }

    public class ADXRibbonButton : ADXRibbonCustomControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }

        public event ADXRibbonOnAction_EventHandler OnClick;

        public override void DoClick(object context, bool pressed = false)
        {
            ADXAddinModule.Guard(() => OnClick?.Invoke(this, ControlIn(context), pressed));
        }
    }

    public class ADXRibbonDialogBoxLauncher : ADXRibbonCustomControl
    {
        public ADXRibbonDialogBoxLauncher(IContainer container) : base(container) { }

        public event ADXRibbonOnAction_EventHandler OnAction;

        public override void DoClick(object context, bool pressed = false)
        {
            ADXAddinModule.Guard(() => OnAction?.Invoke(this, ControlIn(context), pressed));
        }
    }

    public class ADXRibbonCheckBox : ADXRibbonCustomControl
    {
        public ADXRibbonCheckBox(IContainer container) : base(container) { }

        public event ADXRibbonOnAction_EventHandler OnClick;

        public bool Pressed { get; set; }

        public override void DoClick(object context, bool pressed = false)
        {
            Pressed = pressed;
            ADXAddinModule.Guard(() => OnClick?.Invoke(this, ControlIn(context), pressed));
        }

        protected override object OwnValue(ADXRibbonControlPropertyType propertyType)
        {
            return propertyType == ADXRibbonControlPropertyType.Pressed ? Pressed : base.OwnValue(propertyType);
        }
    }

    /// <summary>A control with a list of items (gallery, drop-down).</summary>
    public abstract class ADXRibbonListControl : ADXRibbonContainerControl
    {
        private readonly ADXRibbonItems items = new ADXRibbonItems();

        protected ADXRibbonListControl(IContainer container) : base(container) { }

        public event ADXRibbonItemPropertyChanging_EventHandler ItemPropertyChanging;
        public event ADXRibbonOnActionSelected_EventHandler OnAction;

        public override ADXRibbonItems Items => items;

        /// <summary>Host side: the value Office shows for a property of the item at index.</summary>
        public object GetItemProperty(ADXRibbonControlPropertyType propertyType, int index, object context)
        {
            var item = index < items.Count ? items[index] : null;
            object value = null;
            switch (propertyType)
            {
                case ADXRibbonControlPropertyType.Caption:
                    value = item?.Caption;
                    break;
                case ADXRibbonControlPropertyType.Image:
                case ADXRibbonControlPropertyType.ItemImage:
                    value = item?.Glyph;
                    break;
                case ADXRibbonControlPropertyType.Enabled:
                    value = item?.Enabled ?? true;
                    break;
            }
            var e = new ADXRibbonItemPropertyChangingEventArgs(propertyType, index, value, context);
            ADXAddinModule.Guard(() => ItemPropertyChanging?.Invoke(this, e));
            return e.Value;
        }

        /// <summary>Host side: the user picks the item at index in the given window.</summary>
        public void Select(int index, object context)
        {
            var id = index < items.Count ? items[index].Id : null;
            ADXAddinModule.Guard(() => OnAction?.Invoke(this, ControlIn(context), id, index));
        }
    }

    public class ADXRibbonGallery : ADXRibbonListControl
    {
        public ADXRibbonGallery(IContainer container) : base(container) { }

        public int Rows { get; set; }
        public int Columns { get; set; }
    }

    public class ADXRibbonDropDown : ADXRibbonListControl
    {
        public ADXRibbonDropDown(IContainer container) : base(container) { }

        /// <summary>Sample text whose width the drop-down takes.</summary>
        public string SizeString { get; set; }
    }

    public class ADXRibbonItem : ADXRibbonCustomControl
    {
        public ADXRibbonItem(IContainer container) : base(container) { }
    }

    /// <summary>
    /// This combo box has no items (Items stays null) and no change event, unlike the Add-in
    /// Express combo box, which has both.
    /// </summary>
    public class ADXRibbonComboBox : ADXRibbonCustomControl
    {
        public ADXRibbonComboBox(IContainer container) : base(container) { }
    }

    public class ADXRibbonEditBox : ADXRibbonCustomControl
    {
        public ADXRibbonEditBox(IContainer container) : base(container) { }
    }

    public class ADXRibbonLabel : ADXRibbonCustomControl
    {
        public ADXRibbonLabel(IContainer container) : base(container) { }
    }

    public class ADXRibbonSeparator : ADXRibbonCustomControl
    {
        public ADXRibbonSeparator(IContainer container) : base(container) { }
    }

    public class ADXRibbonMenuSeparator : ADXRibbonCustomControl
    {
        public ADXRibbonMenuSeparator(IContainer container) : base(container) { }
    }

    /// <summary>Takes over a built-in Office command (IdMso): OnAction runs instead, and a cancel stops the built-in.</summary>
    public class ADXRibbonCommand : ADXRibbonCustomControl
    {
        public ADXRibbonCommand(IContainer container) : base(container) { }

        public event ADXRibbonCommand_EventHandler OnAction;

        /// <summary>Host side: the user runs the built-in command; true when the add-in cancelled the built-in.</summary>
        public bool Execute(object context, bool pressed = false)
        {
            var e = new ADXCancelEventArgs();
            ADXAddinModule.Guard(() => OnAction?.Invoke(this, ControlIn(context), pressed, e));
            return e.Cancel;
        }
    }
}
