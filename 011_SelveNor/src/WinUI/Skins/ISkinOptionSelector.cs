namespace SelveNor.WinUI.Skins
{
    /// <summary>Defines a skin that contains a single toggable value.</summary>
    public interface ISkinOptionSelector : ISkinElement, ISkinAction
    {
        /// <summary>Gets or sets a value indicating whether <see cref="SelveNor.WinUI.Skins.ISkinOptionSelector" /> is selected.</summary>
        /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
        bool Selected { get; set; }
    }
}
