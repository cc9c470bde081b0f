namespace SelveNor
{
    /// <summary>
    /// The add-in's strings under the name the code uses: the AddinStrings resources (Resources/AddinStrings.resx).
    /// </summary>
    internal class AddinResources : Resources.AddinStrings
    {
    }
}
