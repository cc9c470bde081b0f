// Stand-in for Add-in Express: the AddinExpress.MSO.Inspector namespace, which 004 imports (RibbonCommandsHandler.cs)
// without using anything from it; this type only makes the namespace exist.
namespace AddinExpress.MSO.Inspector
{
    internal static class NamespaceAnchor
    {
    }
}
