/*
 * Supplies the binding data for service endpoints as a sequence.
 */
using System.Collections.Generic;

namespace SelveNor.Wcf
{
    public interface IWcfConnectionParameters
    {
        IEnumerable<BindingData> ServiceBindings();
    }
}
