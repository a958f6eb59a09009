/*
 * Puts a Windows Forms tray icon with a context menu into a WPF application and rebuilds it when
 * the taskbar's notification window changes, as after the shell restarts. A one-second
 * DispatcherTimer polls that window's handle. A change to a non-zero handle schedules a debounced
 * rebuild, which disposes the icon and timer, starts a new timer and builds the menu and icon
 * again on the WPF dispatcher. The constructor only starts this timer, and the first icon is
 * created through the same path. Menu entries keep their own state and pass property changes to
 * the dispatcher, so the live items follow them.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace norveRio
{
	public class wNotifyIcon : IDisposable
	{
		/// <summary>
		/// A menu entry whose menuItem is replaced at each registration. Its setters store values
		/// on the UI thread and copy them to the current item.
		/// </summary>
		public class Menu
		{
			public EventHandler eventHandler;
			public Bitmap icon;
			public string iconResourceAbsolutePath;
			private bool _isEnabled;
			public bool isSeparator;
			private bool _isVisible;
			public ToolStripItem menuItem;
			public object tag;
			private string _title;

			public bool isEnabled
			{
				get
				{
					return _isEnabled;
				}
				set
				{
					// Invoke runs synchronously, so the value is stored before the setter returns.
					// While menuItem is still null, the value is only kept for the next build.
					Application.Current.Dispatcher.Invoke(() =>
					{
						_isEnabled = value;
						if (menuItem != null)
							menuItem.Enabled = _isEnabled;
					});
				}
			}

			public bool isVisible
			{
				get
				{
					return _isVisible;
				}
				set
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						_isVisible = value;
						if (menuItem != null)
							menuItem.Visible = _isVisible;
					});
				}
			}

			public string title
			{
				get
				{
					return _title;
				}
				set
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						_title = value;
						// Only a real menu item shows the title; a separator entry keeps it
						// without displaying it.
						if (toolStripMenuItem != null)
							toolStripMenuItem.Text = _title;
					});
				}
			}

			public ToolStripMenuItem toolStripMenuItem => menuItem as ToolStripMenuItem;
						
			public ToolStripSeparator toolStripSeparator => menuItem as ToolStripSeparator;
									
			/// <summary>
			/// These setters go through Application.Current.Dispatcher, so a WPF Application must
			/// exist before a Menu is created.
			/// </summary>
			public Menu()
			{
				isEnabled = true;
				isVisible = true;
			}
		}
				
		[DllImport("user32.dll")]
		public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
		private EventHandler clickEventHandler;
		private DispatcherTimer dispatcherTimer;
		private EventHandler doubleClickEventHandler;
		private Icon icon;
		private string iconResourceAbsolutePath;
		private int lastReregisterTime;
		private IntPtr? lastTrayIconWindow;
		private Menu[] menus;
		private NotifyIcon notifyIcon;
		private string title;
		private Window window;
				
		public wNotifyIcon(Window window, Icon icon, string iconResourceAbsolutePath, string title, params Menu[] menus)
		{
			this.window = window;
			this.icon = icon;
			this.iconResourceAbsolutePath = iconResourceAbsolutePath;
			this.title = title;
			this.menus = menus;
			startTimer();
		}

		public wNotifyIcon(Window window, string iconResourceAbsolutePath, string title, params Menu[] menus)
			: this(window, null, iconResourceAbsolutePath, title, menus)
		{
		}
				
		private Bitmap createBitmap(string iconResourceAbsolutePath)
		{
			if (iconResourceAbsolutePath == null)
				return null;
			try
			{
				// The path must be an absolute URI to a resource of the running application; any
				// failure yields null.
				using (Stream stream = Application.GetResourceStream(new Uri(iconResourceAbsolutePath, UriKind.Absolute)).Stream)
					return new Bitmap(Image.FromStream(stream));
			}
			catch
			{
			}
			return null;
		}

		private Icon createIcon(string iconResourceAbsolutePath)
		{
			if (iconResourceAbsolutePath == null)
				return null;
			try
			{
				using (Stream stream = Application.GetResourceStream(new Uri(iconResourceAbsolutePath, UriKind.Absolute)).Stream)
					return new Icon(stream);
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Looks up the taskbar window, then its notification-area child. It returns IntPtr.Zero
		/// when either is missing, never null, so only the initial null in lastTrayIconWindow
		/// differs from every result.
		/// </summary>
		private IntPtr? findTrayIconWindow()
		{
			IntPtr window = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);
			if (window == IntPtr.Zero)
				return IntPtr.Zero;
			window = FindWindowEx(window, IntPtr.Zero, "TrayNotifyWnd", null);
			if (window == IntPtr.Zero)
				return IntPtr.Zero;
			return window;
		}
		
		private static int getTimerMs()
		{
			// Converts the stopwatch timestamp to milliseconds, truncated to int. The value 0 also
			// means "no rebuild pending" in lastReregisterTime.
			return (int)(Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency);
		}

		/// <summary>
		/// Builds fresh items on each call, so after a rebuild each Menu.menuItem points into the
		/// current context menu.
		/// </summary>
		private void register()
		{
			// Menu
			ContextMenuStrip contextMenuStrip = new();
			foreach (Menu menu in menus)
			{
				if (menu.isSeparator)
				{
					menu.menuItem = new ToolStripSeparator
					{
						Visible = menu.isVisible
					};
					// Separator entries get the click handler too, like normal items.
					if (menu.eventHandler != null)
						menu.menuItem.Click += menu.eventHandler;
				}
				else
				{
					menu.menuItem = new ToolStripMenuItem
					{
						Enabled = menu.isEnabled,
						Image = menu.icon == null ? createBitmap(menu.iconResourceAbsolutePath) : menu.icon,
						Text = menu.title,
						Visible = menu.isVisible
					};
					if (menu.eventHandler != null)
						menu.menuItem.Click += menu.eventHandler;
				}
				contextMenuStrip.Items.Add(menu.menuItem);
			}
						
			// Icon
			notifyIcon = new NotifyIcon
			{
				ContextMenuStrip = contextMenuStrip,
				Icon = icon == null ? createIcon(iconResourceAbsolutePath) : icon,
				Text = title,
				Visible = true
			};
			// The handler fields are read at click time, so setters called later still take
			// effect.
			notifyIcon.Click += (s, e) =>
			{
				if (clickEventHandler != null)
					clickEventHandler(s, e);
			};
			notifyIcon.DoubleClick += (s, e) =>
			{
				if (doubleClickEventHandler != null)
					doubleClickEventHandler(s, e);
				else if (window != null)
				{
					window.Show();
					if (window.WindowState == WindowState.Minimized)
						window.WindowState = WindowState.Normal;
					window.Activate();
				}
			};
		}

		/// <summary>
		/// Called by the timer with a sender, and by startTimer with both arguments null, which
		/// skips the wait.
		/// </summary>
		private void registerTimer(object sender, EventArgs e)
		{
			// Check if the explorer is running
			IntPtr? newTrayIconWindow = findTrayIconWindow();
			IntPtr? oldTrayIconWindow = lastTrayIconWindow;
			// An unchanged handle needs nothing. The first call always gets past this check
			// because lastTrayIconWindow starts as null.
			if (oldTrayIconWindow == newTrayIconWindow)
				return;
			lastTrayIconWindow = oldTrayIconWindow = newTrayIconWindow;
			// A missing tray (Zero) is recorded but not acted on; the rebuild happens when a real
			// handle appears.
			if (oldTrayIconWindow == IntPtr.Zero)
				return;

			// Set the thread to rerun every 1 second if the event is triggered multiple times
			lock (this)
			{
				int value = lastReregisterTime;
				lastReregisterTime = getTimerMs();
				// A non-zero previous value means a task is already waiting, and the time just
				// stored pushes its deadline back.
				if (value != 0)
					return;
				// The direct call from startTimer clears the marker at once, since that path does
				// not wait.
				if (sender == null && e == null)
					lastReregisterTime = 0;
			}
			Task.Run(() =>
			{
				// Waits until 1000 ms pass with no new change. Example: a change at 5000 ms starts
				// a 1000 ms sleep, and a second change at 5400 updates lastReregisterTime. At 6000
				// the remaining time is 400, so the loop sleeps again and the rebuild runs at
				// 6400.
				while (sender != null || e != null)
				{
					int remainingMs;
					lock (this)
					{
						remainingMs = 1000 - (getTimerMs() - lastReregisterTime);
						if (remainingMs <= 0)
							lastReregisterTime = 0;
					}
					if (remainingMs <= 0)
						break;
					Thread.Sleep(remainingMs);
				}
				// The rebuild runs on the UI thread. Dispose stops the old timer, startTimer's
				// direct call returns early because the handle is already recorded, and register
				// then creates the new icon.
				Application.Current.Dispatcher?.Invoke(() =>
				{
					Dispose();
					startTimer();
					register();
				});
			});
		}

		private void startTimer()
		{
			// At construction this takes the null-argument path and schedules the first register.
			registerTimer(null, null);
			dispatcherTimer = new DispatcherTimer();
			dispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000);
			dispatcherTimer.Tick += registerTimer;
			dispatcherTimer.Start();
		}
		
		/// <summary>
		/// Menus and handlers stay in place, so a later rebuild can reuse them.
		/// </summary>
		public void Dispose()
		{
			dispatcherTimer?.Stop();
			dispatcherTimer = null;
			notifyIcon?.Dispose();
			notifyIcon = null;
		}

		public Menu findMenuByTag(object tag)
		{
			// Compares tags with == on object, which is reference equality, and returns null when
			// no entry matches.
			return menus.FirstOrDefault(i => i.tag == tag);
		}
				
		public Menu[] getMenus()
		{
			return menus;
		}

		public void setMenuClickEventHandler(EventHandler clickEventHandler)
		{
			this.clickEventHandler = clickEventHandler;
		}

		public void setMenuDoubleClickEventHandler(EventHandler doubleClickEventHandler)
		{
			this.doubleClickEventHandler = doubleClickEventHandler;
		}
	}
}
