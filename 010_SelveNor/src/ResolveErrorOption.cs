namespace SelveNor
{
  ///<summary>
  ///Defines the resolve error option for upload stopping conflict.
  ///</summary>
  public enum ResolveErrorOption
  {
    ///<summary>
    /// Show error dialog so user can select which to make.
    ///</summary>
    Resolve = 0,

    ///<summary>
    /// Delete item from list.
    ///</summary>
    Delete = 1,

    ///<summary>
    /// Ignore the error - continue with upload.
    ///</summary>
    Ignore = 2
  }
}
