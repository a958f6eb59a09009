/*
 * Hooks the AppDomain's unhandled-exception event and the task scheduler's unobserved-task event.
 * Aggregates are split into their leaf exceptions, and each one is logged. Logging goes through
 * reflection on norveRio.wLogger, so if that type or method is not found, logging is simply
 * skipped.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace norveRio
{
	public static class wUnhandledException
	{
		public static void set()
		{
			AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
			{
				AggregateException aggregateException = e.ExceptionObject as AggregateException;
				if (aggregateException != null)
				{
                    ReadOnlyCollection<Exception> exceptionList = aggregateException.Flatten().InnerExceptions;
                    if (exceptionList.Count() == 0)
						showException(aggregateException);
					else
						foreach (Exception exception in exceptionList)
							showException(exception);
				}
				else
				{
					Exception exception = e.ExceptionObject as Exception;
					// A thrown object that is not an Exception is ignored.
					if (exception == null)
						return;
					showException(exception);
				}
			};
			TaskScheduler.UnobservedTaskException += (sender, e) =>
			{
                ReadOnlyCollection<Exception> exceptionList = e.Exception.Flatten().InnerExceptions;
                if (exceptionList.Count() == 0)
					showException(e.Exception);
				else
					foreach (Exception exception in exceptionList)
						showException(exception);
				// Marks the task's exception as observed once its parts have been logged.
				e.SetObserved();
			};
		}

		private static void showException(Exception exception)
		{
			string message = $"0x{exception.HResult:X8} {exception.GetType()}: {exception.Message}\r\n{exception.StackTrace}";
			// Type.GetType with no assembly name searches the calling assembly and the core
			// library.
			Type wLogger = Type.GetType("norveRio.wLogger");
			wLogger?.GetMethod("log", new Type[] { typeof(Exception), typeof(string) })?.Invoke(null, new object[] { exception, null });
			// Flushing blocks until the logger's worker has written the queue, so the lines reach
			// the file before the handler returns.
			wLogger?.GetMethod("flush", Type.EmptyTypes)?.Invoke(null, null);
		}
	}
}
