using System;

namespace SelveNor.WinUI.Skins
{
    /// <summary>Defines a simple interger value editor.</summary>
    public interface ISkinIntValueEditor : ISkinElement, ISkinAction, ISkinEditor
    {
        /// <summary>Gets or sets the value.</summary>
        /// <value>The value.</value>
        Nullable<int> Value { get; set; }

        /// <summary>Gets or sets the minimum allowed value.</summary>
        /// <value>The minimum value.</value>
        int MinValue { get; set; }

        /// <summary>Gets or sets the maximum allowed value.</summary>
        /// <value>The max value.</value>
        int MaxValue { get; set; }
    }
}
