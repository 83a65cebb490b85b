/*
 * Turns level calls into LogMessage objects and hands each one to a single LogProvider along with
 * the writeLive flag. Every level comes in three forms: an Exception overload that formats it
 * under "Unhandled Exception {0}", a params overload, and an Array method that does the work.
 * Building a message walks the call stack to name the calling class and method. Formatting expands
 * exceptions into multi-line reports that include inner exceptions. The source object is stamped
 * on every message so a provider can ignore what its own Logger wrote.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Draderel.Common.Utils;
using Draderel.Utils;

namespace Draderel.Common.Logging
{
	public class Logger
	{
		private readonly LogProvider provider;
		private readonly object source;
		private readonly bool writeLive;

		public LogProvider Provider
		{
			get
			{
				return provider;
			}
		}

		public Logger(LogProvider provider, object source, bool writeLive = false)
		{
			this.provider = provider;
			this.source = source;
			this.writeLive = writeLive;
		}

		/// <summary>
		/// Logs at Info the current Windows account, its groups translated to account names, and
		/// the built-in roles it holds. On any failure, such as a group SID that can't be
		/// translated, the exception is appended to the text instead.
		/// </summary>
		public void Identity(string app)
		{
			var sb = new StringBuilder();

			try {
				var identity = WindowsIdentity.GetCurrent();
				if(identity != null) {
					sb.AppendLine($"Executing {app} as {identity.Name} with the groups");
					sb.AppendLine();

					foreach(var group in identity.Groups) {
						var sid = group.Translate(typeof(NTAccount));
						sb.Append(" -");
						sb.AppendLine(sid.ToString());
					}

					sb.AppendLine();
					sb.AppendLine("and is in");
					sb.AppendLine();

					var principal = new WindowsPrincipal(identity);

					foreach(WindowsBuiltInRole role in Enum.GetValues(typeof(WindowsBuiltInRole))) {
						if(principal.IsInRole(role)) {
							sb.Append(" -");
							sb.AppendLine(role.ToString());
						}
					}
				} else {
					sb.AppendLine("Could not get identity");
				}
			} catch (Exception e) {
				sb.AppendLine("Could not get identity");
				sb.AppendLine(e.ToString());
			}

			Info(sb.ToString());
		}

		public void Methods(params string[] args)
		{
			var method = new object[args.Length];
			for (var i = 0; i < args.Length; i++)
			{
				method[i] = args[i];
			}
			Method(method);
		}

		public void Method(params object[] args)
		{
			MethodArray(args);
		}

		/// <summary>
		/// FindMethod is called here and again inside CreateLogMessage. The message text is the
		/// caller's type, '::', the method name and the given arguments.
		/// </summary>
		public void MethodArray(object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Verbose, CreateMethodTrace(FindMethod(), args)), writeLive);
		}

		public void Transaction(Exception e)
		{
			Transaction("Unhandled Exception {0}", e);
		}

		public void Transaction(string message, params object[] args)
		{
			TransactionArray(message, args);
		}

		public void TransactionArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Transaction, Format(message, args)), writeLive);
		}

		public void Verbose(Exception e)
		{
			Verbose("Unhandled Exception {0}", e);
		}

		public void Verbose(string message, params object[] args)
		{
			VerboseArray(message, args);
		}

		public void VerboseArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Verbose, Format(message, args)), writeLive);
		}

		public void Update(string message, params object[] args)
		{
			UpdateArray(message, args);
		}

		public void UpdateArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Update, Format(message, args)), writeLive);
		}

		public void Info(string message, params object[] args)
		{
			InfoArray(message, args);
		}

		public void InfoArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Info, Format(message, args)), writeLive);
		}

		public void Warning(Exception e)
		{
			Warning("Unhandled Exception {0}", e);
		}

		public void Warning(string message, params object[] args)
		{
			WarningArray(message, args);
		}

		public void WarningArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Warning, Format(message, args)), writeLive);
		}

		public void Error(Exception e)
		{
			Error("Unhandled Exception {0}", e);
		}

		public void Error(string message, params object[] args)
		{
			ErrorArray(message, args);
		}

		public void ErrorArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Error, Format(message, args)), writeLive);
		}

		public void Exception(Exception e)
		{
			Exception("Unhandled Exception {0}", e);
		}

		public void Exception(string message, params object[] args)
		{
			ExceptionArray(message, args);
		}

		public void ExceptionArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Exception, Format(message, args)), writeLive);
		}

		public void Wtf(Exception e)
		{
			Wtf("Unhandled Exception {0}", e);
		}

		public void Wtf(string message, params object[] args)
		{
			WtfArray(message, args);
		}

		public void WtfArray(string message, object[] args)
		{
			provider.Handle(CreateLogMessage(Log.LogLevel.Wtf, Format(message, args)), writeLive);
		}

		/// <summary>
		/// Class and method stay "null" when the message is null, no method is found or reflection
		/// throws. The method name carries its parameter list.
		/// </summary>
		private LogMessage CreateLogMessage(Log.LogLevel level, string message)
		{
			var method = FindMethod();

			var className = "null";
			var methodName = "null";
			try
			{
				if (message != null && method != null)
				{
					className = method.DeclaringType.Name;
					methodName = $"{method.Name}({method.GetParameters().Implode(",")})";
				}
			}
			catch (Exception)
			{
				//catch all here. 
			}

			return new LogMessage(
				DateTime.Now,
				level,
				className,
				methodName,
				Thread.CurrentThread.Name ?? "null",
				message,
				source
			);
		}

		/// <summary>
		/// Returns the first of the top six stack frames not declared in Logger or Log. For
		/// Log.Info the frames are FindMethod, CreateLogMessage, InfoArray and Log.Info, so frame
		/// 4, the caller, is returned when nothing is inlined. If no frame qualifies, frame 3 is
		/// returned unchecked.
		/// </summary>
		private static MethodBase FindMethod()
		{
			try
			{
				for (int i = 0; i < 6; i++)
				{
					var sf = new StackFrame(i);
					var method = sf.GetMethod();
					ExceptionUtils.DoCatched(() => sf = null, false, Log.LogLevel.Warning); //make sure we don't have a memory leak ;)
					if (method != null && method.DeclaringType != typeof(Logger) && method.DeclaringType != typeof(Log))
						return method;
				}
			}
			catch (Exception)
			{
				//catch all here. 
			}
			var sf3 = new StackFrame(3);
			var ms = sf3.GetMethod();
			ExceptionUtils.DoCatched(() => sf3 = null, false, Log.LogLevel.Warning);//make sure we don't have a memory leak ;)
			return ms;
		}

		private string Format(string message, params object[] args)
		{
			// Without arguments the message is returned as is, so braces in plain text never reach
			// string.Format. With arguments, each one is first converted by FormatType.
			return args.Length == 0 ? message : string.Format(message, args.Select(FormatType).ToArray());
		}

		/// <summary>
		/// Null becomes "null", and strings are returned as they are. Value types use their own
		/// ToString. Exceptions become a report with call trace, message, source, target site and
		/// stack trace, recursing into inner exceptions. Anything else, or a report that fails,
		/// goes to TextUtils.ToString.
		/// </summary>
		private static string FormatType(object obj)
		{
			if (obj == null)
				return "null";

			var str = obj as string;
			if (str != null)
				return str;

			if (obj.GetType().IsValueType)
				return obj.ToString();

			if (obj is Exception)
			{
				try
				{
					var ex = obj as Exception;
					var sb = new StringBuilder();

					sb.AppendFormat("{0}: {1}", CreateCallTrace(ex), ex.GetType().Name);
					sb.AppendLine();
					sb.AppendFormat("|--Message: {0}", ex.Message);
					sb.AppendLine();
					sb.AppendFormat("|--Source: {0}", ex.Source);
					sb.AppendLine();
					sb.AppendFormat("|--TargetSite: {0}", TextUtils.ToString(ex.TargetSite));
					sb.AppendLine();
					sb.AppendLine("|");
					sb.AppendFormat("\\--StackTrace: {0}", ex.StackTrace);
					sb.AppendLine();
					sb.AppendLine();

					if (ex.InnerException != null)
					{
						try
						{
							sb.AppendLine("---Inner:");
							sb.AppendLine();
							sb.AppendLine(FormatType(ex.InnerException));
						}
						catch (Exception)
						{
						}
					}
					return sb.ToString();
				}
				catch (Exception)
				{
					//ignore
				}
			}
			return TextUtils.ToString(obj);
		}

		private static string CreateCallTrace(Exception e)
		{
			try
			{
				// An exception that was created but never thrown has a null TargetSite, so
				// CreateMethodTrace throws and the trace becomes empty.
				var first = CreateMethodTrace(new StackFrame(2).GetMethod());
				var second = CreateMethodTrace(e.TargetSite);

				return $"{first} ==> {second}";
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string CreateMethodTrace(MethodBase method, params object[] args)
		{
			// DeclaringType is null for module-level methods, hence the fallback name; a null
			// method throws.
			var typeName = method.DeclaringType != null ? method.DeclaringType.Name : "Unknown Type";

			return $"{typeName}::{method.Name}({args.Implode(", ")})";
		}
	}	
}
