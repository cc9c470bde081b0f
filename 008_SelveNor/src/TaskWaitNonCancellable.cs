/*
 * Exposes an existing Task as an IWaitTask; cancel requests are ignored, so the task runs on after
 * the wait form closes.
 */
using System;
using System.Threading.Tasks;

namespace SelveNor
{
    public sealed class TaskWaitNonCancellable : IWaitTask
    {
        private readonly Task _source;
        public TaskWaitNonCancellable(Task source)
        {
            _source = source;
        }
        public Exception Fault => _source.Exception;
        public bool IsCompleted => _source.IsCompleted;

        public void NotifyCancel()
        {
        }
    }
}
