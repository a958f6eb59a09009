/*
 * Logs for the whole process: static methods forward to one instance, which the first log call
 * creates if needed. Calling threads only format a line and append its UTF-8 bytes to a shared
 * in-memory queue under a lock. A background worker thread, woken through setEvent, opens the
 * day's file in append mode, drains the queue into it and closes it again on each wake. Flush sets
 * a flag, wakes the worker and blocks until the worker signals flushEvent after a drain. The queue
 * is capped at one mebibyte; lines that would pass the cap are dropped, and a marker line follows
 * the next drain.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace norveRio
{
	public class wLogger : wThread
	{
		private static wLogger logger;
		protected const int bufferSize = 1048576;
		private DateTime currentLogFileTime;
		private FileStream fileStream;
		private bool isBufferOverflowed;
		private bool isFlushing;
		private wEvent flushEvent;
		private string logFileName;
		private string logPath;
		private MemoryStream logQueue;
		private bool printConsole;
		private bool printDebug;
		private wTimestamp timestamp;

		/// <summary>
		/// Re-initializing flushes and stops the previous instance before replacing it.
		/// </summary>
		public static void initialize(string logFileName = null, string logPath = null)
		{
			logger?._deinitialize();
			logger = new wLogger();
			logger._initialize(logFileName, logPath);
		}

		public static void deinitialize()
		{
			logger?._deinitialize();
			logger = null;
		}

		public static bool isInitialized()
		{
			return logger != null;
		}

		public static void flush()
		{
			logger?._flush();
		}
				
		public static void log(Exception exception, string message = null)
		{
			if (logger == null)
				initialize();
			logger._log(exception, message);
		}

		public static void log(string message)
		{
			if (logger == null)
				initialize();
			logger._log(message);
		}

		/// <summary>
		/// Needs an existing instance, so initialize or a log call must come first.
		/// </summary>
		public static void setPrintConsole(bool value)
		{
			logger.printConsole = value;
		}

		public static void setPrintDebug(bool value)
		{
			logger.printDebug = value;
		}

		public void _initialize(string logFileName = null, string logPath = null)
		{
			// By default the file prefix is the app domain's friendly name and the folder is
			// "_logs" under wCommon.baseDirectory.
			this.logFileName = logFileName == null ? AppDomain.CurrentDomain.FriendlyName : logFileName;
			this.logPath = logPath == null ? Path.Combine(wCommon.baseDirectory, "_logs") : logPath;
			currentLogFileTime = default;
			flushEvent = new wEvent(false);
			logQueue = new MemoryStream();
			printConsole = false;
			printDebug = true;
			timestamp = new wTimestamp();
			// The worker runs as a background thread, so it does not keep the process alive; flush
			// or deinitialize gets queued lines written first.
			start("_wLogger", true);
		}

		public void _deinitialize()
		{
			// Flushes before stopping so queued lines are written while the worker is still
			// running.
			_flush();
			stop(true);
			flushEvent.Dispose();
			logQueue.Dispose();
		}

		public void _flush()
		{
			isFlushing = true;
			setEvent();
			// Blocks with no timeout until the worker's pass that handles isFlushing sets
			// flushEvent.
			flushEvent.wait(true, -1);
		}

		public void _log(Exception exception, string message = null, int elapsedMs = 0)
		{
			if (exception == null)
				return;
			List<Exception> exceptionList = new();
			AggregateException aggregateException = exception as AggregateException;
			if (aggregateException != null)
			{
				// Flatten yields the leaf exceptions of nested aggregates, and each becomes its
				// own entry. An aggregate with no inner exceptions is logged as itself.
				ReadOnlyCollection<Exception> potentialExceptionList = aggregateException.Flatten().InnerExceptions;
				if (potentialExceptionList.Count() == 0)
					exceptionList.Add(aggregateException);
				else
					exceptionList.AddRange(potentialExceptionList);
			}
			else
				exceptionList.Add(exception);
			foreach (Exception innerException in exceptionList)
				_log((message == null ? "" : message + Environment.NewLine) + string.Format("0x{0:X8} {1}: {2}{3}{4}", innerException.HResult, innerException.GetType(), innerException.Message, Environment.NewLine, innerException.StackTrace), elapsedMs);
		}

		public void _log(string message, int elapsedMs = 0)
		{
			if (message == null)
				return;
			DateTime time = DateTime.Now;
			// Gives the microseconds since the previous log line, because getDeltaMicro moves its
			// own reference point on each call.
			ulong microSeconds = timestamp.getDeltaMicro();
			if (elapsedMs > 0)
			{
				// A positive elapsedMs backdates the timestamp to when the timed work started and
				// zeroes the delta.
				time = time.AddMilliseconds(-elapsedMs);
				microSeconds = 0;
			}
			// Example: at 14:05:09.123, with 1,234,567 µs since the last line, the prefix is
			// "14:05:09.123 0001.234.567 ".
			string line = string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3} {4:D4}.{5:D3}.{6:D3} {7}{8}", time.Hour, time.Minute, time.Second, time.Millisecond, microSeconds / 1000000, microSeconds / 1000 % 1000, microSeconds % 1000, message, Environment.NewLine);
			if (printConsole)
				Console.Write(line);
			byte[] bytes = Encoding.UTF8.GetBytes(line);
			lock (logQueue)
			{
				// A line that would push the queue past bufferSize is dropped whole rather than
				// cut, and the flag records the drop.
				if (logQueue.Length + bytes.Length > bufferSize)
					isBufferOverflowed = true;
				else
					logQueue.Write(bytes, 0, bytes.Length);
			}
			// Wakes the worker; several lines logged before it wakes are drained in one pass.
			setEvent();
		}
				
		protected override bool begin()
		{
			try
			{
				// A failure to create the folder is ignored. The file open then fails, and lines
				// stay queued until a later pass can open it.
				Directory.CreateDirectory(logPath);
			}
			catch
			{
			}
			return true;
		}

		protected override bool run()
		{
			// Clears the event after waking, so lines logged during the drain set it again and
			// cause another pass.
			waitEvent(true);
			DateTime t = DateTime.Now;
			// Each pass ends by closing the file, so in practice the file is reopened on every
			// pass under a name built from the current date, as "{prefix} YYYY-MM-DD.log".
			if (fileStream == null || t.Day != currentLogFileTime.Day || t.Month != currentLogFileTime.Month || t.Year != currentLogFileTime.Year)
			{
				_close();
				string fileName = Path.Combine(logPath, string.Format("{0} {1:D4}-{2:D2}-{3:D2}.log", logFileName, t.Year, t.Month, t.Day));
				try
				{
					// The share flags let other processes read, write or delete the file while it
					// is open.
					fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
				}
				catch
				{
				}
				if (fileStream != null)
				{
					try
					{
						// The header bytes go only into an empty file, so appending to an existing
						// day's file does not repeat them.
						if (fileStream.Length == 0)
							_writeFile(new byte[] { 0xef, 0xbb, 0xbf });
					}
					catch
					{
					}
					currentLogFileTime = t;
				}
			}
			if (fileStream != null)
			{
				// Loops because lines may be queued while the previous batch is written outside
				// the lock. The snapshot and the reset happen together under the lock, so no line
				// is lost or written twice.
				while (logQueue.Length > 0)
				{
					byte[] fileByteQueue;
					lock (logQueue)
					{
						fileByteQueue = logQueue.ToArray();
						logQueue.SetLength(0);
					}
					_writeFile(fileByteQueue);
				}
				// The marker is written after the drained lines, not at the place where lines were
				// dropped.
				if (isBufferOverflowed)
				{
					isBufferOverflowed = false;
					_writeFile(Encoding.UTF8.GetBytes("[Buffer Overflow]" + Environment.NewLine));
				}
				// Because the file is closed here, the next pass picks the file name again from
				// the date at that time.
				_close();
			}
			// If the file could not be opened, a flush still completes here, but the queued lines
			// remain in memory.
			if (isFlushing)
			{
				isFlushing = false;
				flushEvent.set();
			}
			return true;
		}
				
		protected override void end()
		{
			_close();
		}

		protected void _close()
		{
			if (fileStream == null)
				return;
			try
			{
				fileStream.Close();
			}
			catch
			{
			}
			try
			{
				fileStream.Dispose();
			}
			catch
			{
			}
			fileStream = null;
			// Resetting the stored day makes the next pass choose the file name afresh.
			currentLogFileTime = default;
		}

		public void _setPrintDebug(bool value)
		{
			printDebug = value;
		}

		protected void _writeFile(byte[] buffer)
		{
			try
			{
				// Write failures are swallowed, and by then the bytes have already been removed
				// from the queue.
				fileStream?.Write(buffer, 0, buffer.Length);
			}
			catch
			{
			}
		}
	}
}
