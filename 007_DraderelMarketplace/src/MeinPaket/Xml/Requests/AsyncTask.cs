/*
 * Pairs a task id with its request. OnSuccess stores the result and then raises Success with no
 * arguments, and Result keeps its default value until then.
 */
using System;

namespace Draderel.Marketplace.MeinPaket.Xml.Requests
{
	public class AsyncTask<TRequest, TResult>
	{
		public AsyncTask(string taskId, TRequest request)
		{
			TaskId = taskId;
			Request = request;
		}

		public string TaskId { get; private set; }

		public TRequest Request { get; private set; }

		public TResult Result { get; private set; }

		public event Action Success;

		public void OnSuccess(TResult result)
		{
			Result = result;

			if(Success != null)
				Success();
		}
	}
}
