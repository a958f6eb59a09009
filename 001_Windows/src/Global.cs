/*
 * Keeps the process-wide state of the app: settings saved in a JSON file with credential fields
 * encrypted, the MongoDB connection, and the database work done once it connects. loadSettings
 * decrypts a copy from disk into the static settings, and saveSettings writes an encrypted copy
 * back. initializeDb turns settings.db.servers into host:port strings, initializes wDB, pings with
 * a 6-second limit and, on success, runs onDbConnected to build indexes and load service state.
 * tryCompleteDbInit can finish that work later if the startup ping failed. pingLocalDb records the
 * failure text in lastDbError, which initializeDb writes into its log line.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using static norveRio.wCommon;

namespace BelvoVex
{
    /// <summary>
    /// All members are static. loadSettings replaces settings with a new object rather than filling
    /// in the old one, so any reference to the previous Settings instance keeps the old values.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Starts as a fresh Settings, so isAuthenticated, isDbConfigured and saveSettings all work
        /// before any file is loaded; loadSettings writes this default to disk when no file exists.
        /// </summary>
        public static Settings settings = new Settings();
        /// <summary>
        /// One instance both encrypts in saveSettings and decrypts in loadSettings; fields saved
        /// under different constructor arguments would not decrypt, and loadSettings would then
        /// keep the stored text as it is.
        /// </summary>
        public static readonly norveRio.wEncDec encDec = new norveRio.wEncDec(20260715, "<SETTINGS_ENCRYPTION_KEY>");
        /// <summary>
        /// baseDirectory comes from the static import of norveRio.wCommon; peekLanguage,
        /// loadSettings and saveSettings all use this one path.
        /// </summary>
        private static readonly string _settingsPath = Path.Combine(baseDirectory, "BelvoVex.json");

        //PC통신 PRIRAFEN 서버 도메인 목록
        public const string prirafenDomains = "relay.example;2.relay.example;3.relay.example;4.relay.example;5.relay.example";
        public const ushort prirafenPort = 2154; //PC통신 서버 연결 포트
        public const ushort updateSharePort = 2155; //업데이트 서버 연결 포트
        public static readonly norveRio.wDomainSet domainSet = new norveRio.wDomainSet(true, [
            "lanrenor.relay.example",
            "lanrenor2.relay.example",
            "lanrenor3.relay.example",
            "lanrenor4.relay.example",
            "lanrenor5.relay.example",
        ]);

        public static string version = "1.0.12";

        /// <summary>
        /// Cleared at the start of initializeDb and set to true only after a successful ping there
        /// or in tryCompleteDbInit; seedGroups does nothing while it is false.
        /// </summary>
        public static bool isDbReady = false;
        /// <summary>
        /// Set to null after a successful ping; otherwise holds the localized timeout text or the
        /// exception message from the last failed ping.
        /// </summary>
        public static string lastDbError = null;

        public static Models.Account currentAccount = null;
        /// <summary>
        /// Depends only on settings.counterId and not on currentAccount, so it is already true once
        /// a saved counterId has been loaded from the file.
        /// </summary>
        public static bool isAuthenticated
        {
            get
            {
                return !string.IsNullOrEmpty(settings.counterId);
            }
        }
        public static bool isShuttingDown = false;
        public static bool isReauthNavigating = false;
        public static bool isClosingAllWindows = false;
        public static Models.CounterLocal currentCounter = null;

        /// <summary>
        /// Reads the file without decrypting anything and without touching settings; returns ""
        /// when the file is missing, cannot be parsed or holds null, and otherwise returns the
        /// stored language as is.
        /// </summary>
        public static string peekLanguage()
        {
            if (!norveRio.wJson.deserializeFile(out Settings loaded, _settingsPath) || loaded == null)
            {
                return "";
            }
            return loaded.language;
        }

        /// <summary>
        /// When there is no usable file, it writes the current in-memory settings (the defaults on
        /// first run) to disk and leaves settings unchanged.
        /// </summary>
        public static void loadSettings()
        {
            if (!norveRio.wJson.deserializeFile(out Settings loaded, _settingsPath) || loaded == null)
            {
                norveRio.wLogger.log("[Settings] No settings file found. Creating a default one.");
                saveSettings();
                return;
            }

            // Each field is decrypted in turn; if decryptStr gives null, the ?? keeps the stored
            // value, so a field that does not decrypt stays as it was written.
            loaded.db.authId = encDec.decryptStr(loaded.db.authId) ?? loaded.db.authId;
            loaded.db.authPassword = encDec.decryptStr(loaded.db.authPassword) ?? loaded.db.authPassword;
            loaded.id = encDec.decryptStr(loaded.id) ?? loaded.id;
            loaded.pw = encDec.decryptStr(loaded.pw) ?? loaded.pw;
            loaded.counterId = encDec.decryptStr(loaded.counterId) ?? loaded.counterId;
            loaded.storeId = encDec.decryptStr(loaded.storeId) ?? loaded.storeId;
            // The swap happens only after every field has been decrypted, so an exception above
            // leaves the previous settings in place.
            settings = loaded;
        }

        /// <summary>
        /// Builds a separate output object so the in-memory settings keep their plaintext values;
        /// only the encrypted forms reach disk, and a null result from encryptStr is written as "".
        /// </summary>
        public static void saveSettings()
        {
            Settings output = new Settings
            {
                language = settings.language,
                autoLogin = settings.autoLogin,
                id = encDec.encryptStr(settings.id) ?? "",
                pw = encDec.encryptStr(settings.pw) ?? "",
                counterId = encDec.encryptStr(settings.counterId) ?? "",
                storeId = encDec.encryptStr(settings.storeId) ?? "",
                backup = settings.backup,
                retention = settings.retention,
                receipt = settings.receipt,
                db = new DbSettings
                {
                    servers = settings.db.servers,
                    authDb = settings.db.authDb,
                    authId = encDec.encryptStr(settings.db.authId) ?? "",
                    authPassword = encDec.encryptStr(settings.db.authPassword) ?? "",
                    replicaSet = settings.db.replicaSet
                }
            };
            // Writes to the same path that loadSettings and peekLanguage read.
            norveRio.wJson.serializeFile(output, true, _settingsPath);
        }

        /// <summary>
        /// Database name passed to wDB.initialize and used again by pingLocalDb.
        /// </summary>
        public const string dbName = "Lanrenor";

        /// <summary>
        /// Deinitializes first, so calling this again after the settings change drops the earlier
        /// connection, and isDbReady stays false until the new ping succeeds.
        /// </summary>
        public static void initializeDb()
        {
            norveRio.wDB.deinitialize();
            isDbReady = false;

            List<string> servers = settings.db.servers
                .Where(s => !string.IsNullOrWhiteSpace(s.host))
                .Select(s => $"{s.host}:{s.port}")
                .ToList();

            // Returns with wDB deinitialized and isDbReady false; tryCompleteDbInit then also
            // returns false, because isDbConfigured is false.
            if (servers.Count == 0)
            {
                norveRio.wLogger.log("[DB] No DB server configured. Skipping initialization.");
                return;
            }

            // An empty replica set name is passed as null; the other arguments come straight from
            // settings.db.
            norveRio.wDB.initialize(
                servers,
                string.IsNullOrEmpty(settings.db.replicaSet) ? null : settings.db.replicaSet,
                null,
                settings.db.authDb,
                settings.db.authId,
                settings.db.authPassword,
                dbName
            );

            // Uses a 6000 ms limit with logging on; if it fails, the log line includes
            // lastDbError, which the ping has just set.
            isDbReady = pingLocalDb(6000);
            if (isDbReady)
            {
                norveRio.wLogger.log($"[DB] Connected. ({string.Join(";", servers)})");
            }
            else
            {
                norveRio.wLogger.log($"[DB] Failed to connect. ({string.Join(";", servers)}) {lastDbError}");
            }

            // The startup loading in onDbConnected runs only after a successful ping, never
            // against a server that did not answer.
            if (isDbReady)
            {
                onDbConnected();
            }
        }

        // 창 입장 시, 접속 불능으로 생략됐던 DB 초기화를 마저 완료한다.
        // 환경설정으로 복귀하지 않아도 저장 없이 접속 가능 여부만 새로 진단해 창 잠금을 푼다.
        public static bool tryCompleteDbInit()
        {
            // Returns right away once ready, so onDbConnected does not run a second time through
            // this path.
            if (isDbReady)
            {
                return true;
            }
            if (!isDbConfigured)
            {
                return false;
            }
            // Uses a shorter 3000 ms limit with logging off, so repeated calls do not fill the
            // log, though lastDbError is still updated. It does not call wDB.initialize; the ping
            // goes through whatever wDB was last initialized with.
            if (!pingLocalDb(3000, false))
            {
                return false;
            }

            isDbReady = true;
            norveRio.wLogger.log("[DB] Connected after startup. Completing the initialization.");
            onDbConnected();
            return true;
        }

        /// <summary>
        /// Uses the same non-blank host rule as initializeDb, so the two agree on whether any
        /// server exists.
        /// </summary>
        public static bool isDbConfigured
        {
            get
            {
                return settings.db.servers.Any(s => !string.IsNullOrWhiteSpace(s.host));
            }
        }

        public static bool isDbLocal
        {
            get
            {
                return isDbConfigured && settings.db.servers
                    .Where(s => !string.IsNullOrWhiteSpace(s.host))
                    .All(s => isLocalHost(s.host.Trim()));
            }
        }

        /// <summary>
        /// Checks "localhost", then the machine name, then IP literals. Any other host name returns
        /// false without a DNS lookup. Brackets are stripped so "[::1]" parses as the IPv6
        /// loopback.
        /// </summary>
        private static bool isLocalHost(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!IPAddress.TryParse(host.Trim('[', ']'), out IPAddress ip))
            {
                return false;
            }
            if (IPAddress.IsLoopback(ip))
            {
                return true;
            }
            // Compares the address with those resolved for this machine's own host name; if that
            // lookup fails, the error is logged and the host counts as not local.
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName()).Contains(ip);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to read the local addresses.");
                return false;
            }
        }

        /// <summary>
        /// Both callers set isDbReady to true before calling this, so an exception from any step
        /// skips the later steps and leaves isDbReady true. The failure count from createIndexes is
        /// discarded, so index failures appear only in the log.
        /// </summary>
        private static void onDbConnected()
        {
            createIndexes();
            Utils.SessionService.migrateBillingFields();
            Utils.SessionCache.load();
            Utils.SessionService.loadUnsettled();
            Models.ClientLog.loadLastStates();
            Utils.ChargeRequestService.loadOnStartup();
            Utils.ProductOrderService.loadOnStartup();
            Utils.MessageService.loadOnStartup();
            Utils.HardwareChangeService.loadOnStartup();
            Utils.ComboService.backfillUsableUntil();
            Utils.ComboService.reconcileBundles();
            Utils.SessionService.detachDeadCombos();
        }

        /// <summary>
        /// 컬렉션별 사용 쿼리에 맞춰 인덱스를 선행 생성한다.
        /// </summary>
        public static int createIndexes()
        {
            // Counts failed blocks, not failed indexes: each try block adds at most one. Example:
            // if the SeatGroup name index throws, the MemberGroup index in the same block is never
            // attempted, and failures goes up by 1.
            int failures = 0;

            // Client: IP 유일성 판정은 항상 아카이브를 포함해 수행한다. (보관 복원 시 IP 충돌 방지)
            try
            {
                // Each async index call is waited on synchronously, so indexes are built one after
                // another on the calling thread.
                Models.ClientLocal.createIndex(Models.ClientLocal.I.Ascending(i => i.ip), isUnique: true).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create client ip index.");
                failures++;
            }

            // 그룹: 이름 유일성
            try
            {
                Models.SeatGroup.createIndex(Models.SeatGroup.I.Ascending(i => i.name), isUnique: true).GetAwaiter().GetResult();
                Models.MemberGroup.createIndex(Models.MemberGroup.I.Ascending(i => i.name), isUnique: true).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create group name index.");
                failures++;
            }

            // 그룹 참조: 좌석/회원의 그룹 id
            try
            {
                Models.ClientLocal.createIndex(Models.ClientLocal.I.Ascending(i => i._seatGroupId)).GetAwaiter().GetResult();
                Models.ClientAccount.createIndex(Models.ClientAccount.I.Ascending(i => i._memberGroupId)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create group reference index.");
                failures++;
            }

            // 콤보: 이름 유일성, 보유 목록은 계정별 상태·유효기한 순으로 조회한다.
            try
            {
                Models.Combo.createIndex(Models.Combo.I.Ascending(i => i.name), isUnique: true).GetAwaiter().GetResult();
                Models.ComboTicket.createIndex(Models.ComboTicket.I
                    .Ascending(i => i._accountId)
                    .Ascending(i => i.state)
                    .Ascending(i => i.validUntilUtc), isUnique: false).GetAwaiter().GetResult();
                Models.ComboTicket.createIndex(Models.ComboTicket.I.Ascending(i => i._comboId)).GetAwaiter().GetResult();
                Models.ComboTicket.createIndex(Models.ComboTicket.I.Descending(i => i.issuedAtUtc)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create combo index.");
                failures++;
            }

            // Session: 타석당 활성 세션 1건을 유일 부분 인덱스로 강제하고, 미정산 세션은 부분 인덱스로 조회한다.
            if (!createPartialIndex<Models.Session>("session active seat", Models.Session.C,
                Models.Session.I.Ascending(i => i._clientId), Models.Session.F.Eq(i => i.state, (int)Lanrenor.SessionState.Active), true))
            {
                // Reached when the unique index on _clientId, limited to Active sessions, cannot
                // be built, for example when two Active sessions for one client already exist.
                // Sessions in other states are not covered by it.
                failures++;
            }
            // Non-unique partial index on pendingSinceUtc that holds only PendingClose sessions.
            if (!createPartialIndex<Models.Session>("session pending", Models.Session.C,
                Models.Session.I.Ascending(i => i.pendingSinceUtc), Models.Session.F.Eq(i => i.state, (int)Lanrenor.SessionState.PendingClose), false))
            {
                failures++;
            }

            // Session: 회원별 이용 내역 / 최근 목록
            try
            {
                Models.Session.createIndex(Models.Session.I.Ascending(i => i._accountId).Ascending(i => i.state)).GetAwaiter().GetResult();
                Models.Session.createIndex(Models.Session.I.Descending(i => i.closedAtUtc)).GetAwaiter().GetResult();
                Models.Session.createIndex(Models.Session.I.Descending(i => i.startedAtUtc)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create session index.");
                failures++;
            }

            // ClientLog: 타석별 최신 행, 최근 목록
            try
            {
                Models.ClientLog.createIndex(Models.ClientLog.I.Ascending(i => i._clientId).Descending(i => i.enterDate)).GetAwaiter().GetResult();
                Models.ClientLog.createIndex(Models.ClientLog.I.Descending(i => i.enterDate)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create client log index.");
                failures++;
            }

            // ClientAccount: 로그인 단건 조회 및 통합회원 중복 판정(삭제 제외 유일성)
            if (!createPartialIndex<Models.ClientAccount>("account loginId", Models.ClientAccount.C,
                Models.ClientAccount.I.Ascending(i => i.loginId).Ascending(i => i.deletedDate),
                null, true))
            {
                // Passing null as the filter makes an ordinary unique index on the (loginId,
                // deletedDate) pair, so one loginId can appear on several accounts only if their
                // deletedDate values differ.
                failures++;
            }
            // Limited to accounts where unifiedId exists; accounts without one are left out of the
            // index and cannot collide on it.
            if (!createPartialIndex<Models.ClientAccount>("account unifiedId", Models.ClientAccount.C,
                Models.ClientAccount.I.Ascending(i => i.unifiedId).Ascending(i => i.deletedDate),
                Models.ClientAccount.F.Exists(i => i.unifiedId), true))
            {
                failures++;
            }

            // Ledger: 회원별/최근 내역, 타입별 조회, 참조 id
            try
            {
                Models.Ledger.createIndex(Models.Ledger.I.Ascending(i => i._accountId).Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.Ledger.createIndex(Models.Ledger.I.Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.Ledger.createIndex(Models.Ledger.I.Ascending(i => i.type).Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.Ledger.createIndex(Models.Ledger.I.Ascending(i => i._refId)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create ledger index.");
                failures++;
            }

            // ChargeRequest: 상태별 대기 목록, 회원별 조회
            try
            {
                Models.ChargeRequest.createIndex(Models.ChargeRequest.I.Ascending(i => i.state).Ascending(i => i.requestedAt)).GetAwaiter().GetResult();
                Models.ChargeRequest.createIndex(Models.ChargeRequest.I.Ascending(i => i._accountId).Descending(i => i.requestedAt)).GetAwaiter().GetResult();
                Models.ChargeRequest.createIndex(Models.ChargeRequest.I.Descending(i => i.requestedAt)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create charge request index.");
                failures++;
            }

            // Product: 상품/분류/단위 이름 유일성
            #region Product
            try
            {
                Models.Product.createIndex(Models.Product.I.Ascending(i => i.name), isUnique: true).GetAwaiter().GetResult();
                Models.ProductCategory.createIndex(Models.ProductCategory.I.Ascending(i => i.name), isUnique: true).GetAwaiter().GetResult();
                Models.ProductUnit.createIndex(Models.ProductUnit.I.Ascending(i => i.name), isUnique: true).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create product name index.");
                failures++;
            }
            // The dotted string path indexes _categoryId inside each element of the categories
            // array, which a lambda key cannot express.
            try
            {
                // 상품의 분류/단위 참조
                Models.Product.createIndex(Models.Product.I.Ascending("categories._categoryId")).GetAwaiter().GetResult();
                Models.Product.createIndex(Models.Product.I.Ascending(i => i._unitId)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create product reference index.");
                failures++;
            }

            // InventoryLog: 최근 이력, 상품별 이력, 주문 참조
            try
            {
                Models.InventoryLog.createIndex(Models.InventoryLog.I.Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.InventoryLog.createIndex(Models.InventoryLog.I.Ascending(i => i._productId).Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.InventoryLog.createIndex(Models.InventoryLog.I.Ascending(i => i._orderId)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create inventory log index.");
                failures++;
            }

            // ProductOrder: 상태별 대기, 회원별 조회, 배달/취소 내역, 최근 목록, 원장 참조
            try
            {
                Models.ProductOrder.createIndex(Models.ProductOrder.I.Ascending(i => i.state).Ascending(i => i.requestedAt)).GetAwaiter().GetResult();
                Models.ProductOrder.createIndex(Models.ProductOrder.I.Ascending(i => i._accountId).Descending(i => i.requestedAt)).GetAwaiter().GetResult();
                Models.ProductOrder.createIndex(Models.ProductOrder.I.Ascending(i => i.state).Descending(i => i.deliveredAt)).GetAwaiter().GetResult();
                Models.ProductOrder.createIndex(Models.ProductOrder.I.Ascending(i => i.state).Descending(i => i.canceledAt)).GetAwaiter().GetResult();
                Models.ProductOrder.createIndex(Models.ProductOrder.I.Descending(i => i.requestedAt)).GetAwaiter().GetResult();
                Models.ProductOrder.createIndex(Models.ProductOrder.I.Ascending(i => i._ledgerId)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create product order index.");
                failures++;
            }
            // ProductOrder: 콤보 이용권 1건당 주문 1건
            if (!createPartialIndex<Models.ProductOrder>("product order combo ticket", Models.ProductOrder.C,
                Models.ProductOrder.I.Ascending(i => i._comboTicketId),
                Models.ProductOrder.F.Exists(i => i._comboTicketId), true))
            {
                // Reached when the unique index on _comboTicketId cannot be built; orders without
                // that field are outside the partial filter and are unaffected.
                failures++;
            }
            #endregion

            // Message: 회원별 최근 메시지, 발신자별 읽음 여부, 최근 목록
            // MessageThread: 최근 목록
            #region Message
            try
            {
                Models.Message.createIndex(Models.Message.I.Ascending(i => i._accountId).Descending(i => i.sentAtUtc)).GetAwaiter().GetResult();
                Models.Message.createIndex(Models.Message.I.Ascending(i => i._accountId).Ascending(i => i.sender).Ascending(i => i.readAtUtc)).GetAwaiter().GetResult();
                Models.Message.createIndex(Models.Message.I.Descending(i => i.sentAtUtc)).GetAwaiter().GetResult();
                Models.MessageThread.createIndex(Models.MessageThread.I.Descending(i => i.lastAtUtc)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create message index.");
                failures++;
            }
            #endregion

            // SystemLog: 날짜 역순, 타입별, 카운터 계정별
            #region SystemLog
            try
            {
                Models.SystemLog.createIndex(Models.SystemLog.I.Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.SystemLog.createIndex(Models.SystemLog.I.Ascending(i => i.type).Descending(i => i.recordDate)).GetAwaiter().GetResult();
                Models.SystemLog.createIndex(Models.SystemLog.I.Ascending(i => i._counterAccountId).Descending(i => i.recordDate)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create system log index.");
                failures++;
            }
            #endregion

            // Shift: 로그 조회에서 날짜 역순
            #region Shift
            try
            {
                Models.Shift.createIndex(Models.Shift.I.Descending(i => i.startDate)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create shift index.");
                failures++;
            }
            #endregion

            // HardwareChange: 로그 조회에서 날짜 역순
            #region HardwareChange
            try
            {
                Models.HardwareChange.createIndex(Models.HardwareChange.I.Descending(i => i.detectedAt)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[DB] Failed to create hardware change index.");
                failures++;
            }
            #endregion

            // onDbConnected ignores this count.
            return failures;
        }

        /// <summary>
        /// 부분 필터 인덱스를 생성한다. (기존 인덱스와 옵션이 다르면 실패하며 원인을 경고로 남긴다)
        /// </summary>
        private static bool createPartialIndex<TDocument>(string name, IMongoCollection<TDocument> collection,
            IndexKeysDefinition<TDocument> keys, FilterDefinition<TDocument> partialFilter, bool isUnique)
        {
            // Creates the index directly on the collection's Indexes so that
            // PartialFilterExpression can be set; a null filter leaves the index non-partial.
            try
            {
                collection.Indexes.CreateOneAsync(new CreateIndexModel<TDocument>(keys, new CreateIndexOptions<TDocument>
                {
                    Unique = isUnique,
                    PartialFilterExpression = partialFilter
                })).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, $"[DB] Failed to create {name} index. Drop the existing index if its options differ.");
                return false;
            }
        }

        /// <summary>
        /// 지정한 ObjectId 필드 값별 문서 수를 서버에서 집계한다.
        /// </summary>
        public static async Task<Dictionary<string, int>> countByObjectIdField<TDocument>(IMongoCollection<TDocument> collection, FilterDefinition<TDocument> filter, string fieldName)
        {
            // Keys are ObjectId hex strings. Groups whose _id is not an ObjectId, such as
            // documents where the field is missing, are left out of the result.
            Dictionary<string, int> countMap = new Dictionary<string, int>();

            // Builds the $group stage {_id: "$field", count: {$sum: 1}}. Example: fieldName
            // "_accountId" over matched documents with ids A, A and B gives {A: 2, B: 1}.
            BsonDocument group = new BsonDocument
            {
                { "_id", $"${fieldName}" },
                { "count", new BsonDocument("$sum", 1) }
            };
            List<BsonDocument> groups = await collection.Aggregate().Match(filter).Group(group).ToListAsync();
            foreach (BsonDocument item in groups)
            {
                BsonValue key = item["_id"];
                if (key.IsObjectId)
                {
                    countMap[key.AsObjectId.ToString()] = item["count"].AsInt32;
                }
            }

            return countMap;
        }

        /// <summary>
        /// 기본 그룹(일반회원, 일반석)을 보장한다.
        /// </summary>
        public static async Task seedGroups()
        {
            // Returns quietly when the database is not ready or no storeId is set; errors from the
            // two ensure calls are only logged, and the member group is handled before the seat
            // group.
            if (!isDbReady || string.IsNullOrEmpty(settings.storeId))
            {
                return;
            }
            try
            {
                await Models.MemberGroup.ensureDefault(settings.storeId);
                await Models.SeatGroup.ensureSeeded(settings.storeId);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[Fee] Failed to seed default groups.");
            }
        }


        /// <summary>
        /// The token source cancels after timeoutMs, which surfaces as OperationCanceledException
        /// and stores the localized Sys_DbTimeout text. Any other exception stores its message
        /// instead, and a success resets lastDbError to null. The log flag silences only the log
        /// lines, not these updates.
        /// </summary>
        internal static bool pingLocalDb(int timeoutMs, bool log = true)
        {
            try
            {
                using (CancellationTokenSource pingCts = new CancellationTokenSource(timeoutMs))
                {
                    BsonDocumentCommand<BsonDocument> pingCommand = new BsonDocumentCommand<BsonDocument>(new BsonDocument("ping", 1));
                    norveRio.wDB.getDatabase(dbName).RunCommandAsync(pingCommand, null, pingCts.Token).GetAwaiter().GetResult();
                    lastDbError = null;
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                lastDbError = L.i["Sys_DbTimeout"];
                if (log)
                {
                    norveRio.wLogger.log("[DB] Failed to ping. (timeout)");
                }
                return false;
            }
            catch (Exception ex)
            {
                lastDbError = ex.Message;
                if (log)
                {
                    norveRio.wLogger.log(ex, "[DB] Failed to ping.");
                }
                return false;
            }
        }

    }
}
