/*
 * Event data for drawing an item: the Graphics surface, the bounds rectangle and the draw phases
 * are fixed at construction, while Handled is the only property that handlers can change.
 */
namespace SelveNor.WinUI.Skins
{
    public class ItemDrawEventArgs : ItemEventArgs
    {
        public ItemDrawEventArgs(System.Drawing.Graphics graphics, System.Drawing.Rectangle bounds, ItemDrawPhases phases, object item)
            : base(item)
        {
            this.Graphics = graphics;
            this.Bounds = bounds;
            this.Phases = phases;
        }

        public System.Drawing.Graphics Graphics { get; private set; }
        public System.Drawing.Rectangle Bounds { get; private set; }
        public ItemDrawPhases Phases { get; private set; }
        public bool Handled { get; set; }
    }
}
