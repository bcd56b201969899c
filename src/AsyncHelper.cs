using System;
using Windows.Foundation;

namespace MelriMex
{
	/// <summary>
	/// Waits for a Windows Runtime operation and returns its result.
	/// </summary>
	internal static class AsyncHelper
	{
		internal static T it<T>(IAsyncOperation<T> operation)
		{
			return operation.AsTask().Result;
		}

		internal static T it<T, P>(IAsyncOperationWithProgress<T, P> operation)
		{
			return operation.AsTask().Result;
		}
	}
}
