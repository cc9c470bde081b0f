namespace SelveNor.WinUI.Skins
{
    /// <summary>Defines the basic implementation of a skin progress indicator.</summary>
    public interface ISkinProgressIndicator : ISkinElement
    {
        /// <summary>Sets a indicator.</summary>
        /// <param name="percentCompleted">The percent completed.</param>
        /// <param name="text">and sets or clears a text.</param>
        void SetProgress(double percentCompleted, string text);
    }
}
