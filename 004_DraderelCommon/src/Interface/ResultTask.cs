using System;
using System.Collections.Generic;
using Draderel.Interface.Exceptions;

namespace Draderel.Interface
{
	/// <summary>
	/// An item handed to a connector with the callbacks for its outcome: OnSuccess with the id
	/// the marketplace gave it, OnError with the errors.
	/// </summary>
	public class ResultTask<T>
	{
		public ResultTask(T item, Action<string> success, Action<List<ItemError>> error)
		{
			Item = item;
			OnSuccess = success;
			OnError = error;
		}

		public T Item { get; }

		public Action<string> OnSuccess { get; }

		public Action<List<ItemError>> OnError { get; }
	}

	/// <summary>
	/// An item with callbacks whose arguments are of the given types.
	/// </summary>
	public class ResultTask<T, TSuccess, TError>
	{
		public ResultTask(T item, Action<TSuccess> success, Action<TError> error)
		{
			Item = item;
			OnSuccess = success;
			OnError = error;
		}

		public T Item { get; }

		public Action<TSuccess> OnSuccess { get; }

		public Action<TError> OnError { get; }
	}
}
