using BelvoVex.Models;
using System.Net;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils {
	/// <summary>
	/// 장비 인증. "이 장비가 이 카운터라는 증명" — 서버가 등록된 Mac과 대조해 허락한다.
	/// 에이전트는 `activateAsync(counterId)`로 서버의 스냅샷을 로컬 DB에 저장하고,
	/// `refreshDeviceAuthAsync()`로 재인증·갱신한다.
	/// </summary>
	public static class DeviceAuth {
		/// <summary>임대 1회 = 7일. 인증에 성공할 때마다 현재 시각부터 다시 7일.</summary>
		private const int _leaseDays = 7;
		public static readonly System.TimeSpan leaseLength = readLeaseLength();

		/// <summary>
		/// 카운터 임대 만료 시각(UTC). 로컬 DB의 임대 토큰에서 복원하거나
		/// 서버 승인 때 갱신된다.
		/// </summary>
		public static System.DateTime? leaseExpiresUtc {
			get; private set;
		}

		public static bool isLeaseExpired {
			get {
				if (!leaseExpiresUtc.HasValue) {
					// An unknown lease (null) is never reported as expired. Only a restored or
					// issued time can expire.
					return false;
				}
				return leaseExpiresUtc.Value <= System.DateTime.UtcNow;
			}
		}

		private static System.TimeSpan readLeaseLength() {
			return System.TimeSpan.FromDays(_leaseDays);
		}

		/// <summary>
		/// 장비 인증 응답 스냅샷.
		/// `Counter/Activate`, `Counter/StoreSync` 두 액션 공용.
		/// </summary>
		private class ActivateResponse {
			public CounterDto counter {
				get; set;
			} = null!;

			public StoreDto store {
				get; set;
			} = null!;

			public class CounterDto {
				public string? _id {
					get; set;
				}

				public string? _storeId {
					get; set;
				}

				public string? name {
					get; set;
				}

				public bool isDisabled {
					get; set;
				}

				public System.Collections.Generic.List<long>? bindIpSet {
					get; set;
				}

				public long revision {
					get; set;
				}
			}

			public class StoreDto {
				public string? _id {
					get; set;
				}

				public string? name {
					get; set;
				}
			}
		}

		public static string getMac() {
			return Mac.getFirstPciMacAddress();
		}

		/// <summary>
		/// 서버에 장비 인증을 보낸다. 인증 성공 시 스냅샷을 로컬 DB에 저장하고
		/// 임대 만료 시각을 갱신한다.
		/// </summary>
		public static Task<Result> activateAsync(string counterId) {
			// Boot activation allows 10 s, while the periodic sync allows 4 s.
			return callAsync(counterId, 10000);
		}

		/// <summary>
		/// 재인증. 서버와 동기화하고, 서버에 닿지 않으면 로컬 임대 토큰으로 판정한다
		/// (유효하면 Success, 아니면 LeaseExpired). 서버의 명시적 거절(삭제/MAC 불일치/비활성)은
		/// 그대로 돌려주며, 호출자가 `clearDeviceAuth()`로 처리한다.
		/// </summary>
		public static async Task<Result> refreshDeviceAuthAsync() {
			string counterId = Global.settings.counterId;
			if (string.IsNullOrEmpty(counterId)) {
				return Result.LeaseExpired;
			}

			Result res = await syncAsync();
			// 서버에 닿지 않았을 때만 로컬 승인 흔적으로 판정한다 — 서버가 명시적으로
			// 거절(삭제/비활성)하면 유예 없이 그대로 전파한다.
			if (res == Result.CentralUnreachable) {
				// 로컬 DB까지 준비되지 않았다면 흔적이 없는 것이 아니라 조회를 못 한 것이므로
				// 로컬 DB 오류로 보고한다.
				if (!Global.isDbReady && Global.currentCounter == null) {
					return Result.LocalDbError;
				}

				bool leaseOk = await verifyLocalLeaseAsync(counterId);
				return leaseOk ? Result.Success : Result.LeaseExpired;
			}

			// Unchanged is passed through as-is, so callers must treat it like Success. Rejections
			// are passed through with no grace period.
			return res;
		}

		/// <summary>
		/// 임대 만료 시각을 아직 모르면 로컬 DB의 임대 토큰에서 복원한다. 서버 통신은 하지 않는다.
		/// </summary>
		public static async Task ensureLeaseKnownAsync() {
			// 부팅 중 `activateAsync`가 서버 승인을 먼저 반영했으면 그대로 둔다.
			if (leaseExpiresUtc.HasValue || !Global.isDbReady) {
				return;
			}

			string counterId = Global.settings.counterId;
			if (string.IsNullOrEmpty(counterId)) {
				return;
			}

			await verifyLocalLeaseAsync(counterId);
		}

		private static async Task<Result> callAsync(string counterId, int timeoutMs) {
			string mac = getMac();
			if (string.IsNullOrEmpty(mac)) {
				return Result.NoMac;
			}

			wHttpClientContext http = new wHttpClientContext();
			http.requestTimeout = timeoutMs;
			http.requestContent =
				$"_id={Global.encDec.encryptStr(counterId)}" +
				$"&mac={Global.encDec.encryptStr(mac)}" +
				$"&machineName={System.Web.HttpUtility.UrlEncode(System.Environment.MachineName)}";

			// Only these statuses are treated as answers. Any other status, including a failed
			// request, ends as CentralUnreachable below.
			await wHttpClient.request("http", Global.domainSet, "/Counter/Activate", s => s == HttpStatusCode.OK || s == HttpStatusCode.NotFound || s == HttpStatusCode.Conflict || s == HttpStatusCode.Locked, http);

			if (http.responseStatusCode == HttpStatusCode.NotFound) {
				return Result.NotFound;
			} else if (http.responseStatusCode == HttpStatusCode.Conflict) {
				return Result.MacMismatch;
			} else if (http.responseStatusCode == HttpStatusCode.Locked) {
				return Result.Disabled;
			} else if (http.responseStatusCode != HttpStatusCode.OK) {
				return Result.CentralUnreachable;
			}

			ActivateResponse res;
			try {
				string decrypted = Global.encDec.decryptDecompressStr(http.responseContentBytes);
				// A malformed or incomplete body maps to CentralUnreachable, not a rejection, so
				// refreshDeviceAuthAsync falls back to the local lease.
				if (!wJson.deserialize(out res, decrypted) || res == null || res.counter?._id == null || res.store?._id == null) {
					return Result.CentralUnreachable;
				}
			} catch (System.Exception ex) {
				wLogger.log(ex, "[Auth] Failed to parse activate response.");
				return Result.CentralUnreachable;
			}

			Result local = await applySnapshot(res, counterId, mac);
			if (local != Result.Success) {
				return local;
			}

			return Result.Success;
		}

		private static async Task<Result> applySnapshot(ActivateResponse res, string counterId, string mac) {
			if (!Global.isDbReady) {
				return Result.LocalDbError;
			}

			try {
				ActivateResponse.CounterDto cr = res.counter;
				ActivateResponse.StoreDto sr = res.store;

				// 1. StoreLocal 동기화
				await wCollectionBase2<StoreLocal>.updateOne(wCollectionBase2<StoreLocal>.Fid(sr._id), true,
					wCollectionBase2<StoreLocal>.U.Set(i => i.name, sr.name));

				// 2. 임대 발급 + CounterLocal 스냅샷 replace
				System.DateTime expiresAt = System.DateTime.UtcNow.Add(leaseLength);
				// Token format is "counterId|mac|expiry", with the expiry in round-trip "O" form.
				// verifyLocalLeaseAsync needs exactly three '|' parts, so an id or MAC containing
				// '|' yields a token that never verifies.
				string leaseToken = Global.encDec.encryptStr($"{cr._id}|{mac}|{expiresAt:O}");

				CounterLocal local = new CounterLocal {
					_id = cr._id,
					_storeId = cr._storeId,
					name = cr.name,
					isDisabled = cr.isDisabled,
					bindIpSet = cr.bindIpSet,
					revision = cr.revision,
					authMac = mac,
					lastAuthDate = System.DateTime.UtcNow,
					leaseToken = leaseToken
				};
				await wCollectionBase2<CounterLocal>.replaceOne(wCollectionBase2<CounterLocal>.Fid(cr._id), true, local);

				// In-memory state changes only after replaceOne succeeds. If it throws,
				// currentCounter and leaseExpiresUtc keep their earlier values, though the
				// StoreLocal update may already be saved.
				Global.currentCounter = local;
				leaseExpiresUtc = expiresAt;

				// 로컬 설정 최신화
				Global.settings.counterId = counterId;
				// A null store id is saved as "". syncCoreAsync then skips the clientRevision
				// lookup and sends 0.
				Global.settings.storeId = cr._storeId ?? "";
				Global.saveSettings();

				wLogger.log($"[Auth] Snapshot applied. (counterId={counterId}, storeId={cr._storeId}, revision={cr.revision})");
				return Result.Success;
			} catch (System.Exception ex) {
				wLogger.log(ex, "[Auth] Failed to apply snapshot to local DB.");
				return Result.LocalDbError;
			}
		}

		public enum Result {
			Success,
			Unchanged,
			NotFound,
			MacMismatch,
			Disabled,
			CentralUnreachable,
			LeaseExpired,
			NoMac,
			LocalDbError
		}

		/// <summary>
		/// 주기 동기화 (부팅은 `activateAsync`가 전담). `Counter/StoreSync` 1회 호출로
		/// 장비 인증 + 변경이 있을 때의 스냅샷 갱신을 한 번에 처리한다.
		/// 응답이 비어 있으면(= 변경 없음 = `Result.Unchanged`) 임대만 연장한다.
		/// 결과는 `CentralStatus`에 보고한다.
		/// </summary>
		public static async Task<Result> syncAsync() {
			Result res = await syncCoreAsync();
			// Every outcome is reported, including the early returns for a missing id or MAC.
			CentralStatus.report(res);
			return res;
		}

		private static async Task<Result> syncCoreAsync() {
			string counterId = Global.settings.counterId;
			if (string.IsNullOrEmpty(counterId)) {
				return Result.LeaseExpired;
			}

			string mac = getMac();
			if (string.IsNullOrEmpty(mac)) {
				return Result.NoMac;
			}

			// 변경 확인 근거(revision)는 서버에 보낸 로컬 사본에서 읽는다. 스냅샷을 먼저 갱신하면
			// 응답이 동일한 값으로 돌아와 수정 알림을 놓치게 된다.
			long counterRevision = 0;
			long clientRevision = 0;
			CounterLocal? local = Global.currentCounter;
			if (local == null && Global.isDbReady) {
				try {
					local = await wCollectionBase2<CounterLocal>.getById(counterId);
				} catch (System.Exception ex) {
					wLogger.log(ex, "[Auth] Failed to load the local counter.");
				}
			}
			// The revision is read before applySnapshot runs. Reading it afterwards would send
			// back the server's own value and hide the change.
			counterRevision = local?.revision ?? 0;
			try {
				if (Global.isDbReady && !string.IsNullOrEmpty(Global.settings.storeId)) {
					StoreLocal? store = await wCollectionBase2<StoreLocal>.getById(Global.settings.storeId);
					clientRevision = store?.clientRevision ?? 0;
				}
			} catch (System.Exception ex) {
				wLogger.log(ex, "[Auth] Failed to load local client revision.");
			}

			// 로컬 최신 백업 크기. 디스크 스캔이라 스레드풀에서 실행한다.
			long backupSize = await Task.Run(() => BackupStore.getLastBackupBytes(BackupStore.getDirectory()));

			wHttpClientContext http = new wHttpClientContext();
			http.requestTimeout = 4000;
			http.requestContent =
				$"_id={Global.encDec.encryptStr(counterId)}" +
				$"&mac={Global.encDec.encryptStr(mac)}" +
				$"&revision={counterRevision}" +
				$"&clientRevision={clientRevision}" +
				$"&backupSize={backupSize}";

			await wHttpClient.request("http", Global.domainSet, "/Counter/StoreSync", s => s == HttpStatusCode.OK || s == HttpStatusCode.NotFound || s == HttpStatusCode.Conflict || s == HttpStatusCode.Locked, http);

			if (http.responseStatusCode == HttpStatusCode.NotFound) {
				return Result.NotFound;
			} else if (http.responseStatusCode == HttpStatusCode.Conflict) {
				return Result.MacMismatch;
			} else if (http.responseStatusCode == HttpStatusCode.Locked) {
				return Result.Disabled;
			} else if (http.responseStatusCode != HttpStatusCode.OK) {
				return Result.CentralUnreachable;
			}

			// `__cs: 1` 헤더 = 서버에 적재된 클라이언트 동기화 작업이 있다.
			if (http.tryGetFirstResponseHeader("__cs") == "1") {
				// Not awaited. The sync result does not wait for or reflect the push.
				ClientSync.pushAsync(false);
			}

			// An OK response with an empty body means no change on the server. Only the lease is
			// extended.
			if (http.responseContentBytes == null || http.responseContentBytes.Length == 0) {
				// 변경 없음: 임대만 연장
				await renewLease(counterId, mac);
				return Result.Unchanged;
			}

			ActivateResponse res;
			try {
				string decrypted = Global.encDec.decryptDecompressStr(http.responseContentBytes);
				if (!wJson.deserialize(out res, decrypted) || res == null || res.counter?._id == null || res.store?._id == null) {
					return Result.CentralUnreachable;
				}
			} catch (System.Exception ex) {
				wLogger.log(ex, "[Auth] Failed to parse sync response.");
				return Result.CentralUnreachable;
			}

			Result localResult = await applySnapshot(res, counterId, mac);
			if (localResult != Result.Success) {
				return localResult;
			}

			// `local` was captured before applySnapshot replaced Global.currentCounter, so this
			// compares the old snapshot with the new one. If there was no earlier snapshot, the
			// result is always true and a restart follows.
			if (bindOrStoreChanged(local, Global.currentCounter)) {
				Prirafen.restart();
			}

			return Result.Success;
		}

		/// <summary>임대만 연장 (스냅샷 변경 없음)</summary>
		private static async Task renewLease(string counterId, string mac) {
			try {
				CounterLocal? local = Global.currentCounter ?? await wCollectionBase2<CounterLocal>.getById(counterId);
				if (local == null) {
					// With no snapshot, leaseExpiresUtc is left as it was, yet syncCoreAsync still
					// returns Unchanged.
					return; // 스냅샷이 없으면 연장하지 않는다
				}

				System.DateTime expiresAt = System.DateTime.UtcNow.Add(leaseLength);
				// The token is built from counterId, not from the snapshot's _id, because
				// verifyLocalLeaseAsync compares part 0 with the settings counterId.
				local.leaseToken = Global.encDec.encryptStr($"{counterId}|{mac}|{expiresAt:O}");
				local.lastAuthDate = System.DateTime.UtcNow;
				leaseExpiresUtc = expiresAt;

				await wCollectionBase2<CounterLocal>.replaceOne(wCollectionBase2<CounterLocal>.Fid(counterId), true, local);
				Global.currentCounter = local;
			} catch (System.Exception ex) {
				wLogger.log(ex, "[Auth] Failed to renew lease.");
			}
		}

		/// <summary>
		/// 매장 ID 또는 바인딩 IP 집합이 바뀌었는지 비교.
		/// 어느 한쪽이 없으면 true.
		/// </summary>
		private static bool bindOrStoreChanged(CounterLocal? a, CounterLocal? b) {
			if (a == null || b == null) {
				return true;
			}

			// Two null store ids compare as equal.
			if (!string.Equals(a._storeId, b._storeId, System.StringComparison.OrdinalIgnoreCase)) {
				return true;
			}

			System.Collections.Generic.List<long> aIps = a.bindIpSet ?? new System.Collections.Generic.List<long>();
			System.Collections.Generic.List<long> bIps = b.bindIpSet ?? new System.Collections.Generic.List<long>();
			// The count check comes first. Duplicates are otherwise compared as a set: [1,1,2] and
			// [1,2,2] count as unchanged.
			if (aIps.Count != bIps.Count) {
				return true;
			}

			System.Collections.Generic.HashSet<long> bSet = new System.Collections.Generic.HashSet<long>(bIps);
			return !bSet.SetEquals(aIps);
		}

		/// <summary>
		/// 서버 없이 로컬 DB의 임대 토큰(카운터 ID·MAC·만료 시각)만으로 임대를 검증한다.
		/// </summary>
		private static async Task<bool> verifyLocalLeaseAsync(string counterId) {
			try {
				CounterLocal? local = await wCollectionBase2<CounterLocal>.getById(counterId);
				if (local?.leaseToken == null) {
					return invalidLease();
				} else {
					string lt = Global.encDec.decryptStr(local.leaseToken);
					if (string.IsNullOrEmpty(lt)) {
						return invalidLease();
					}

					string[] parts = lt.Split('|');
					if (parts.Length != 3) {
						return invalidLease();
					}

					// 1. leaseToken 의 카운터 ID 확인
					if (parts[0] != counterId) {
						return invalidLease();
					}

					// 2. 현재 MAC 주소와 leaseToken 의 MAC 주소 대조
					if (!string.Equals(parts[1], getMac(), System.StringComparison.OrdinalIgnoreCase)) {
						return invalidLease();
					}

					// 3. 만료 시각 확인
					if (!System.DateTime.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAt)) {
						return invalidLease();
					}

					// This is set even when the token has already expired, so isLeaseExpired turns
					// true instead of staying "unknown".
					leaseExpiresUtc = expiresAt.ToUniversalTime();
					// "O" output of a UTC time ends in Z, and RoundtripKind parses it back as UTC.
					// Example: issued at 10:00 UTC, valid until 10:00 UTC seven days later.
					if (expiresAt <= System.DateTime.UtcNow) {
						return false;
					}

					Global.currentCounter = local;
					return true;
				}
			} catch (System.Exception ex) {
				wLogger.log(ex, "[Auth] Failed to verify local lease.");
				// A DB or decrypt exception returns false but leaves leaseExpiresUtc unchanged.
				return false;
			}
		}

		private static bool invalidLease() {
			// MinValue, unlike null, makes isLeaseExpired report true. A token that is absent or
			// unreadable counts as expired, not unknown.
			leaseExpiresUtc = System.DateTime.MinValue;
			return false;
		}

		/// <summary>
		/// 저장된 카운터 ID를 지워 장비 재인증이 필요하게 한다.
		/// </summary>
		public static void clearDeviceAuth() {
			wLogger.log("[Auth] Device authentication cleared. (re-activation required)");
			// Only the id is cleared. currentCounter and leaseExpiresUtc keep their values until
			// the next activation.
			Global.settings.counterId = "";
			Global.saveSettings();
		}

		/// <summary>
		/// 거절(NotFound/MacMismatch/Disabled) 판정에 대한 사용자 안내 키:
		/// - Login_ReauthNotFound    : 서버에서 장비가 삭제됨
		/// - Login_ReauthMacMismatch : 등록된 장비에서만 인증 가능 (Mac 변경 감지)
		/// - Login_ReauthDisabled    : 해당 카운터는 사용 중지됨
		/// 그 외 결과는 null.
		/// </summary>
		public static string? hardFailMessageKey(Result r) {
			switch (r) {
				case Result.NotFound:
					return "Login_ReauthNotFound";
				case Result.MacMismatch:
					return "Login_ReauthMacMismatch";
				case Result.Disabled:
					return "Login_ReauthDisabled";
				default:
					return null;
			}
		}
	}
}
