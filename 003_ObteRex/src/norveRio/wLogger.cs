/*
 * Process-wide logger. Callers format each line with the wall-clock time and the microseconds
 * since the previous line, then append it as UTF-8 to an in-memory queue under a lock. A
 * background thread wakes on the thread event, appends the queue to a per-day file and closes the
 * file again. The queue is capped at 1 MiB; lines that would exceed the cap are dropped, and a
 * marker is written after the next drain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace norveRio
{
public class wLogger : wThread
{
	protected const int bufferSize = 1024 * 1024;
	private static wLogger logger;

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

	public static void initialize(string logFileName = null, string logPath = null)
	{
		// A previous instance is flushed and its thread stopped first, so its queued lines reach
		// disk before it is replaced.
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
		this.logFileName = logFileName ?? AppDomain.CurrentDomain.FriendlyName;
		this.logPath = logPath ?? Path.Combine(wCommon.baseDirectory, "_logs");
		currentLogFileTime = new DateTime();
		flushEvent = new wEvent();
		logQueue = new MemoryStream();
		printConsole = false;
		printDebug = true;
		timestamp = new wTimestamp();

		start("_wLogger");
	}

	public void _deinitialize()
	{
		// Flushing before stop makes the worker write pending lines; the event and queue are
		// disposed only after the thread has exited.
		_flush();
		stop(true);

		flushEvent.Dispose();
		logQueue.Dispose();
	}

	public void _flush()
	{
		isFlushing = true;
		setEvent();
		// Blocks until the worker sees isFlushing at the end of a pass and sets flushEvent;
		// waiting with reset rearms the event for the next flush.
		flushEvent.wait(true);
	}

	public void _log(Exception exception, string message = null, int elapsedMs = 0)
	{
		if (exception == null)
			return;

		var exceptions = new List<Exception>();

		if (exception is AggregateException ae)
		{
			var collection = ae.Flatten().InnerExceptions;

			// Flattening gives each nested inner exception its own entry; an aggregate with none
			// is logged as itself.
			if (collection.Count == 0)
				exceptions.Add(ae);
			else
				exceptions.AddRange(collection);
		}
		else
		{
			exceptions.Add(exception);
		}

		foreach (var it in exceptions)
		{
			var text = $"0x{it.HResult:X8} {it.GetType()}: {it.Message}{Environment.NewLine}{it.StackTrace}";

			_log((message == null ? "" : message + Environment.NewLine) + text, elapsedMs);
		}
	}

	public void _log(string message, int elapsedMs = 0)
	{
		if (message == null)
			return;

		var dt = DateTime.Now;
		var microSeconds = timestamp.getDeltaMicro();

		// A positive elapsedMs back-dates the time by that many milliseconds and prints a zero
		// delta; the delta baseline still advances.
		if (elapsedMs > 0)
		{
			dt = dt.AddMilliseconds(-elapsedMs);
			microSeconds = 0;
		}

		// With 1,234,567 microseconds since the last line, the second field reads 0001.234.567.
		var line = $"{dt.Hour:D2}:{dt.Minute:D2}:{dt.Second:D2}.{dt.Millisecond:D3}" +
			$" {microSeconds / 1000000:D4}.{(microSeconds / 1000) % 1000:D3}.{microSeconds % 1000:D3}" +
			$" {message}{Environment.NewLine}";

		if (printConsole)
			Console.Write(line);

		if (printDebug)
			Debug.WriteLine(line);

		var bytes = Encoding.UTF8.GetBytes(line);

		lock (logQueue)
		{
			// Console and debug output has already happened, so a line dropped here still appears
			// there.
			if (logQueue.Length + bytes.Length > bufferSize)
			{
				isBufferOverflowed = true;
				return;
			}

			logQueue.Write(bytes, 0, bytes.Length);
		}

		setEvent();
	}

	protected override bool begin()
	{
		try
		{
			Directory.CreateDirectory(logPath);
		}
		catch
		{
		}

		return true;
	}

	protected override bool run()
	{
		waitEvent(true);

		var now = DateTime.Now;

		// Every pass ends with _close, so fileStream is null here each time and the file named for
		// today's date is reopened in append mode. A failed open leaves the queue in memory for a
		// later pass.
		if (fileStream == null ||
			now.Day != currentLogFileTime.Day ||
			now.Month != currentLogFileTime.Month ||
			now.Year != currentLogFileTime.Year)
		{
			_close();

			var filePathName =
				Path.Combine(logPath, $"{logFileName} {now.Year:D4}-{now.Month:D2}-{now.Day:D2}.log");

			try
			{
				fileStream = new FileStream(filePathName,
					FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
			}
			catch
			{
			}

			if (fileStream != null)
			{
				try
				{
					// The three-byte prefix goes only into a new, empty file, not into one being
					// appended to.
					if (fileStream.Length == 0)
						_writeFile(new byte[] { 0xef, 0xbb, 0xbf });
				}
				catch
				{
				}

				currentLogFileTime = now;
			}
		}

		if (fileStream != null)
		{
			while (logQueue.Length > 0)
			{
				byte[] buffer;

				// The snapshot and clear happen under the lock and the write happens outside it,
				// so producers never wait on disk I/O. The loop repeats for lines queued
				// meanwhile.
				lock (logQueue)
				{
					buffer = logQueue.ToArray();
					logQueue.SetLength(0);
				}

				_writeFile(buffer);
			}

			if (isBufferOverflowed)
			{
				isBufferOverflowed = false;
				_writeFile(Encoding.UTF8.GetBytes("[Buffer Overflow]" + Environment.NewLine));
			}

			_close();
		}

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
		currentLogFileTime = new DateTime();
	}

	public void _setPrintDebug(bool value)
	{
		printDebug = value;
	}

	protected void _writeFile(byte[] buffer)
	{
		try
		{
			fileStream?.Write(buffer);
		}
		catch
		{
		}
	}
}
}
