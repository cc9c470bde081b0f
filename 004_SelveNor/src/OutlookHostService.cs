using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// The service the add-in hosts for the agent: files the agent hands over (its /outlookSend) open in a new
    /// mail on Outlook's UI thread, the thread this service was created on.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class OutlookHostService : IOutlookHostService
    {
        private readonly MainLogic _mainLogic;
        private readonly SynchronizationContext _uiContext;

        public OutlookHostService(MainLogic mainLogic)
        {
            _mainLogic = mainLogic;
            _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        }

        public void DisplaySendFiles(string[] sourceFiles)
        {
            if (IsInShutdown() || sourceFiles == null || sourceFiles.Length == 0)
            {
                return;
            }

            _uiContext.Post(_ => _mainLogic.DisplaySendFiles(sourceFiles), null);
        }

        public bool IsInShutdown()
        {
            return _mainLogic.RunningState == RunningState.ShutdownBegun || _mainLogic.RunningState == RunningState.Finalized;
        }
    }
}
