using System.Buffers.Binary;
using System.Reflection;
using System.Text;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Utils.Fnet;
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BelvoVex.Tests;

/// <summary>시스템 설정(백업·복원, DB 설정, 보관과 정리)과 그 배경 작업을 MongoDB 대역 위에서.</summary>
[Collection("CounterDb")]
public sealed class SystemJobTests
{
    private static IMongoCollection<BsonDocument> raw(string name) => norveRio.wDB.getDatabase(Global.dbName).GetCollection<BsonDocument>(name);

    // 앱 폴더(7z.dll 자리)와 백업 폴더를 임시로 돌리고, 끝나면 설정과 함께 되돌린다.
    private static async Task withBackupFolderAsync(Func<string, Task> body)
    {
        string root = Path.Combine(Path.GetTempPath(), "bv-system-" + Guid.NewGuid().ToString("N"));
        string app = Path.Combine(root, "app"), backups = Path.Combine(root, "backups");
        Directory.CreateDirectory(app);
        File.WriteAllBytes(Path.Combine(app, "7z.dll"), []); // 스탠드인은 7z.dll 옆이 아니면 PATH의 7zz를 쓴다
        string previousBase = norveRio.wCommon.baseDirectory, previousDirectory = Global.settings.backup.directory;
        try
        {
            norveRio.wCommon.baseDirectory = app;
            Global.settings.backup.directory = backups;
            await body(backups);
        }
        finally
        {
            norveRio.wCommon.baseDirectory = previousBase;
            Global.settings.backup.directory = previousDirectory;
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task backupWritesAnArchiveThatRestorePutsBackAfterASafetyBackup()
    {
        // 복원은 매장 문서가 하나일 때만 매장을 비교한다: 이 테스트 동안 매장 문서를 하나로 둔다.
        List<BsonDocument> stores = await raw("Store").Find(FilterDefinition<BsonDocument>.Empty).ToListAsync();
        string previousStore = Global.settings.storeId;
        ObjectId storeId = ObjectId.GenerateNewId();
        string probeId = "restore-probe-" + Guid.NewGuid().ToString("N");
        try
        {
            await raw("Store").DeleteManyAsync(FilterDefinition<BsonDocument>.Empty);
            await raw("Store").InsertOneAsync(new BsonDocument { ["_id"] = storeId, ["name"] = "Backup store", ["clientRevision"] = 0L });
            Global.settings.storeId = storeId.ToString();
            await raw("SystemJobProbe").InsertOneAsync(new BsonDocument { ["_id"] = probeId, ["v"] = 1 });

            await withBackupFolderAsync(async backups =>
            {
                BackupOutcome backup = await BackupService.runAsync(BackupTrigger.Manual, null, CancellationToken.None);
                Assert.True(backup.result == BackupResult.Success, backup.message);
                string archive = Path.Combine(backups, backup.fileName);
                Assert.Equal(backup.bytes, new FileInfo(archive).Length);

                RestorePreview preview = RestoreService.readPreview(archive);
                Assert.True(preview.isReadable, preview.message);
                Assert.Contains("SystemJobProbe", preview.collectionNames);

                // 백업 뒤의 변경은 복원으로 사라진다
                await raw("SystemJobProbe").UpdateOneAsync(new BsonDocument("_id", probeId), new BsonDocument("$set", new BsonDocument("v", 2)));
                await raw("SystemJobProbe").InsertOneAsync(new BsonDocument { ["_id"] = probeId + "-late", ["v"] = 3 });
                // 압축 파일에 없는 컬렉션은 안내 창이 지울 대상으로 보여 주고, 복원이 지운다
                await raw("SystemJobExtra").InsertOneAsync(new BsonDocument { ["_id"] = probeId });
                Assert.Contains("SystemJobExtra", await RestoreService.getExtraCollectionsAsync(preview));

                RestoreOutcome restored = await RestoreService.runAsync(archive, new RestoreOptions(), null, null, CancellationToken.None);
                Assert.True(restored.result == RestoreResult.Success, restored.message);
                Assert.True(restored.isCommitted);
                Assert.True(File.Exists(Path.Combine(backups, restored.safetyFileName!)));

                List<BsonDocument> probes = await raw("SystemJobProbe").Find(Builders<BsonDocument>.Filter.Regex("_id", "^" + probeId)).ToListAsync();
                Assert.Equal(1, Assert.Single(probes)["v"].AsInt32);
                Assert.DoesNotContain("SystemJobExtra", await (await raw("Store").Database.ListCollectionNamesAsync()).ToListAsync());
                Assert.Equal(2, BackupStore.list(backups).Count);
            });
        }
        finally
        {
            Global.settings.storeId = previousStore;
            await raw("SystemJobProbe").DeleteManyAsync(Builders<BsonDocument>.Filter.Regex("_id", "^" + probeId));
            await raw("Store").DeleteManyAsync(FilterDefinition<BsonDocument>.Empty);
            if (stores.Count > 0) await raw("Store").InsertManyAsync(stores);
        }
    }

    [Fact]
    public void settingsRoundTripKeepsTheDbBlockAndTheLoginEncryptedOnDisk()
    {
        string path = Path.Combine(norveRio.wCommon.baseDirectory, "BelvoVex.json");
        byte[]? previousFile = File.Exists(path) ? File.ReadAllBytes(path) : null;
        Settings previous = Global.settings;
        try
        {
            Global.settings = new Settings
            {
                id = "staff1", pw = "staff-pw", storeId = "store-1", counterId = "counter-1",
                db = new DbSettings { servers = [new MongoServerSetting { host = "db-host", port = 27018 }], authId = "lanrenor", authPassword = "db-secret" },
                receipt = new ReceiptSettings { paperMm = 58, printerName = "Receipt" },
            };
            Global.settings.retention.set(PurgeTarget.Message, false, 30);
            Global.saveSettings();

            string json = File.ReadAllText(path);
            Assert.Contains("db-host", json);
            foreach (string secret in new[] { "db-secret", "lanrenor", "staff-pw", "counter-1" })
                Assert.DoesNotContain(secret, json);

            Global.settings = new Settings();
            Global.loadSettings();
            Settings loaded = Global.settings;
            Assert.Equal(("lanrenor", "db-secret", "rs0"), (loaded.db.authId, loaded.db.authPassword, loaded.db.replicaSet));
            Assert.Equal(27018, loaded.db.servers.Single().port);
            Assert.Equal(("staff1", "staff-pw", "store-1", "counter-1"), (loaded.id, loaded.pw, loaded.storeId, loaded.counterId));
            Assert.Equal(58, loaded.receipt.getPaperMm());
            Assert.False(loaded.retention.isEnabled(PurgeTarget.Message));
        }
        finally
        {
            Global.settings = previous;
            if (previousFile == null) File.Delete(path);
            else File.WriteAllBytes(path, previousFile);
        }
    }

    [Fact]
    public async Task purgeJobSweepsOnlyTheEnabledTargetsPastTheirRetention()
    {
        RetentionSettings previous = Global.settings.retention;
        string previousBase = norveRio.wCommon.baseDirectory;
        string app = Path.Combine(Path.GetTempPath(), "bv-purge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(app, "_logs"));
        File.WriteAllText(Path.Combine(app, "_logs", "BelvoVex 2000-01-01.log"), "old");
        File.WriteAllText(Path.Combine(app, "_logs", "BelvoVex " + DateTime.Today.ToString("yyyy-MM-dd") + ".log"), "today");

        DateTime daysAgo(int days) => DateTime.UtcNow.AddDays(-days);
        ObjectId[] ids = Enumerable.Range(0, 7).Select(_ => ObjectId.GenerateNewId()).ToArray();
        await raw("SystemLog").InsertOneAsync(new BsonDocument { ["_id"] = ids[0], ["type"] = 1, ["recordDate"] = daysAgo(100) });
        await raw("ClientLog").InsertManyAsync([
            new BsonDocument { ["_id"] = ids[1], ["enterDate"] = daysAgo(20), ["endDate"] = daysAgo(20) },
            new BsonDocument { ["_id"] = ids[2], ["enterDate"] = daysAgo(20), ["endDate"] = BsonNull.Value }, // 아직 이용 중
            new BsonDocument { ["_id"] = ids[3], ["enterDate"] = daysAgo(5), ["endDate"] = daysAgo(5) },
        ]);
        await raw("Message").InsertManyAsync([
            new BsonDocument { ["_id"] = ids[4], ["sentAtUtc"] = daysAgo(20), ["readAtUtc"] = daysAgo(19) },
            new BsonDocument { ["_id"] = ids[5], ["sentAtUtc"] = daysAgo(20), ["readAtUtc"] = BsonNull.Value }, // 안 읽음
        ]);
        await raw("ChargeRequest").InsertOneAsync(new BsonDocument { ["_id"] = ids[6], ["state"] = 3, ["requestedAt"] = daysAgo(50) });
        try
        {
            norveRio.wCommon.baseDirectory = app;
            // 시스템 로그는 끔, 좌석 기록 5일(하한 10일로), 메시지 10일, 충전 요청 0일(기본 90일로)
            Global.settings.retention = new RetentionSettings { systemLogEnabled = false, clientLogDays = 5, messageDays = 10, chargeRequestDays = 0 };

            // 작업의 한 번: 켜진 대상을 모아 정리한다
            var targets = (PurgeTarget)typeof(PurgeJob).GetMethod("buildTargets", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
            Assert.Equal(PurgeTarget.AppLog | PurgeTarget.ChargeRequest | PurgeTarget.ClientLog | PurgeTarget.Message, targets);
            PurgeCounts counts = await PurgeService.runAsync(PurgeTrigger.Scheduled, targets);

            async Task<bool> exists(string collection, ObjectId id) => await raw(collection).CountDocumentsAsync(new BsonDocument("_id", id)) == 1;
            Assert.True(await exists("SystemLog", ids[0]));
            Assert.Equal(new[] { false, true, true }, new[] { await exists("ClientLog", ids[1]), await exists("ClientLog", ids[2]), await exists("ClientLog", ids[3]) });
            Assert.Equal(new[] { false, true }, new[] { await exists("Message", ids[4]), await exists("Message", ids[5]) });
            Assert.True(await exists("ChargeRequest", ids[6]));
            Assert.Equal(1, counts.appLogFiles);
            Assert.Equal(["BelvoVex " + DateTime.Today.ToString("yyyy-MM-dd") + ".log"], Directory.GetFiles(Path.Combine(app, "_logs")).Select(Path.GetFileName));
            Assert.True(counts.clientLogs >= 1 && counts.messages >= 1);
        }
        finally
        {
            norveRio.wCommon.baseDirectory = previousBase;
            Global.settings.retention = previous;
            Directory.Delete(app, true);
            var mine = new BsonDocument("_id", new BsonDocument("$in", new BsonArray(ids)));
            foreach (string collection in new[] { "SystemLog", "ClientLog", "Message", "ChargeRequest" })
                await raw(collection).DeleteManyAsync(mine);
        }
    }

    // MyISAM 고정 길이 표 하나(.frm, .MYI, .MYD)를 쓴다: 정수와 수는 int(4바이트), 글은 char(32), 날짜와 시각은 비어 있는 0.
    // 행마다 앞에 상태 바이트 하나, 첫 행 뒤에는 지운 행(상태 바이트 0) 하나.
    private static void writeMyIsamTable(string directory, string table, (string name, FnetValueKind kind)[] columns, Dictionary<string, object>[] rows)
    {
        static (byte type, int length) storage(FnetValueKind kind) => kind switch
        {
            FnetValueKind.Integer or FnetValueKind.Number => (3, 4), // MYSQL_TYPE_LONG
            FnetValueKind.Text => (254, 32),                         // MYSQL_TYPE_STRING
            FnetValueKind.Date => (14, 3),
            FnetValueKind.Time => (11, 3),
            _ => (12, 8),                                            // MYSQL_TYPE_DATETIME
        };
        const int formInfo = 128;
        int entries = formInfo + 288;
        var frm = new byte[entries + columns.Length * 17 + 1];
        frm[0] = 0xFE; frm[1] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(frm.AsSpan(67), formInfo);
        BinaryPrimitives.WriteInt16LittleEndian(frm.AsSpan(formInfo + 258), (short)columns.Length);
        int recordLength = 1;
        for (int i = 0; i < columns.Length; i++)
        {
            int o = entries + i * 17;
            (frm[o + 13], int length) = storage(columns[i].kind);
            frm[o + 3] = (byte)length;                                                              // 길이
            BinaryPrimitives.WriteInt16LittleEndian(frm.AsSpan(o + 5), (short)(recordLength + 1)); // 레코드 안 위치 + 1
            frm[o + 8] = 1;                                                                         // 부호 있음
            recordLength += length;
        }
        frm[^1] = 0xFF;
        File.WriteAllBytes(Path.Combine(directory, table + ".frm"), [.. frm, .. columns.SelectMany(c => Encoding.UTF8.GetBytes(c.name).Append((byte)0xFF))]);

        int records = rows.Length + 1;
        var myi = new byte[Math.Max(256, 200 + (columns.Length + 1) * 7)];
        myi[0] = 254; myi[1] = 254;
        BinaryPrimitives.WriteInt16BigEndian(myi.AsSpan(10), 100);
        BinaryPrimitives.WriteInt16BigEndian(myi.AsSpan(12), 100);
        BinaryPrimitives.WriteInt64BigEndian(myi.AsSpan(28), rows.Length);
        BinaryPrimitives.WriteInt64BigEndian(myi.AsSpan(36), 1);
        BinaryPrimitives.WriteInt64BigEndian(myi.AsSpan(68), records * recordLength);
        BinaryPrimitives.WriteInt32BigEndian(myi.AsSpan(100 + 44), recordLength);
        BinaryPrimitives.WriteInt32BigEndian(myi.AsSpan(100 + 48), recordLength);
        BinaryPrimitives.WriteInt32BigEndian(myi.AsSpan(100 + 64), columns.Length + 1);
        BinaryPrimitives.WriteInt16BigEndian(myi.AsSpan(200 + 2), 1); // 상태 바이트
        for (int i = 0; i < columns.Length; i++)
            BinaryPrimitives.WriteInt16BigEndian(myi.AsSpan(200 + (i + 1) * 7 + 2), (short)storage(columns[i].kind).length);
        File.WriteAllBytes(Path.Combine(directory, table + ".MYI"), myi);

        var myd = new List<byte>();
        var stored = rows.Select(r => (live: true, r)).ToList();
        stored.Insert(Math.Min(1, rows.Length), (false, new Dictionary<string, object>()));
        foreach ((bool live, Dictionary<string, object> row) in stored)
        {
            myd.Add(live ? (byte)1 : (byte)0);
            foreach ((string name, FnetValueKind kind) in columns)
            {
                var field = new byte[storage(kind).length];
                object? value = row.GetValueOrDefault(name);
                if (kind == FnetValueKind.Text) Encoding.UTF8.GetBytes(((value as string) ?? "").PadRight(field.Length)).CopyTo(field, 0);
                else if (value is int number) BinaryPrimitives.WriteInt32LittleEndian(field, number);
                myd.AddRange(field);
            }
        }
        File.WriteAllBytes(Path.Combine(directory, table + ".MYD"), myd.ToArray());
    }

    [Fact]
    public async Task fnetImportBringsMembersProductsAndSettingsInAfterASafetyBackupAndRefusesAFolderWithoutFnetTables()
    {
        // FNET 폴더: FnetSchema 가 읽는 표를 모두 쓴다(사용자 이름은 평문). 회원 둘, 상품 하나, 충전 단위와 최소 요금, 영수증 프린터.
        var schema = (Dictionary<string, (string name, FnetValueKind kind)[]>)typeof(FnetSchema).GetField("_required", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var rows = new Dictionary<string, Dictionary<string, object>[]>
        {
            // bob 의 음수 잔액은 0으로 들어온다: 부호를 잘못 읽으면 큰 양수가 된다
            ["usertb"] = [new() { ["UserId"] = 7, ["UserName"] = "Alice", ["CType"] = 6, ["UserType"] = 2, ["Status"] = 1, ["RemainMoney"] = 150000 },
                new() { ["UserId"] = 8, ["UserName"] = "bob", ["CType"] = 6, ["UserType"] = 2, ["Status"] = 1, ["RemainMoney"] = -1500 }],
            ["wallettb"] = [new() { ["userid"] = 7, ["main"] = 148000, ["sub"] = 2000 }],
            ["servicetb"] = [new() { ["ServiceId"] = 1, ["ServiceName"] = "Coffee", ["ServicePrice"] = 15000, ["Active"] = 1 }],
            ["intoptiontb"] = [new() { ["OptionName"] = "vid", ["Value"] = "test-vid" }, new() { ["OptionName"] = "moneyunits", ["Value"] = "20000,10000" },
                new() { ["OptionName"] = "PriceMin", ["Value"] = "5000" }],
            ["printertb"] = [new() { ["PrinterName"] = "Receipt58", ["Type"] = 2, ["Active"] = 1 }],
        };
        string root = Path.Combine(Path.GetTempPath(), "bv-fnet-" + Guid.NewGuid().ToString("N"));
        string fnet = Path.Combine(root, "fnet"), empty = Path.Combine(root, "empty");
        Directory.CreateDirectory(fnet);
        Directory.CreateDirectory(empty);
        foreach ((string table, (string name, FnetValueKind kind)[] columns) in schema)
            writeMyIsamTable(fnet, table, columns, rows.GetValueOrDefault(table) ?? []);

        // 가져오기는 매장 데이터를 통째로 갈아 끼운다: 모든 컬렉션과 설정 파일을 들고 있다가 끝나면 되돌린다
        IMongoDatabase db = norveRio.wDB.getDatabase(Global.dbName);
        var saved = new Dictionary<string, List<BsonDocument>>();
        foreach (string name in await (await db.ListCollectionNamesAsync()).ToListAsync())
            saved[name] = await raw(name).Find(FilterDefinition<BsonDocument>.Empty).ToListAsync();
        string settingsPath = Path.Combine(norveRio.wCommon.baseDirectory, "BelvoVex.json");
        byte[]? previousFile = File.Exists(settingsPath) ? File.ReadAllBytes(settingsPath) : null;
        ReceiptSettings previousReceipt = Global.settings.receipt;
        string previousStore = Global.settings.storeId, storeId = ObjectId.GenerateNewId().ToString();
        try
        {
            await StoreLocal.insert(new StoreLocal { _id = storeId, name = "Fnet store" });
            Global.settings.storeId = storeId;
            await withBackupFolderAsync(async backups =>
            {
                FnetImportOutcome outcome = await FnetImportService.runAsync(new FnetImportOptions { sourceDirectory = fnet }, _ => true, null, CancellationToken.None);
                Assert.True(outcome.result == FnetImportResult.Success, outcome.message);
                Assert.True(File.Exists(Path.Combine(backups, outcome.safetyFileName!)));

                List<ClientAccount> members = await ClientAccount.getList(ClientAccount.F.Empty);
                Assert.Equal([("alice", 148000L, 2000L), ("bob", 0L, 0L)], members.OrderBy(i => i.loginId).Select(i => (i.loginId, i.walletMain, i.walletBonus)));
                Assert.Equal(("Coffee", 15000L), (await Product.getList(Product.F.Empty)).Select(i => (i.name, i.listPrice)).Single());
                StoreLocal store = (await StoreLocal.getById(storeId))!;
                Assert.Equal([10000L, 20000L], store.chargeUnits);
                Assert.Equal(5000, store.minimumCharge);
                Assert.Equal(("Receipt58", 58), (Global.settings.receipt.printerName, Global.settings.receipt.paperMm));
                Assert.Contains("Receipt58", File.ReadAllText(settingsPath));

                // FNET 표가 없는 폴더는 묻기 전에 거절되고, 안전 백업도 DB 쓰기도 없다
                bool asked = false;
                FnetImportOutcome refused = await FnetImportService.runAsync(new FnetImportOptions { sourceDirectory = empty }, _ => asked = true, null, CancellationToken.None);
                Assert.Equal(FnetImportResult.Failed, refused.result);
                Assert.NotEmpty(refused.message);
                Assert.False(asked);
                Assert.Single(BackupStore.list(backups));
                Assert.Equal(2, (await ClientAccount.getList(ClientAccount.F.Empty)).Count);

                // 열이 모자란 표가 있는 폴더는 미리 보기에서 읽을 수 없다고 나온다
                writeMyIsamTable(fnet, "wallettb", schema["wallettb"][..2], []);
                Assert.False(FnetImportService.readPreview(fnet).isReadable);
            });
        }
        finally
        {
            Global.settings.storeId = previousStore;
            Global.settings.receipt = previousReceipt;
            if (previousFile == null) File.Delete(settingsPath);
            else File.WriteAllBytes(settingsPath, previousFile);
            foreach (string name in await (await db.ListCollectionNamesAsync()).ToListAsync())
            {
                await raw(name).DeleteManyAsync(FilterDefinition<BsonDocument>.Empty);
                if (saved.TryGetValue(name, out List<BsonDocument>? documents) && documents.Count > 0)
                    await raw(name).InsertManyAsync(documents);
            }
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void backupJobRunsAtTheNextScheduledTimeAndSweepsOnlyOldBackupsBeyondTheNewestThree()
    {
        var at = new DateTime(2026, 3, 11, 10, 20, 0); // 수요일
        Assert.Equal(new DateTime(2026, 3, 11, 11, 15, 0), BackupSchedule.getNextRunAt(BackupCycle.Hourly, 0, 15, 0, at));
        Assert.Equal(new DateTime(2026, 3, 11, 10, 25, 0), BackupSchedule.getNextRunAt(BackupCycle.Hourly, 0, 25, 0, at));
        Assert.Equal(new DateTime(2026, 3, 12, 3, 0, 0), BackupSchedule.getNextRunAt(BackupCycle.Daily, 3, 0, 0, new DateTime(2026, 3, 11, 3, 0, 0)));
        Assert.Equal(new DateTime(2026, 3, 16, 2, 30, 0), BackupSchedule.getNextRunAt(BackupCycle.Weekly, 2, 30, 1, at));

        string directory = Path.Combine(Path.GetTempPath(), "bv-sweep-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            foreach (int days in new[] { 1, 30, 31, 40, 50, -2 })
                File.WriteAllBytes(Path.Combine(directory, BackupStore.makeFileName(DateTime.Now.AddDays(-days))), [1]);
            File.WriteAllBytes(Path.Combine(directory, "KAFEBK_20000101_000000.7z.tmp"), [1]);

            // 미래 파일(-2일)은 셈에서 빠지고, 최신 셋(1, 30, 31일)은 남고, 5일보다 오래된 나머지만 지운다
            Assert.Equal(2, BackupStore.sweep(directory, 5));
            Assert.Equal(4, BackupStore.list(directory).Count);
            Assert.True(File.Exists(Path.Combine(directory, "KAFEBK_20000101_000000.7z.tmp")));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task sessionJobTickClosesASessionWhoseAutoEndHasPassed()
    {
        uint ip = 0x0B000000u + (uint)Random.Shared.Next(1, 0xFFFFF);
        var seat = new ClientLocal { ip = ip, number = 9500, name = "Job PC", registerDate = DateTime.UtcNow };
        var staff = new Account { _id = "job-staff-" + Guid.NewGuid().ToString("N")[..8], registrationDate = DateTime.UtcNow };
        await ClientLocal.insert(seat);
        await Account.insert(staff);
        try
        {
            await Prirafen.refreshClientCacheAsync();
            var (started, session) = await SessionService.startStaffAsync(seat._id, staff);
            Assert.Equal(SessionStartResult.Ok, started);

            // 한 번의 틱: 자동 종료 시각이 지나지 않았으면 그대로, 지났으면 닫고 정산한다
            MethodInfo tick = typeof(SessionJob).GetMethod("tickAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
            session.autoEndUtc = DateTime.UtcNow.AddMinutes(5);
            await (Task)tick.Invoke(null, null)!;
            Assert.Same(session, SessionCache.getByClientId(seat._id));

            session.autoEndUtc = DateTime.UtcNow.AddSeconds(-1);
            await (Task)tick.Invoke(null, null)!;
            Assert.Null(SessionCache.getByClientId(seat._id));
            Session stored = await Session.getById(session._id);
            Assert.Equal((int)SessionState.Closed, stored.state);
            Assert.Equal((int)CloseReason.ScreenLockAutoEnd, stored.closeReason);
        }
        finally
        {
            await Session.deleteMany(Session.F.Eq(i => i._clientId, seat._id));
            await ClientLog.deleteMany(ClientLog.F.Eq(i => i._clientId, seat._id));
            await ClientLocal.deleteOneById(seat._id);
            await Account.deleteOneById(staff._id);
            await Prirafen.refreshClientCacheAsync();
        }
    }

    // 카운터 서비스(ObteRex)처럼 파이프를 받아 op마다 답한다. 취소될 때까지 몇 번이든.
    private static async Task serveAsync(Func<CounterServiceRequest, CounterServiceResponse> answer, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                using var server = new System.IO.Pipes.NamedPipeServerStream(CounterServiceProtocol.pipeName, System.IO.Pipes.PipeDirection.InOut, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                var request = await CounterServiceProtocol.readAsync<CounterServiceRequest>(server, token);
                await CounterServiceProtocol.writeAsync(server, answer(request!), token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task<Models.SystemLog?> waitForLogAsync(SystemLogAction action, string target)
    {
        for (int i = 0; i < 100; i++)
        {
            var found = await Models.SystemLog.get(Models.SystemLog.F.Eq(l => l.action, (int)action) & Models.SystemLog.F.Eq(l => l.target, target));
            if (found != null) return found;
            await Task.Delay(100);
        }
        return null;
    }

    [Fact]
    public async Task remoteSupportJobReportsReadyWhenTheServiceFinishesAndFailedWhenItIsBusy()
    {
        string busyId = "m-busy-" + Guid.NewGuid().ToString("N")[..6], readyId = "m-ready-" + Guid.NewGuid().ToString("N")[..6];
        CounterServiceResponse answer(CounterServiceRequest r) => new CounterServiceResponse
        {
            v = 1, nonce = r.nonce, result = (int)CounterServiceResult.Ok,
            remoteSupportResult = r.op == "remoteSupport" && Encoding.UTF8.GetString(Convert.FromBase64String(r.remoteSupportTicket!)) == busyId
                ? (int)CounterServiceRemoteResult.Busy : (int)CounterServiceRemoteResult.Ok,
            remoteSupportJobId = "job-1",
            remoteSupportState = (byte)RemoteSupportState.Ready,
            remoteSupportSealed = Convert.ToBase64String([1, 2, 3]), rustDeskId = "123456789",
        };
        using var stop = new CancellationTokenSource();
        Task serving = serveAsync(answer, stop.Token);
        try
        {
            // 좌석 PC 처리기가 서명을 확인한 뒤 넘기는 자리: 표 바이트는 그대로 서비스로 간다
            RemoteSupportJob.begin("id0", "id1", 1, Encoding.UTF8.GetBytes(readyId), [9], new RemoteSupportTicket { managerId = readyId, managerName = "Kim" });
            Models.SystemLog? ready = await waitForLogAsync(SystemLogAction.RemoteSupportReady, $"Kim ({readyId})");
            Assert.Equal("123456789", ready!.texts["rustdeskId"]);

            for (int i = 0; i < 50 && RemoteSupportJob.liveState == RemoteSupportLiveState.Preparing; i++) await Task.Delay(100);
            RemoteSupportJob.begin("id0", "id1", 2, Encoding.UTF8.GetBytes(busyId), [9], new RemoteSupportTicket { managerId = busyId, managerName = "Lee" });
            Models.SystemLog? failed = await waitForLogAsync(SystemLogAction.RemoteSupportFailed, $"Lee ({busyId})");
            Assert.Equal((int)RemoteSupportError.Busy, failed!.codes["remoteSupportError"]);

            // 작업 끝의 서비스 상태 조회도 이 파이프가 받게 한다 (다른 테스트의 파이프에 붙지 않도록)
            for (int i = 0; i < 50 && RemoteSupportJob.liveState == RemoteSupportLiveState.Preparing; i++) await Task.Delay(100);
            await CounterServiceJob.pollNowAsync();
        }
        finally
        {
            stop.Cancel();
            await serving;
            await Models.SystemLog.deleteMany(Models.SystemLog.F.Regex(l => l.target, new BsonRegularExpression("m-(busy|ready)-")));
        }
    }
}
