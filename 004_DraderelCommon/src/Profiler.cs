using System;
using System.Diagnostics;

namespace Draderel.Common
{
	public static class Profiler
	{
		/// <summary>
		/// Runs the action and returns how long it took.
		/// </summary>
		public static TimeSpan Profile(Action action)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			action();
			stopwatch.Stop();
			return stopwatch.Elapsed;
		}
	}
}
