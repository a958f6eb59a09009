using BelvoVex.Models;
using BelvoVex.Utils;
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

                RestoreOutcome restored = await RestoreService.runAsync(archive, new RestoreOptions(), null, null, CancellationToken.None);
                Assert.True(restored.result == RestoreResult.Success, restored.message);
                Assert.True(restored.isCommitted);
                Assert.True(File.Exists(Path.Combine(backups, restored.safetyFileName!)));

                List<BsonDocument> probes = await raw("SystemJobProbe").Find(Builders<BsonDocument>.Filter.Regex("_id", "^" + probeId)).ToListAsync();
                Assert.Equal(1, Assert.Single(probes)["v"].AsInt32);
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
}
