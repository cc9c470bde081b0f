/*
 * Wait tasks backed by a Task and a CancellationTokenSource. Each instance may start one task; a
 * second Start throws. NotifyCancel, called by the wait form's cancel button, only signals Token,
 * so the work stops only if it observes that token. Dispose releases the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNor
{
    public class TaskWaitCancellable : TaskWaitCancellableBase
    {
        private Task _task;

        protected override Task Task
        {
            get
            {
                return _task;
            }
        }

        /// <summary>
        /// StartNew also receives Token, so if cancellation was already requested the action never
        /// runs and the task ends cancelled.
        /// </summary>
        public void Start(Action<CancellationToken> cancelableAction)
        {
            EnsureTaskNotStarted();
            var cToken = Token;
            _task = Task.Factory.StartNew(() =>
                                                   {
                                                       cancelableAction(cToken);
                                                   }, Token);
        }

        /// <summary>
        /// Task.Run unwraps the returned task, so IsCompleted and Fault track the inner task, not
        /// just the initializer call.
        /// </summary>
        public void Start(Func<Task> taskInitializer)
        {
            EnsureTaskNotStarted();
            _task = Task.Run(taskInitializer, Token);
        }

        /// <summary>
        /// Starts at once; if Start throws, the new instance is disposed before rethrowing.
        /// </summary>
        public static TaskWaitCancellable<T> Create<T>(Func<Task<T>> taskInitializer)
        {
            var funcRetval = new TaskWaitCancellable<T>();
            try
            {
                funcRetval.Start(taskInitializer);
                return funcRetval;
            }
            catch
            {
                funcRetval.Dispose();
                throw;
            }
        }
    }

    public class TaskWaitCancellable<T> : TaskWaitCancellableBase
    {
        private Task<T> _task;
        protected override Task Task
        {
            get
            {
                return _task;
            }
        }

        public void Start(Func<Task<T>> taskInitializer)
        {
            base.EnsureTaskNotStarted();
            _task = System.Threading.Tasks.Task.Run(taskInitializer, Token);
        }

        /// <summary>
        /// Returns default before Start. Otherwise it blocks until the task ends, and throws
        /// AggregateException if the task faulted or was cancelled.
        /// </summary>
        public T Result => _task != null ? _task.Result : default(T);
    }

    public abstract class TaskWaitCancellableBase : IWaitTask, IDisposable
    {
        private readonly CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        protected abstract Task Task { get; }
        protected void EnsureTaskNotStarted()
        {
            if (Task != null)
                throw new InvalidOperationException("Can only start once");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                cancelTokenSource.Dispose();
            }
        }

        public CancellationToken Token => cancelTokenSource.Token;

        /// <summary>
        /// Null before Start and for a cancelled task; the task's AggregateException once it has
        /// faulted.
        /// </summary>
        public Exception Fault => Task?.Exception;

        public bool IsCompleted => Task?.IsCompleted ?? false;

        public void NotifyCancel()
        {
            cancelTokenSource.Cancel();
        }
    }
}
