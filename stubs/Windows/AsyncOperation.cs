// Stand-in for the WinRT async pattern (Windows.Foundation.IAsyncOperation<TResult> and the
// System.WindowsRuntimeSystemExtensions that let .NET code `await` it, call AsTask() or
// GetResults()), as used on the Store stand-in's operations.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }

        /// <summary>The result; throws while the operation is still running or if it failed.</summary>
        TResult GetResults();
    }

    /// <summary>An asynchronous WinRT operation carried by a task.</summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        internal Task<TResult> Task { get; }

        public AsyncStatus Status =>
            Task.IsCanceled ? AsyncStatus.Canceled :
            Task.IsFaulted ? AsyncStatus.Error :
            Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        public TResult GetResults()
        {
            if (!Task.IsCompleted)
                throw new InvalidOperationException("A method was called at an unexpected time.");
            return Task.GetAwaiter().GetResult();
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return ((AsyncOperation<TResult>)source).Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
