/*
 * Private state for the main window. It holds the native structs used to answer the window-size
 * query when maximized, shared colour and scale tables, timing constants, and references to the
 * child windows and tray icon. The remaining fields are mutable flags and points that track the
 * clock and sales refresh, seat sorting and filtering, and the editing gestures on the seat
 * layout: press, drag, resize, rubber-band selection, snapping, seat-move drag and
 * click-or-rectangle picking.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BelvoVex.Windows {
	public partial class MainWindow : Window, ILocalizable, IDarkWindow {
		#region P/Invoke — 윈도우 최대화 시 작업 표시줄 영역 제외

		/// <summary>
		/// The sequential layout and field order must match the native MINMAXINFO, which is five
		/// consecutive points. Reordering or adding fields would misalign the values marshalled
		/// from the message pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MinMaxInfo {
			public NativePoint reserved;
			public NativePoint maxSize;
			public NativePoint maxPosition;
			public NativePoint minTrackSize;
			public NativePoint maxTrackSize;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct NativePoint {
			/// <summary>
			/// Both coordinates are 32-bit ints, matching the native POINT's LONG fields.
			/// </summary>
			public int x;
			public int y;
		}

		#endregion

		/// <summary>
		/// Three ascending-denominator ratios: 12/28, 4/28 and 1/28, which sum to 17/28, so they do
		/// not add up to one.
		/// </summary>
		private static readonly double[] _leaseTierRatios = { 3.0 / 7.0, 1.0 / 7.0, 1.0 / 28.0 };
		private static readonly TimeSpan _dbPopupDelay = TimeSpan.FromSeconds(60); // 60s

		// 배너/알림 표시 색상
		private static readonly System.Windows.Media.Brush _dangerFill = healthBrush(220, 38, 38); // 0xdc2626 
		private static readonly System.Windows.Media.Brush _dangerText = healthBrush(255, 255, 255); // white
		private static readonly System.Windows.Media.Brush _cautionFill = healthBrush(42, 34, 24); // 0x2a2218
		private static readonly System.Windows.Media.Brush _cautionLine = healthBrush(224, 169, 106); // 0xe0a96a

		/// <summary>
		/// Sixteen ascending steps from 50 to 200, ten apart; a neighbouring step is found by
		/// moving one index along this array.
		/// </summary>
		private static readonly int[] _scaleSteps = new int[] { 50, 60, 70, 80, 90, 100, 110, 120, 130, 140, 150, 160, 170, 180, 190, 200 };

		private const int _wmGetMinMaxInfo = 0x0024; // WM_GETMINMAXINFO
		private const int _salesRefreshSeconds = 60; // 상태바 매출 갱신 주기(초)
		private const int _snapGapMax = 20; // 맞댐 간격 최대(px)

		// 열린 창 (하나씩만 띄운다)
		private SystemSettingsWindow _systemSettingsWindow;
		private NotificationWindow _notificationWindow;
		private StoreManagementWindow _storeManagementWindow;
		private MemberManagementWindow _memberManagementWindow;
		private TransactionHistoryWindow _transactionHistoryWindow;
		private StoreLogWindow _storeLogWindow;
		private ProductManagementWindow _productManagementWindow;
		private ProductSalesWindow _productSalesWindow;
		private DailySalesWindow _dailySalesWindow;
		private MessageListWindow _messageWindow;

		// 트레이 아이콘과 메뉴
		private norveRio.wNotifyIcon _notifyIcon;
		private norveRio.wNotifyIcon.Menu _trayLogoutMenu;
		private norveRio.wNotifyIcon.Menu _trayExitMenu;

		// 시계·매출
		private DispatcherTimer _clockTimer;
		private int _salesTick;
		private bool _isSalesLoading;
		private Shift _openShift;
		private bool _isLoggingOut;

		// 좌석 정렬·필터·배치
		private bool _isFilling;
		private bool _isLoadingLanguages;
		private SeatSort _sort;
		private int[] _filterStates;
		private bool _isManualLayout;
		private bool _showLayoutGuides;
		private int _zTop;

		// 배치 편집 (선택·드래그·리사이즈)
		private Point _pressPoint;
		private Point _lastDragPoint;
		private bool _isPressed;
		private bool _isDragging;
		private bool _isRubberBanding;
		private Seat _pressSeat;
		private Seat _resizeSeat;
		private int _resizeStartScale;
		/// <summary>
		/// Each entry pairs a seat with its scale at the moment the gesture started.
		/// </summary>
		private List<(Seat seat, int scale)> _resizeOrigins;
		/// <summary>
		/// Each entry pairs a seat with its x and y at the moment the gesture started.
		/// </summary>
		private List<(Seat seat, double x, double y)> _dragOrigins;
		private HashSet<Seat> _rubberBandBase;

		// 스냅
		private Rect _snapBox;
		private List<Rect> _snapStatics;
		private bool _isAltUsedForSnap;

		// 좌석 이동 드래그
		private Seat _moveSource;
		private Seat _moveTarget;
		private Point _movePressPoint;
		private bool _isMoveDragging;
		private bool _isSeatMoveBusy;
		private FrameworkElement _moveContainer;
		private TranslateTransform _moveTransform;

		// 좌석 고르기 (클릭·사각형)
		private string _pickAnchorId;
		private Seat _pickClickSeat;
		private Point _pickPressPoint;
		private bool _isPickPressed;
		private bool _isPickBanding;
		private HashSet<Seat> _pickBandBase;

		// 좌석 정렬 선택 항목
		private sealed class SeatSortChoice {
			public SeatSort sort { get; init; }
			public string name { get; init; } = "";
		}
	}
}
