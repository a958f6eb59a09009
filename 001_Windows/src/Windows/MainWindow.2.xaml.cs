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
			public int x;
			public int y;
		}

		#endregion

		private static readonly double[] _leaseTierRatios = { 3.0 / 7.0, 1.0 / 7.0, 1.0 / 28.0 };
		private static readonly TimeSpan _dbPopupDelay = TimeSpan.FromSeconds(60); // 60s

		// 배너/알림 표시 색상
		private static readonly System.Windows.Media.Brush _dangerFill = healthBrush(220, 38, 38); // 0xdc2626 
		private static readonly System.Windows.Media.Brush _dangerText = healthBrush(255, 255, 255); // white
		private static readonly System.Windows.Media.Brush _cautionFill = healthBrush(42, 34, 24); // 0x2a2218
		private static readonly System.Windows.Media.Brush _cautionLine = healthBrush(224, 169, 106); // 0xe0a96a

		private static readonly int[] _scaleSteps = new int[] { 50, 60, 70, 80, 90, 100, 110, 120, 130, 140, 150, 160, 170, 180, 190, 200 };

		// 좌석 정렬 선택 항목
		private sealed class SeatSortChoice {
			public SeatSort sort { get; init; }
			public string name { get; init; } = "";
		}
	}
}
