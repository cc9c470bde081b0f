using System;

namespace SelveNor.WinUI.Skins
{
    /// <summary>
    /// Defines a Skin that can act as a date value selector.
    /// </summary>
    public interface ISkinDateValueSelector : ISkinElement, ISkinAction, ISkinEditor
    {
        /// <summary>Gets or sets the selected Date.</summary>
        /// <value>The selected Date.</value>
        DateTime SelectedDate { get; set; }

        /// <summary>Gets or sets the minimum allowed value.</summary>
        /// <value>The minimum value.</value>
        DateTime MinValue { get; set; }

        /// <summary>Gets or sets the maximum allowed value.</summary>
        /// <value>The max value.</value>
        DateTime MaxValue { get; set; }
    }
}
