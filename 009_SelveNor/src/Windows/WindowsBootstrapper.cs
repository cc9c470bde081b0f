/*
 * Supplies a new WindowsBootstrapperRegisterServices on each enumeration, carrying over its
 * NoCacheInstance flag, and declares no dependent bootstrappers.
 */
namespace SelveNor.Windows
{
  using System.Collections.Generic;

  public class WindowsBootstrapper : IClassFactoryBootstrapper
  {
    public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices
    {
      get
      {
        yield return new WindowsBootstrapperRegisterServices
        {
          NoCacheInstance = NoCacheInstance
      };
      }
    }

    public bool NoCacheInstance { get; set; }

    public IEnumerable<IClassFactoryBootstrapper> Dependencies
    {
      get
      {
        yield break;
      }
    }
  }
}
