namespace SelveNor.WinUI.Skins
{
    /// <summary>Defines a skin for a button or menu item; a click fires the action.</summary>
    public interface ISkinButton : ISkinElement, ISkinAction
    {
    }
}
