using SelveNor.WinUI.Skins;

namespace SelveNor
{
  /// <summary>
  /// Skin interface for resolve conflict dialog.
  /// </summary>
  /// <seealso cref="SelveNor.WinUI.Skins.ISkin" />
  public interface IResolveErrorsSkin : ISkin
  {
    /// <summary>
    /// Gets the open selected.
    /// </summary>
    /// <value>
    /// The open selected.
    /// </value>
    ISkinButton OpenSelected { get; }

    /// <summary>
    /// Gets the delete selected.
    /// </summary>
    /// <value>
    /// The delete selected.
    /// </value>
    ISkinButton DeleteSelected { get; }

    /// <summary>
    /// Gets the items selector.
    /// </summary>
    /// <value>
    /// The items selector.
    /// </value>
    ISkinMultipleSelector ItemsSelector { get; }

    /// <summary>
    /// Sets the items.
    /// </summary>
    /// <param name="items">The items.</param>
    void SetItems(FileItem[] items);

    /// <summary>
    /// Sets the last error.
    /// </summary>
    /// <param name="ex">The ex.</param>
    void SetLastError(System.Exception ex);

    /// <summary>
    /// Gets the selected option.
    /// </summary>
    /// <value>
    /// The selected option.
    /// </value>
    ResolveErrorOption SelectedOption { get; }
  }
}
