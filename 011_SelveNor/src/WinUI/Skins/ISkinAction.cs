using System;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Marker interface for skin components that deliveres user triggered data.
    /// </summary>
    public interface ISkinAction : IDisposable
    {
        /// <summary>Gets or sets the action.</summary>
        event EventHandler Action;

        /// <summary>Fires the action.</summary>
        void FireAction();
    }
}
