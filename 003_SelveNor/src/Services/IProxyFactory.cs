/*
 * Chooses a ProxyValue for a given file path.
 */
namespace SelveNor.Services
{
    public interface IProxyFactory
    {
        ProxyValue PickProxy(string filePath);
    }
}
