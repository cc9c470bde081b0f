/*
 * Single-instance WCF service, run without the synchronization context, whose ShowInterface brings
 * up the agent's main form through DispatchAction, reporting false when none exists or it was
 * disposed.
 */
using System;
using System.Windows.Forms;
using SelveNor.Wcf;
using System.ServiceModel;
using System.Linq;

namespace SelveNor
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single,
        UseSynchronizationContext = false)]
    class UploaderService : UploaderServiceCommonWithUI
    {
        public override bool ShowInterface()
        {
            if (Program.MainForm == null || Program.MainForm.IsDisposed)
                return false;
            Program.MainForm.DispatchAction(Program.MainForm.Show);
            return true;
        }
    }
}
