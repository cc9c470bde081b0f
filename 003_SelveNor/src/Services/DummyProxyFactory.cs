/*
 * Returns the assignable Proxy for every file path it is given.
 */
namespace SelveNor.Services
{
    public class DummyProxyFactory : IProxyFactory
    {
        public ProxyValue Proxy { get; set; }

        public ProxyValue PickProxy(string filePath)
        {
            return Proxy;
        }
    }
}
