/*
 * Disposable service host that is started through Open.
 */
using System;

namespace SelveNor.Wcf
{
    public interface IServiceHost : IDisposable
    {
        void Open();
    }
}
