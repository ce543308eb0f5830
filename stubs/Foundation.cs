// Stands in for the Windows Runtime's Windows.Foundation off Windows: only what the program calls.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }
    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);
    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }
    // Runs its work on the thread pool; once it ends, calls the handler set as Completed (at once,
    // where it ended before).
    public class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly Task<TResult> work;
        AsyncOperationCompletedHandler<TResult> completed;
        public AsyncOperation(Func<TResult> f) { work = Task.Run(f); }
        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set { completed = value; work.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed)); }
        }
        public Exception ErrorCode { get { return work.IsFaulted ? work.Exception.GetBaseException() : null; } }
        public TResult GetResults() { return work.Result; }
    }
}
