// Stand-in for the Infragistics.Win.UltraWinListView enumerations, events and settings objects (Infragistics,
// commercial): only what the callers of UltraListView name.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinListView
{
    public enum UltraListViewStyle
    {
        List
    }

    public enum UltraListViewAction
    {
        SelectAll
    }

    public delegate void ItemSelectionChangedEventHandler(object sender, System.EventArgs e);

    public delegate void ToolTipDisplayingEventHandler(object sender, ToolTipDisplayingEventArgs e);

    /// <summary>Lets a handler change or cancel the tooltip shown for an item.</summary>
    public class ToolTipDisplayingEventArgs : CancelEventArgs
    {
        internal ToolTipDisplayingEventArgs(UltraListViewItem item, string toolTipText)
        {
            Item = item;
            ToolTipText = toolTipText;
        }

        public UltraListViewItem Item { get; }

        public string ToolTipText { get; set; }
    }

    /// <summary>Settings for all items: the image of an item that has none of its own.</summary>
    public class UltraListViewItemSettings
    {
        private readonly UltraListView owner;
        private Image defaultImage;

        internal UltraListViewItemSettings(UltraListView owner)
        {
            this.owner = owner;
        }

        public Image DefaultImage
        {
            get { return defaultImage; }
            set { defaultImage = value; owner.RefreshImages(); }
        }
    }

    /// <summary>Settings of the List view: the image list and size of item images, and one column or several.</summary>
    public class UltraListViewListSettings
    {
        private readonly UltraListView owner;
        private ImageList imageList;
        private Size imageSize = new Size(16, 16);
        private bool multiColumn = true;

        internal UltraListViewListSettings(UltraListView owner)
        {
            this.owner = owner;
        }

        public ImageList ImageList
        {
            get { return imageList; }
            set { imageList = value; owner.RefreshImages(); }
        }

        public Size ImageSize
        {
            get { return imageSize; }
            set { imageSize = value; owner.RefreshImages(); }
        }

        public bool MultiColumn
        {
            get { return multiColumn; }
            set { multiColumn = value; owner.ApplyView(); }
        }
    }
}
