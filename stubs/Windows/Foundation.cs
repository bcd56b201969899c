// Stands in for the Windows API (Windows.Foundation) on this machine: the asynchronous
// operations of the Windows Runtime, each over a .NET Task.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
	public interface IAsyncAction
	{
		Task Task { get; }
	}

	public interface IAsyncOperation<TResult>
	{
		Task<TResult> Task { get; }
	}

	/// <summary>
	/// No progress is ever reported here, only the final result through Task. In Windows, such an
	/// operation raises a Progress handler while it runs.
	/// </summary>
	public interface IAsyncOperationWithProgress<TResult, TProgress>
	{
		Task<TResult> Task { get; }
	}

	internal sealed class AsyncAction : IAsyncAction
	{
		public Task Task { get; }

		public AsyncAction(Task task)
		{
			Task = task;
		}
	}

	internal sealed class AsyncOperation<TResult, TProgress> : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
	{
		public Task<TResult> Task { get; }

		public AsyncOperation(Task<TResult> task)
		{
			Task = task;
		}
	}

	internal static class Async
	{
		internal static IAsyncAction action(Task task)
		{
			return new AsyncAction(task);
		}

		internal static AsyncOperation<T, object> op<T>(Task<T> task)
		{
			return new AsyncOperation<T, object>(task);
		}

		internal static AsyncOperation<T, P> op<T, P>(Task<T> task)
		{
			return new AsyncOperation<T, P>(task);
		}
	}
}

namespace System
{
	public static class WindowsRuntimeSystemExtensions
	{
		public static Task AsTask(this IAsyncAction source)
		{
			return source.Task;
		}

		public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
		{
			return source.Task;
		}

		public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
		{
			return source.Task;
		}
	}
}
