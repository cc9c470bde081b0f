using System.ComponentModel;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Defines a basi set of commonly used properties and methods for any skinned control.
    /// </summary>
    public interface ISkinElement : IComponent
    {
        /// <summary>Enables the appearance on the control.</summary>
        /// <param name="state">True to enable.</param>
        void SetEnabled(bool state);

        /// <summary>Makes the control visible or not visible.</summary>
        /// <param name="state">True to make visible.</param>
        void SetVisible(bool state);

        /// <summary>Refreshes the skin related resources used by this control.</summary>
        /// <param name="force">True to force changes even when the resources haven't changed.</param>
        void Refresh(bool force);
    }
}
