// Stand-in for Infragistics.Shared.SubObjectBase (Infragistics, commercial): the base of the sub-objects
// (Appearance) that tell the control owning them when one of their properties changes.
using System;

namespace Infragistics.Shared
{
    public abstract class SubObjectBase
    {
        /// <summary>Raised after a property of this sub-object changed.</summary>
        internal event EventHandler SubObjectPropChanged;

        protected void NotifyPropChange()
        {
            SubObjectPropChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
