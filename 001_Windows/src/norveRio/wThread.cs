/*
 * Runs a loop on a dedicated thread between begin and end hooks, using either the overridable run
 * or a callback passed to the static run. A ManualResetEventSlim is the wake signal: setEvent
 * wakes a loop blocked in waitEvent. stop sets a pending flag and then the event, so the loop can
 * exit after its current pass. When the loop ends, the thread clears its own state under the lock,
 * so isRunning becomes false and start can be called again.
 */
using System.Threading;

namespace norveRio
{
	public class wThread
	{
		private Func<wThread, bool> _callback; // If it returns false, _run will break
		private readonly object _lock = new();
		private ManualResetEventSlim _event;
		private Thread _handle;
		private bool _isStopPending;

		public static wThread run(Func<wThread, bool> callback, string name)
		{
			wThread thread = new()
			{
				_callback = callback
			};
			thread.start(name, true);
			return thread;
		}

		public bool start(string name, bool isBackground = true)
		{
			lock (_lock)
			{
				// A second start while the thread is running returns false and leaves that thread
				// alone.
				if (_handle != null)
					return false;
				try
				{
					_event = new ManualResetEventSlim();
					_isStopPending = false;
					_handle = new Thread(_run)
					{
						IsBackground = isBackground,
						Name = name
					};
					_handle.Start();
					return true;
				}
				catch
				{
					clear();
				}
				return false;
			}
		}

		public void stop(bool wait)
		{
			lock (_lock)
			{
				if (_handle == null)
					return;
				// The flag is checked only between passes, so a pass blocked in waitEvent needs
				// this setEvent to finish.
				_isStopPending = true;
				setEvent();
			}
			if (wait)
				waitForStop();
		}

		public Thread getHandle()
		{
			return _handle;
		}

		public int getId()
		{
			return _handle.ManagedThreadId;
		}

		public ThreadPriority getPriority()
		{
			return _handle.Priority;
		}

		public bool isRunning()
		{
			return _handle != null;
		}
		
		public bool isStopPending()
		{
			return _isStopPending;
		}

		public void resetEvent()
		{
			_event?.Reset();
		}

		public void setEvent()
		{
			_event?.Set();
		}

		public void setPriority(ThreadPriority priority)
		{
			_handle.Priority = priority;
		}

		public void waitEvent(bool reset, int timeout = -1)
		{
			// A timeout of -1 waits with no limit. With reset, the event is cleared right after
			// waking, so only later sets wake the next wait.
			_event?.Wait(timeout);
			if (reset)
				resetEvent();
		}

		public void waitForStop()
		{
			try
			{
				_handle?.Join();
			}
			catch
			{
			}
		}

		protected virtual bool begin()
		{
			return true; // If this method returns false, end will not be called
		}

		protected virtual bool run()
		{
			return false; // If this method returns false, _run will break
		}

		protected virtual void end()
		{
		}

		private void _run(object arg)
		{
			// When begin fails, the loop and end are skipped, but the state is still cleared
			// below.
			if (begin())
			{
				if (_callback == null)
				{
					while (!_isStopPending && run())
                    { }
				}
				else
                {
					while (!_isStopPending && _callback(this))
					{ }
				}
				end();
			}
			lock (_lock)
			{
				clear();
			}
		}

		private void clear()
		{
			// Clearing the callback makes a thread from the static run one-shot: a later start
			// would run the virtual run instead.
			_callback = null;
			_event.Dispose();
			_event = null;
			_handle = null;
			_isStopPending = false;
		}
	}
}
