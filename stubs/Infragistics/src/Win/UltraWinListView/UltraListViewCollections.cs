// Stand-in for the item collections of Infragistics.Win.UltraWinListView.UltraListView (Infragistics, commercial):
// all items (shown or hidden) and the selected ones.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinListView
{
    public class UltraListViewItemsCollection : Collection<UltraListViewItem>
    {
        private readonly UltraListView owner;

        internal UltraListViewItemsCollection(UltraListView owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UltraListViewItem item)
        {
            base.InsertItem(index, item);
            owner.ItemAdded(item);
        }

        protected override void SetItem(int index, UltraListViewItem item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            owner.ItemRemoved(item);
        }

        protected override void ClearItems()
        {
            var items = this.ToArray();
            base.ClearItems();
            foreach (var item in items)
                owner.ItemRemoved(item);
        }
    }

    public class UltraListViewSelectedItemsCollection : IEnumerable<UltraListViewItem>
    {
        private readonly ListView list;

        internal UltraListViewSelectedItemsCollection(ListView list)
        {
            this.list = list;
        }

        public int Count
        {
            get { return list.SelectedItems.Count; }
        }

        public void Add(UltraListViewItem item)
        {
            if (item.ListViewItem.ListView == list)
                item.ListViewItem.Selected = true;
        }

        public void Remove(UltraListViewItem item)
        {
            if (item.ListViewItem.ListView == list)
                item.ListViewItem.Selected = false;
        }

        public void Clear()
        {
            list.SelectedItems.Clear();
        }

        public IEnumerator<UltraListViewItem> GetEnumerator()
        {
            return list.SelectedItems.Cast<ListViewItem>().Select(i => (UltraListViewItem)i.Tag).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
