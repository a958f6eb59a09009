using BelvoVex.Models;
using BelvoVex.Models.Collections;
using BelvoVex.Utils;
using MongoDB.Driver;
using SevenZip;
using System;
using System.IO;
using norveRio;
using static BelvoVex.Models.AppBaseSettings;

namespace BelvoVex {
	public static partial class Global {
		public static async System.Threading.Tasks.Task<bool> checkMongoConnectionAsync(MongoClientSettings mongoClientSettings) {
			try {
				await wMongo.checkConnectionAsync(mongoClientSettings);
				return true;
			} catch {
			}

			return false;
		}

		#region Paths
		public static string appDataPath { get; private set; } = string.Empty;
		public static string timeTrackingLocalDbDataPath { get; private set; } = string.Empty;
		#endregion Paths

		#region AppSettings
		public static AppBaseSettings? settings { get; set; } = null;
		public static bool isDbReady { get; set; } = false;
		/// <summary>
		/// 집계 접두사와 중앙이 쓴 Client가 평시 이름(접두사 없음)의 DB로 건너가는 전환이 진행 중인지.
		/// </summary>
		public static bool isMigrationActive { get; private set; } = false;

		/// <summary>집계 접두사와 Client가 평시 이름의 DB로 건너가는 전환에 들어간다. 끝나면 Wmsc로 재시작한다.</summary>
		public static void beginMigration() {
			isMigrationActive = true;
		}

		/// <summary>
		/// 설정 파일(<see cref="AppBaseSettings.localSettingsPath"/>)에 프로세스 간 잠금을 걸고 메모리 사본을 기록한다.
		/// 사본(settings/storePath)은 라이선스에서 복원된 값이라 임대가 만료되면 무효가 된다.
		/// 이미 연 경로에 이름 없는 잠금(CFileLock)을 거는 형식으로 다시 쓰면 파일이 0바이트로 잘린다 —
		/// 이 함수는 단 하나의 기록 경로다.
		/// </summary>
		public static void saveSettings() {
			if (settings == null) {
				return;
			}

			lock (wCommon.getLock(settings)) {
				using (FileStream fs = File.Open(AppBaseSettings.localSettingsPath, FileMode.Create, FileAccess.Write, FileShare.None))
				using (StreamWriter sw = new StreamWriter(fs, wCommon.defaultEncoding)) {
					sw.Write(wJson.serialize(settings));
				}
			}
		}

		public static bool isSnackIconHide {
			get; set;
		} = false;

		public static bool isMainOpen {
			get; set;
		} = false;
		public static bool isAutoShow {
			get; set;
		} = false;

		/// <summary>
		/// 화면 표시용 카운터 정보 캐시. 서버에서 받아 갱신. 없는 경우가 대부분.
		/// </summary>
		public static CounterLocal? currentCounter {
			get; set;
		} = null;

		/// <summary>
		/// 서버 인터넷 도메인별 집계 접두사.
		/// 에이전트는 이 접두사를 붙인 컬렉션으로만 운영 DB에 쓴다 (문서 D4).
		/// 값은 `CollectionPrefix`. Proc/WCM은 중앙 에이전트의 DB로 전환된다.
		/// </summary>
		public static string domainSet { get; set; } = Domain2.kr;
		public static string domain2Prefix => Domain2.toPrefix(Global.domainSet);

		public static EncDec encDec = new EncDec();
		public static RentalClickMonitoring rentalClickMonitoring = new RentalClickMonitoring();

		/// <summary>대등통신 연결(`PeerLink`) — 프로세스 수명 유지, 끊기면 폴링 폴백.</summary>
		public static System.Threading.Tasks.Task peerTask = System.Threading.Tasks.Task.CompletedTask;
		public static void closePeerLink() {
			if (Proc.instance != null) {
				Proc.instance.closedProc = true;
			}

			while (!peerTask.IsCompleted) {
				wCommon.doEvent();
				System.Threading.Thread.Sleep(50);
			}

			if (Proc.instance != null) {
				Proc.instance.closedProc = false;
			}
		}

		/// <summary>
		/// 백업 루트 경로. 카운터(스냅샷) 소관이라 로컬 설정이 아닌 `currentCounter.backupPath`를 쓴다
		/// (`Utils/BackupStore.cs` 참고). 상대 경로는 install 루트 기준으로 해석.
		/// </summary>
		public static string storePath {
			get {
				string raw = (Global.currentCounter?.backupPath ?? "").Trim();
				if (raw.Length == 0) {
					return string.Empty;
				}

				try {
					if (Path.IsPathRooted(raw)) {
						return Path.GetFullPath(raw);
					}

					return wCommon.combinePath(wCommon.getStartupPath(), raw);
				} catch {
					return raw;
				}
			}
		}
		#endregion AppSettings

		#region SevenZipCompressor
		public static SevenZipCompressor sevenZipCompressor = new SevenZipCompressor();

		public static void extractSevenZipSharpDll() {
			string assemblyPath = typeof(SevenZipCompressor).Assembly.Location;
			string? outputPath = wCommon.getParentPath(assemblyPath);
			string libraryPath4 = $"{outputPath}\\x{(IntPtr.Size == 4 ? "86" : "64")}\\7z.dll";

			if (!File.Exists(libraryPath4)) {
				string exeDir = AppContext.BaseDirectory;
				string exeResourceDir = $"{exeDir}/resources/SevenZipSharp/{(IntPtr.Size == 4 ? "x86" : "x64")}";

				if (File.Exists($"{exeResourceDir}/7z.dll")) {
					Console.WriteLine("Copying 7z.dll ...");
					wCommon.directoryCreate($"{outputPath}\\x{(IntPtr.Size == 4 ? "86" : "64")}");
					wCommon.directoryCopy($"{exeResourceDir}", $"{outputPath}\\x{(IntPtr.Size == 4 ? "86" : "64")}", true);
				}
			}
		}
		#endregion SevenZipCompressor
	}
}
