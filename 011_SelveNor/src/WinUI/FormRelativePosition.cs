namespace SelveNor.WinUI
{
    /// <summary>Defines the position of a form relative to its original position.</summary>
    public enum FormRelativePosition
    {
        /// <summary>Corner of original position.</summary>
        LeftLowerCorner,

        /// <summary>Corner of original position.</summary>
        RightLowerCorner,

        /// <summary>Corner of original position.</summary>
        LeftTopCorner,

        /// <summary>Corner of original position.</summary>
        RightTopCorner,

        /// <summary>Center of original position.</summary>
        Center,
    }
}
