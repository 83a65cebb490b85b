using System;
using Draderel.Common.Logging;

namespace Draderel.Common.Utils
{
	public static class ExceptionUtils
	{
		/// <summary>
		/// Runs the action and logs what it throws at the given level (Nothing and Silent log
		/// nothing); the exception is passed on only when rethrow is set.
		/// </summary>
		public static void DoCatched(Action action, bool rethrow = false, Log.LogLevel logLevel = Log.LogLevel.Verbose)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				switch (logLevel)
				{
					case Log.LogLevel.Transaction: Log.Transaction("{0}", e); break;
					case Log.LogLevel.Verbose: Log.Verbose(e); break;
					case Log.LogLevel.Update: Log.Update("{0}", e); break;
					case Log.LogLevel.Info: Log.Info("{0}", e); break;
					case Log.LogLevel.Warning: Log.Warning(e); break;
					case Log.LogLevel.Error: Log.Error(e); break;
					case Log.LogLevel.Exception: Log.Exception(e); break;
					case Log.LogLevel.Wtf: Log.Wtf(e); break;
				}
				if (rethrow)
					throw;
			}
		}

		public static void DoCatched(Action action, Log.LogLevel onlyIf)
		{
			DoCatched(action, false, onlyIf);
		}

		public static void DoCatchedLogged(Action action)
		{
			DoCatched(action, false, Log.LogLevel.Error);
		}
	}
}
