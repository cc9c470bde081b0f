/*
 * Event data carrying the affected item, which is fixed at construction.
 */
namespace SelveNor.WinUI.Skins
{
    public class ItemEventArgs : System.EventArgs
    {
        public ItemEventArgs(object item)
        {
            this.Item = item;
        }

        public object Item { get; private set; }
    }
}
