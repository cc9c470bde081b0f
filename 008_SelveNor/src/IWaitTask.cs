/*
 * Polling contract the wait form checks on a timer: completion, fault and a cancel request;
 * WaitTaskByCompleted wraps a bare predicate with no fault and ignores cancel.
 */
using System;

namespace SelveNor
{
    public interface IWaitTask
    {
        bool IsCompleted { get; }
        Exception Fault { get; }
        void NotifyCancel();
    }

    public class WaitTaskByCompleted : IWaitTask
    {
        private readonly Func<bool> _isCompleted;
        public WaitTaskByCompleted(Func<bool> isCompleted)
        {
            _isCompleted = isCompleted;
        }

        public Exception Fault => null;

        public bool IsCompleted => _isCompleted();

        public void NotifyCancel()
        {
        }
    }
}
