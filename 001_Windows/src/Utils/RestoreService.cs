/*
 * Restores the Lanrenor MongoDB database from a 7-Zip backup archive and previews such archives.
 * readPreview and getExtraCollectionsAsync only read the archive's table of contents and the live
 * collection list, so a caller can show what will be restored and dropped. runAsync lets one
 * restore run at a time through _gate. runCoreAsync then stops scheduled jobs and extracts allowed
 * entries to a work directory. It checks the manifest, the store identity, the dump sizes and
 * counts, and the server space, takes a safety backup, and then drops and reinserts every
 * collection. If applying throws, rollbackAsync runs runCoreAsync again on the safety backup with
 * isRollback set, which skips the safety backup and the image copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BelvoVex.Models;

using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

using SevenZip;

using norveRio;

namespace BelvoVex.Utils {
    /// <summary>
    /// 복원 서비스.
    /// </summary>
    public static class RestoreService {

        /// <summary>
        /// 한 번에 넣을 문서 수.
        /// </summary>
        const int _insertBatchCount = 1000;

        /// <summary>
        /// 한 번에 넣을 바이트 수. 압축을 푼 문서 기준.
        /// </summary>
        const int _insertBatchBytes = 8388608;

        /// <summary>
        /// 오류 로그를 남기는 최대 건수.
        /// </summary>
        const int _maxErrorLog = 10;

        /// <summary>
        /// dump 파일을 읽을 때 쓰는 버퍼.
        /// </summary>
        const int _fileBufferBytes = 65536;

        /// <summary>
        /// 예약 작업이 진행 중을 기다리는 최대 시간.
        /// </summary>
        const int _jobIdleTimeoutMs = 30000;

        /// <summary>
        /// 예약 작업이 진행 중인지 확인하는 간격.
        /// </summary>
        const int _jobIdlePollMs = 250;

        /// <summary>
        /// 백업에 실리는 매니페스트 파일 이름.
        /// </summary>
        const string _manifestFileName = "manifest.json";

        /// <summary>
        /// 관리자 계정 문서 _id.
        /// </summary>
        const string _adminId = "admin";

        /// <summary>
        /// 서비스 전체 단일 실행 제어.
        /// 복원은 한 시점에 하나만 돌게 한다.
        /// </summary>
        static readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// 복원이 진행 중인지.
        /// </summary>
        public static bool isRunning { get => _gate.CurrentCount == 0; }

        /// <summary>
        /// 압축 파일을 검사하고 안내를 만든다.
        /// 압축을 풀지 않고 목차만 읽어서 빠르게 끝나게 둔다.
        /// </summary>
        /// <param name="archivePath">압축 파일 경로</param>
        /// <returns>복원 안내</returns>
        public static RestorePreview readPreview(string archivePath) {
            // Computed before the try so the error preview below can still carry the file name and
            // the stamp parsed from the path.
            string fileName = Path.GetFileName(archivePath);
            DateTime? at    = BackupStore.tryParseStamp(archivePath);

            try {
                // Called before any SevenZipExtractor is built, the same order runCoreAsync uses.
                BackupService.ensureLibrary();

                long packedBytes = 0L;
                // The packed size is best effort: if the file cannot be measured, it stays 0 and
                // the preview continues.
                try {
                    packedBytes = new FileInfo(archivePath).Length;
                } catch { }

                using SevenZipExtractor extractor = new(archivePath);

                long unpackedBytes             = 0L;
                List<string> collectionNames = [];
                // Only allowed file entries count. unpackedBytes sums every allowed file, while
                // collectionNames gets only the entries that tryGetCollectionName maps to a name,
                // so the total can include non-collection files.
                foreach (ArchiveFileInfo entry in extractor.ArchiveFileData) {
                    if (entry.IsDirectory) {
                        continue;
                    }
                    // isAllowedEntry gets false because directories were already skipped above.
                    if (!RestoreStore.isAllowedEntry(entry.FileName, false)) {
                        continue;
                    }
                    unpackedBytes += (long)entry.Size;

                    string? name = RestoreStore.tryGetCollectionName(entry.FileName);
                    if (name != null) {
                        collectionNames.Add(name);
                    }
                }

                // An archive with no collection entries gets a message, which makes isReadable
                // false; unpacked size and collection data stay at their defaults.
                if (collectionNames.Count == 0) {
                    return new RestorePreview {
                        path        = archivePath,
                        fileName    = fileName,
                        at          = at,
                        packedBytes = packedBytes,
                        message     = L.i["SysRestore_ErrNotLanrenor"]
                    };
                }

                // Ordinal sort gives a culture-independent order; getExtraCollectionsAsync builds
                // its lookup set from this list.
                collectionNames.Sort(StringComparer.Ordinal);

                return new RestorePreview {
                    path            = archivePath,
                    fileName        = fileName,
                    at              = at,
                    packedBytes     = packedBytes,
                    unpackedBytes   = unpackedBytes,
                    collectionCount = collectionNames.Count,
                    collectionNames = collectionNames
                };
            }
            catch (Exception exception) {
                // Any failure, including a broken header, becomes a preview holding the exception
                // text; packedBytes is not carried into it.
                wLogger.log(exception, $"[Restore] Failed to read the archive header. (file={fileName})");
                return new RestorePreview {
                    path     = archivePath,
                    fileName = fileName,
                    at       = at,
                    message  = L.i.f("SysRestore_ErrReadFormat", exception.Message)
                };
            }
        }

        /// <summary>
        /// 현재 DB에 있는데 압축 파일에는 없는 컬렉션을 모은다.
        /// 안내 창에서 삭제될 대상을 보여줄 때 쓴다.
        /// </summary>
        /// <param name="preview">안내</param>
        /// <returns>삭제될 컬렉션 이름</returns>
        public static async Task<List<string>> getExtraCollectionsAsync(RestorePreview preview) {
            List<string> extras = [];
            // A database that is not ready or an unreadable preview yields an empty list rather
            // than an error.
            if (!Global.isDbReady || !preview.isReadable) {
                return extras;
            }

            try {
                IMongoDatabase database = wDB.getDatabase("Lanrenor");

                // 안내에 실린 이름을 그대로 쓴다.
                HashSet<string> inArchive  = new(preview.collectionNames, StringComparer.Ordinal);
                using IAsyncCursor<string> cursor = await database.ListCollectionNamesAsync();
                // The cursor returns names in batches; each batch is filtered in turn.
                while (await cursor.MoveNextAsync()) {
                    foreach (string name in cursor.Current) {
                        // 시스템 컬렉션은 건드리지 않는다.
                        if (name.StartsWith("system.", StringComparison.Ordinal)) {
                            continue;
                        }
                        // Example: the archive has {a, b} and the database has {a, c,
                        // system.views}, giving [c].
                        if (!inArchive.Contains(name)) {
                            extras.Add(name);
                        }
                    }
                }
                // Sorting happens only after a full listing, so a failure mid-way returns the
                // names gathered so far, unsorted.
                extras.Sort(StringComparer.Ordinal);
            }
            catch (Exception exception) {
                // Errors are logged and swallowed so the preview window can still open.
                wLogger.log(exception, "[Restore] Failed to list the current collections.");
            }

            return extras;
        }

        /// <summary>
        /// 백업을 복원한다.
        /// 복원하는 동안 예약 작업을 멈춘다.
        /// </summary>
        /// <param name="archivePath">압축 파일 경로</param>
        /// <param name="options">복원 옵션</param>
        /// <param name="confirmStoreMismatch">
        /// 다른 매장에서 만든 백업일 때 확인을 받는 콜백. false를 돌려주면 취소한다.
        /// 값이 없으면 다른 매장 백업은 묻지 않고 돌려보낸다.
        /// </param>
        /// <param name="progress">진행 보고</param>
        /// <param name="token">취소 토큰</param>
        /// <returns>복원 결과</returns>
        public static async Task<RestoreOutcome> runAsync(
            string archivePath,
            RestoreOptions options,
            Func<RestoreStoreMismatch, bool>? confirmStoreMismatch,
            IProgress<RestoreProgress>? progress,
            CancellationToken token
        ) {
            // 이미 도는 중이면 기다리지 않고 돌려보낸다.
            if (!await _gate.WaitAsync(0, token)) {
                // A zero timeout returns false at once if another restore holds the gate. This
                // return is outside the try, so Release is not called for a slot never taken. A
                // token that is already canceled makes the wait throw here, and the exception
                // reaches the caller.
                return new RestoreOutcome {
                    result  = RestoreResult.AlreadyRunning,
                    message = L.i["SysRestore_AlreadyRunning"]
                };
            }

            // Taken after admission, so elapsed does not include time spent at the gate.
            DateTime startedAt = DateTime.Now;
            try {
                // runCoreAsync turns its own cancellations into a Canceled outcome. This catch
                // covers the case where Task.Run sees the token canceled before the work starts.
                return await Task.Run(() => runCoreAsync(archivePath, options, confirmStoreMismatch, progress, token, startedAt), token);
            }
            catch (OperationCanceledException) {
                return new RestoreOutcome {
                    result  = RestoreResult.Canceled,
                    message = L.i["SysRestore_Canceled"]
                };
            }
            catch (Exception exception) {
                // Catches only exceptions that escape runCoreAsync's own handlers.
                wLogger.log(exception, "[Restore] Failed to run the restore.");
                return new RestoreOutcome {
                    result  = RestoreResult.Failed,
                    message = exception.Message
                };
            }
            finally {
                // Released only after runCoreAsync, including any rollback inside it, has
                // finished, so isRunning stays true for the whole run.
                _gate.Release();
            }
        }

        /// <summary>
        /// 복원 실제 작업.
        /// </summary>
        /// <param name="archivePath">압축 파일 경로</param>
        /// <param name="options">복원 옵션</param>
        /// <param name="confirmStoreMismatch">다른 매장에서 만든 백업일 때 확인을 받는 콜백</param>
        /// <param name="progress">진행 보고</param>
        /// <param name="token">취소 토큰</param>
        /// <param name="startedAt">시작 시각</param>
        /// <param name="isRollback">실패할 때 되돌리는 경로인지</param>
        /// <returns>복원 결과</returns>
        static async Task<RestoreOutcome> runCoreAsync(
            string archivePath,
            RestoreOptions options,
            Func<RestoreStoreMismatch, bool>? confirmStoreMismatch,
            IProgress<RestoreProgress>? progress,
            CancellationToken token,
            DateTime startedAt,
            bool isRollback = false
        ) {
            // Each file start checks the token. Setting e.Cancel makes the extractor stop between
            // files, and the ThrowIfCancellationRequested after extraction turns that into a
            // cancellation.
            void onFileStarted(object? sender, FileInfoEventArgs e) {
                if (token.IsCancellationRequested) {
                    e.Cancel = true;
                }
            }

            // isCommitted marks the point after which the database may already be changed. The
            // finally block and both catch blocks use it to choose the message and to decide
            // whether to restart jobs.
            string fileName = Path.GetFileName(archivePath);
            bool isCommitted = false;
            string? safetyPath = null;
            string? safetyFileName = null;
            string? workBase = null;
            FileStream? archiveLock = null;

            try {
                // Progress bands: 0 to 3 prepare, 5 to 28 unpack, 28 to 38 verify, 38 to 64 safety
                // backup, 64 to 90 apply, then 90 images, 94 indexes, 97 audit and 100 done.
                report(progress, L.i["SysRestore_ProgPreparing"], 0d, true);

                if (!Global.isDbReady) {
                    return fail(startedAt, fileName, L.i["Common_DbNotReadyShort"]);
                }
                if (!File.Exists(archivePath)) {
                    return fail(startedAt, fileName, L.i.f("SysRestore_ErrFileMissingFormat", archivePath));
                }

                // 예약 작업부터 멈춰서 이후 쓰기가 더는 들어오지 않게 한다.
                stopJobs();
                // Waits until running jobs finish; the callback shows the waiting step at 1%.
                await waitForJobsIdleAsync(progress, token);

                report(progress, L.i["SysRestore_ProgOpening"], 3d, true);
                BackupService.ensureLibrary();

                // A read handle opened without FileShare.Delete keeps the archive from being
                // deleted or renamed while it is checked. It still lets the extractor open it, and
                // it is held until just before applying.
                archiveLock = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // 목차를 읽어서 실제 내용이 있는지부터 확인한다.
                List<int> indices = [];
                long unpackedBytes = 0L;
                using (SevenZipExtractor extractor = new(archivePath)) {
                    int skipped = 0;
                    foreach (ArchiveFileInfo entry in extractor.ArchiveFileData) {
                        // Here directories are passed to isAllowedEntry too. Rejected entries are
                        // counted and logged, and allowed directories are dropped without
                        // counting.
                        if (!RestoreStore.isAllowedEntry(entry.FileName, entry.IsDirectory)) {
                            skipped++;
                            continue;
                        }
                        if (entry.IsDirectory) {
                            continue;
                        }

                        indices.Add(entry.Index);
                        unpackedBytes += (long)entry.Size;
                    }

                    if (skipped > 0) {
                        wLogger.log($"[Restore] Skipped unexpected archive entries. (count={skipped}, file={fileName})");
                    }

                    if (indices.Count == 0) {
                        return fail(startedAt, fileName, L.i["SysRestore_ErrNotLanrenor"]);
                    }

                    // Checks local disk space for the unpacked total before anything is written.
                    if (!RestoreStore.hasFreeSpace(unpackedBytes, out string freeSpaceMessage)) {
                        return fail(startedAt, fileName, freeSpaceMessage);
                    }

                    // Old work directories are swept first. The new one is named from startedAt,
                    // and the finally block deletes it on every path.
                    RestoreStore.sweepWork();
                    workBase = RestoreStore.createWorkDirectory(startedAt);

                    // Keeps the archive's folders so dumps land under workBase/Lanrenor, where the
                    // code below looks for them.
                    extractor.PreserveDirectoryStructure = true;
                    extractor.Extracting += (object? sender, ProgressEventArgs e) => {
                        // Maps unpack percent onto 5 to 28: 50% gives 5 + 11.5 = 16.5.
                        report(progress, L.i.f("SysRestore_ProgUnpackFormat", e.PercentDone), 5d + (e.PercentDone * 0.23), true);
                    };
                    extractor.FileExtractionStarted += onFileStarted;
                    // Extracts only the indices chosen above.
                    extractor.ExtractFiles(workBase, indices.ToArray());
                }

                token.ThrowIfCancellationRequested();
                report(progress, L.i["SysRestore_ProgChecking"], 28d, true);

                // The manifest must exist at the work root and parse to a non-null object.
                if (!wJson.deserializeFile<BackupManifest>(out BackupManifest? manifest, Path.Combine(workBase, _manifestFileName)) ||
                    manifest == null) {
                    return fail(startedAt, fileName, L.i["SysRestore_ErrNoManifest"]);
                }
                // Only schema version 1 or lower is read; 1 is passed as the supported version for
                // the message.
                if (manifest.schemaVersion > 1) {
                    return fail(startedAt, fileName, L.i.f("SysRestore_ErrNewerFormat", manifest.schemaVersion, 1));
                }
                // An empty database name is accepted; any other name must be exactly Lanrenor.
                if (!string.IsNullOrEmpty(manifest.database) && manifest.database != "Lanrenor") {
                    return fail(startedAt, fileName, L.i.f("SysRestore_ErrOtherDbFormat", manifest.database, "Lanrenor"));
                }
                if (manifest.collections.Count == 0) {
                    return fail(startedAt, fileName, L.i["SysRestore_ErrEmpty"]);
                }
                // A different machine is only logged; the store check below is what can stop the
                // restore.
                if (!string.IsNullOrEmpty(manifest.machine) && manifest.machine != Environment.MachineName) {
                    wLogger.log($"[Restore] The backup came from another machine. (backup={manifest.machine}, current={Environment.MachineName})");
                }

                string databaseDirectory = Path.Combine(workBase, "Lanrenor");
                string? archiveStoreId = null;
                string? archiveStoreName = null;
                // Succeeds with a null ID when the archive has no store dump. It fails only on
                // more than one store document or a read error.
                if (!tryReadArchiveStore(databaseDirectory, out archiveStoreId, out archiveStoreName, out string storeMessage)) {
                    return fail(startedAt, fileName, storeMessage);
                }

                string currentStoreId    = Global.settings.storeId ?? "";
                bool isMigration      = false;
                // If either ID is missing, no comparison is made and isMigration stays false, so
                // the restore proceeds as for the same store.
                if (string.IsNullOrEmpty(archiveStoreId) || string.IsNullOrEmpty(currentStoreId)) {
                    wLogger.log($"[Restore] Could not compare the store. (archive={archiveStoreId}, current={currentStoreId})");
                }
                else if (!string.Equals(archiveStoreId, currentStoreId, StringComparison.OrdinalIgnoreCase)) {
                    report(progress, L.i["SysRestore_ProgWaitConfirm"], 29d, true);

                    RestoreStoreMismatch warning = new() {
                        archiveStoreId   = archiveStoreId,
                        archiveStoreName = archiveStoreName,
                        currentStoreId   = currentStoreId
                    };
                    // 사용자가 취소하는 것은 오류가 아니므로 예외로 바꾸지 않는다.
                    if (confirmStoreMismatch == null || !confirmStoreMismatch(warning)) {
                        wLogger.log($"[Restore] Canceled by the store mismatch. (archive={archiveStoreId}, current={currentStoreId})");
                        return new RestoreOutcome {
                            result  = RestoreResult.Canceled,
                            fileName = fileName,
                            elapsed = DateTime.Now - startedAt,
                            message = L.i["SysRestore_CanceledMismatch"]
                        };
                    }

                    // isMigration makes applyAsync rewrite store IDs, skip the counter collection
                    // and bump clientRevision.
                    isMigration = true;
                    wLogger.log($"[Restore] Migrating another store's backup. (archive={archiveStoreId}, current={currentStoreId})");
                }

                // Every manifest collection must have a dump with the exact byte size and document
                // count before anything is changed.
                if (!validate(databaseDirectory, manifest, progress, token, out string validateMessage)) {
                    return fail(startedAt, fileName, validateMessage);
                }

                IMongoDatabase database = wDB.getDatabase("Lanrenor");
                // The server space needed is taken as the sum of dump sizes from the manifest.
                long neededBytes        = manifest.collections.Sum(i => i.bytes);
                if (!hasServerFreeSpace(database, neededBytes, token, out string serverSpaceMessage)) {
                    return fail(startedAt, fileName, serverSpaceMessage);
                }

                // 되돌리는 경로는 지금 상태를 다시 백업하지 않는다. 실패할 때마다 새로 만들면 무한 재귀다.
                if (!isRollback) {
                    report(progress, L.i["SysRestore_ProgSafety"], 38d, true);
                    // The safety backup's 0 to 100 is mapped onto 38 to 64: 50 gives 38 + 13 = 51.
                    BackupOutcome safeOutcome = await BackupService.runAsync(BackupTrigger.Manual, new relayProgress<BackupProgress>(p => {
                        report(progress, L.i.f("SysRestore_ProgSafetyFormat", p.text), 38d + (p.value * 0.26), true);
                    }), token);
                    if (safeOutcome.result == BackupResult.Canceled) {
                        // Rethrown so the Canceled catch below handles it while isCommitted is
                        // still false.
                        throw new OperationCanceledException();
                    }
                    // Any other non-success stops here, before the database has been touched.
                    if (safeOutcome.result != BackupResult.Success) {
                        return fail(startedAt, fileName, L.i.f("SysRestore_ErrSafetyFormat", safeOutcome.message ?? ""));
                    }

                    safetyFileName = safeOutcome.fileName;
                    // rollbackAsync uses this path and checks that it exists before rolling back.
                    safetyPath     = Path.Combine(BackupStore.getDirectory(), safeOutcome.fileName ?? "");
                    wLogger.log($"[Restore] Wrote the safety backup. (file={safetyFileName})");
                }

                // Last cancellation point. applyAsync gets no token, so once applying starts it
                // runs to the end or fails.
                token.ThrowIfCancellationRequested();

                // 적용하기 전에 압축 파일 잠금을 푼다.
                archiveLock?.Dispose();
                // Set to null so the finally block does not dispose it a second time.
                archiveLock = null;

                // From here on the finally block no longer calls startJobs, so jobs stay stopped
                // when a committed restore returns, whether it succeeded or failed.
                isCommitted = true;
                ApplyReport applied;
                try {
                    applied = await applyAsync(database, databaseDirectory, manifest, options, isMigration, currentStoreId, isRollback, progress);
                }
                catch (Exception exception) {
                    // 덮어쓰는 도중에 멈추면 DB가 반쯤 새 상태다. 안전 백업이 있으면 되돌린다.
                    wLogger.log(exception, "[Restore] Failed while applying. Rolling back.");
                    // On the rollback path, rollbackAsync returns a failure without trying again.
                    return await rollbackAsync(safetyPath, safetyFileName, fileName, startedAt, exception.Message, progress, isRollback);
                }

                // 되돌리는 경로는 이미지를 건드리지 않는다.
                int imagesRestored = 0;
                // The rollback path and an empty image directory both skip the copy.
                if (!isRollback && !string.IsNullOrWhiteSpace(options.imageDirectory)) {
                    report(progress, L.i["SysRestore_ProgImages"], 90d, false);
                    imagesRestored = restoreImages(options.imageDirectory);
                }

                report(progress, L.i["SysRestore_ProgIndexes"], 94d, false);
                // Indexes are built after all inserts. Failures are counted and logged but do not
                // fail the restore.
                int indexFailures = Global.createIndexes();
                if (indexFailures > 0) {
                    wLogger.log($"[Restore] Some indexes could not be created. (count={indexFailures})");
                }

                report(progress, L.i["SysRestore_ProgAudit"], 97d, false);

                TimeSpan elapsed = DateTime.Now - startedAt;
                wLogger.log($"[Restore] Restored the database. (file={fileName}, documents={applied.documents}, " +
                                        $"collections={applied.collections}, failed={applied.failedDocuments}, images={imagesRestored}, " +
                                        $"indexFailures={indexFailures}, migrated={isMigration}, rollback={isRollback}, elapsed={(int)elapsed.TotalSeconds}s)");

                // 감사 기록은 남지 않아도 복원을 실패로 돌리지 않는다.
                try {
                    Dictionary<string, string>    dim = buildSummaryTexts(manifest, safetyFileName);
                    Dictionary<string, long>      dip = new() { ["documents"] = applied.documents, ["collections"] = applied.collections, ["failedDocuments"] = applied.failedDocuments, ["images"] = imagesRestored, ["indexFailures"] = indexFailures };
                    Dictionary<string, int>       end = new() { ["rollback"] = isRollback ? 1 : 0, ["migrated"] = isMigration ? 1 : 0 };
                    // Uses the same rule as applyAsync's shouldKeepAdmin, so the audit shows
                    // whether the admin was actually kept.
                    end["keepAdmin"] = options.keepCurrentAdmin && !isRollback ? 1 : 0;
                    await SystemLog.writeAndWait(SystemLogAction.RestoreRun, fileName, dim, dip, end);
                }
                catch (Exception exception) {
                    wLogger.log(exception, "[Restore] Failed to write the audit record.");
                }

                report(progress, L.i["SysRestore_ProgDone"], 100d, false);

                // Any failed insert gives CompletedWithErrors. For example, 1200 documents with 3
                // rejected gives documents 1197 and failedDocuments 3.
                return new RestoreOutcome {
                    result            = applied.failedDocuments > 0 ? RestoreResult.CompletedWithErrors : RestoreResult.Success,
                    fileName          = fileName,
                    documents         = applied.documents,
                    collections       = applied.collections,
                    images            = imagesRestored,
                    failedDocuments   = applied.failedDocuments,
                    indexFailures     = indexFailures,
                    elapsed           = elapsed,
                    safetyFileName    = safetyFileName,
                    isCommitted       = true,
                    isMigrated        = isMigration
                };
            }
            catch (OperationCanceledException) {
                // After a commit the message says the database may already be changed. In this
                // method only the extraction and validation checks or a canceled safety backup
                // raise this exception.
                wLogger.log("[Restore] Canceled.");
                return new RestoreOutcome {
                    result     = RestoreResult.Canceled,
                    fileName   = fileName,
                    elapsed    = DateTime.Now - startedAt,
                    isCommitted = isCommitted,
                    safetyFileName = safetyFileName,
                    message    = L.i[isCommitted ? "SysRestore_CanceledCommitted" : "SysRestore_Canceled"]
                };
            }
            catch (Exception exception) {
                // Failures that are thrown, not returned through fail, land here with the current
                // commit state.
                wLogger.log(exception, $"[Restore] Failed to restore. (file={fileName})");
                return new RestoreOutcome {
                    result     = RestoreResult.Failed,
                    fileName   = fileName,
                    elapsed    = DateTime.Now - startedAt,
                    isCommitted = isCommitted,
                    safetyFileName = safetyFileName,
                    message    = exception.Message
                };
            }
            finally {
                // Cleanup runs on every path: the lock is released and the work directory is
                // deleted even after a successful restore.
                try {
                    archiveLock?.Dispose();
                } catch { }

                if (workBase != null) {
                    RestoreStore.deleteWorkDirectory(workBase);
                }

                // Jobs are restarted only if nothing was committed. A rollback run leaves them to
                // its outer run, which is itself committed.
                if (!isCommitted && !isRollback) {
                    startJobs();
                }
            }
        }

        /// <summary>
        /// 실패 결과를 만든다.
        /// </summary>
        /// <param name="startedAt">시작 시각</param>
        /// <param name="fileName">파일 이름</param>
        /// <param name="message">메시지</param>
        /// <returns>실패 결과</returns>
        static RestoreOutcome fail(DateTime startedAt, string fileName, string message) {
            // Only used before commit, so isCommitted and safetyFileName stay at their defaults.
            return new RestoreOutcome {
                result   = RestoreResult.Failed,
                fileName = fileName,
                elapsed  = DateTime.Now - startedAt,
                message  = message
            };
        }

        /// <summary>
        /// 예약 작업을 멈춘다.
        /// </summary>
        static void stopJobs() {
            // Called first in runCoreAsync so that no new scheduled writes start during the
            // restore.
            JobControl.stop();
        }

        /// <summary>
        /// 예약 작업을 다시 시작한다.
        /// </summary>
        static void startJobs() {
            JobControl.start();
        }

        /// <summary>
        /// 진행 중인 예약 작업이 끝나길 기다린다.
        /// </summary>
        /// <param name="progress">진행 보고</param>
        /// <param name="token">취소 토큰</param>
        static Task waitForJobsIdleAsync(IProgress<RestoreProgress>? progress, CancellationToken token) {
            // JobControl decides when the callback fires; the callback only reports the waiting
            // step at 1%.
            return JobControl.waitForIdleAsync(() => report(progress, L.i["SysRestore_ProgWaitJobs"], 1d, true), token);
        }

        /// <summary>
        /// 압축 파일에서 가게 정보를 읽는다.
        /// </summary>
        /// <param name="databaseDirectory">Lanrenor 폴더</param>
        /// <param name="storeId">가게 ID</param>
        /// <param name="storeName">가게 이름</param>
        /// <param name="message">읽지 못했을 때의 메시지</param>
        /// <returns>성공 여부</returns>
        static bool tryReadArchiveStore(string databaseDirectory, out string? storeId, out string? storeName, out string message) {
            // A missing store dump counts as an unknown store, not an error, so the defaults mean
            // success with no ID.
            storeId   = null;
            storeName = null;
            message   = "";

            string path = Path.Combine(databaseDirectory, StoreLocal.collectionName + ".bson");
            if (!File.Exists(path)) {
                return true;
            }

            try {
                int count = 0;
                foreach (DumpDocument entry in readDocuments(path)) {
                    count++;
                    // Reading stops at the second document: a dump with more than one store cannot
                    // be compared.
                    if (count > 1) {
                        message = L.i["SysRestore_ErrMultiStore"];
                        return false;
                    }

                    // Only an ObjectId _id is taken, as its 24-character hex text; any other type
                    // leaves storeId null and skips the comparison.
                    if (entry.document.TryGetValue("_id", out BsonValue id) && id.IsObjectId) {
                        storeId = id.AsObjectId.ToString();
                    }
                    // A non-string name is ignored; the name is only shown in the mismatch prompt.
                    if (entry.document.TryGetValue("name", out BsonValue nameValue) && nameValue.IsString) {
                        storeName = nameValue.AsString;
                    }
                }

                return true;
            }
            catch (Exception exception) {
                wLogger.log(exception, "[Restore] Failed to read the store document from the archive.");
                // Parse or I/O errors fail the restore with the exception text.
                message = L.i.f("SysRestore_ErrStoreReadFormat", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// dump 파일들이 매니페스트와 맞는지 검사한다.
        /// 크기와 건수가 기록과 맞지 않으면 압축이나 전송 중에 바뀐 파일이다.
        /// </summary>
        /// <param name="databaseDirectory">Lanrenor 폴더</param>
        /// <param name="manifest">매니페스트</param>
        /// <param name="progress">진행 보고</param>
        /// <param name="token">취소 토큰</param>
        /// <param name="message">실패 이유</param>
        /// <returns>성공 여부</returns>
        static bool validate(string databaseDirectory, BackupManifest manifest, IProgress<RestoreProgress>? progress, CancellationToken token, out string message) {
            message = "";
            // total is at least 1 to guard the divisions. With 8 collections, i = 2 shows 25% at
            // value 30 + 2 = 32.
            int total = Math.Max(manifest.collections.Count, 1);
            for (int i = 0; i < manifest.collections.Count; i++) {
                token.ThrowIfCancellationRequested();

                BackupManifestCollection entry = manifest.collections[i];
                report(progress, L.i.f("SysRestore_ProgVerifyFormat", (i * 100 / total)), 30d + (i * 8d / total), true);

                string path = Path.Combine(databaseDirectory, entry.name + ".bson");
                // Each manifest entry must have name.bson in the Lanrenor folder.
                if (!File.Exists(path)) {
                    message = L.i.f("SysRestore_ErrMissingEntryFormat", entry.name);
                    return false;
                }

                long bytes;
                try {
                    bytes = new FileInfo(path).Length;
                }
                catch (Exception exception) {
                    wLogger.log(exception, $"[Restore] Failed to measure a dump file. ({entry.name})");
                    message = L.i.f("SysRestore_ErrEntryReadFormat", entry.name);
                    return false;
                }
                // The size must match the manifest byte for byte.
                if (bytes != entry.bytes) {
                    message = L.i.f("SysRestore_ErrSizeFormat", entry.name, wCommon.byteSizeToString(entry.bytes), wCommon.byteSizeToString(bytes));
                    return false;
                }

                long documents = 0L;
                try {
                    // Documents are counted by fully parsing each one. documents & 1023 is 0 at
                    // every 1024th document, which is where cancellation is checked.
                    foreach (DumpDocument _ in readDocuments(path)) {
                        documents++;
                        if ((documents & 1023L) == 0L) {
                            token.ThrowIfCancellationRequested();
                        }
                    }
                }
                catch (OperationCanceledException) {
                    // Rethrown so cancellation is not reported as a parse error.
                    throw;
                }
                catch (Exception exception) {
                    wLogger.log(exception, $"[Restore] Failed to parse a dump file. ({entry.name})");
                    message = L.i.f("SysRestore_ErrEntryErrFormat", entry.name, exception.Message);
                    return false;
                }

                // A parsed count that differs from the manifest fails the restore.
                if (documents != entry.documents) {
                    message = L.i.f("SysRestore_ErrCountFormat", entry.name, Lanrenor.Money.format(entry.documents), Lanrenor.Money.format(documents));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 서버의 빈 공간을 확인한다.
        /// 서버가 다른 PC일 수 있어서 로컬 디스크와 따로 잰다.
        /// </summary>
        /// <param name="database">DB</param>
        /// <param name="neededBytes">필요한 바이트</param>
        /// <param name="token">취소 토큰</param>
        /// <param name="message">부족할 때의 메시지</param>
        /// <returns>공간 여유 있음</returns>
        static bool hasServerFreeSpace(IMongoDatabase database, long neededBytes, CancellationToken token, out string message) {
            message = "";
            // Zero or negative needs nothing.
            if (neededBytes <= 0L) {
                return true;
            }

            try {
                BsonDocumentCommand<BsonDocument> command = new(new BsonDocument("dbStats", 1));
                // Blocks on the command, since this method is synchronous.
                BsonDocument stats = database.RunCommandAsync(command, null, token).GetAwaiter().GetResult();

                // Missing fsTotalSize or fsUsedSize fields read as 0, which the next check treats
                // as unknown.
                long total = stats.GetValue("fsTotalSize", 0).ToInt64();
                long used  = stats.GetValue("fsUsedSize", 0).ToInt64();
                // Unknown or inconsistent figures pass rather than block the restore.
                if (total <= 0L || used <= 0L || used > total) {
                    return true;
                }

                // Example: total 100 GB, used 95 GB, needed 8 GB leaves 5 GB free, so the check
                // fails. Space held by collections that will be dropped is not counted.
                long free = total - used;
                if (free >= neededBytes) {
                    return true;
                }

                message = L.i.f("SysRestore_ErrDbDiskFormat", wCommon.byteSizeToString(neededBytes), wCommon.byteSizeToString(free));
                wLogger.log($"[Restore] Not enough free space on the server. (required={neededBytes}, available={free})");
                return false;
            }
            catch (Exception exception) {
                // dbStats를 못 읽어도 복원 자체는 진행한다. 공간이 모자라면 쓰기에서 실패한다.
                wLogger.log(exception, "[Restore] Failed to read dbStats. Skipping the server free space check.");
                return true;
            }
        }

        /// <summary>
        /// 새 데이터를 넣는다.
        /// 컬렉션별로 비우고 다시 넣는다.
        /// </summary>
        /// <param name="database">DB</param>
        /// <param name="databaseDirectory">Lanrenor 폴더</param>
        /// <param name="manifest">매니페스트</param>
        /// <param name="options">복원 옵션</param>
        /// <param name="isMigration">다른 매장 백업인지</param>
        /// <param name="currentStoreId">지금 매장 ID</param>
        /// <param name="isRollback">되돌리는 경로인지</param>
        /// <param name="progress">진행 보고</param>
        /// <returns>적용 결과</returns>
        static async Task<ApplyReport> applyAsync(
            IMongoDatabase database,
            string databaseDirectory,
            BackupManifest manifest,
            RestoreOptions options,
            bool isMigration,
            string currentStoreId,
            bool isRollback,
            IProgress<RestoreProgress>? progress
        ) {
            ApplyReport applied = new();

            // 현재 관리자 유지는 되돌리는 경로에서 끈다. 되돌리는 건 직전 상태를 원본 그대로 놓는 것이다.
            bool shouldKeepAdmin = options.keepCurrentAdmin && !isRollback;

            // The current admin is read before anything is dropped. A read failure or a missing
            // admin leaves it null, so the backup's admin is inserted as usual.
            BsonDocument? currentAdmin = null;
            if (shouldKeepAdmin) {
                try {
                    currentAdmin = await database.GetCollection<BsonDocument>(Account.collectionName).Find(Builders<BsonDocument>.Filter.Eq("_id", _adminId)).FirstOrDefaultAsync();
                }
                catch (Exception exception) {
                    wLogger.log(exception, "[Restore] Failed to read the current admin account.");
                }

                if (currentAdmin == null) {
                    wLogger.log("[Restore] No current admin account. Restoring the one in the backup.");
                }
            }

            BsonObjectId? currentStoreObjectId = null;
            // An ID that cannot be parsed leaves no rewrite target: no documents are rewritten and
            // no revision is bumped, though the counter collection is still skipped.
            if (isMigration && ObjectId.TryParse(currentStoreId, out ObjectId parsed)) {
                currentStoreObjectId = new BsonObjectId(parsed);
            }

            // 압축 파일에 없는 컬렉션은 지운다. 안내 창에서 삭제될 대상으로 보여준 것과 맞춘다.
            HashSet<string> inManifest = new(manifest.collections.Select(i => i.name), StringComparer.Ordinal);
            List<string> extraNames = [];
            // Names are collected first and dropped only after the cursor is closed.
            using (IAsyncCursor<string> existingCursor = await database.ListCollectionNamesAsync()) {
                while (await existingCursor.MoveNextAsync()) {
                    foreach (string existing in existingCursor.Current) {
                        // 시스템 컬렉션은 건드리지 않는다.
                        if (!existing.StartsWith("system.", StringComparison.Ordinal) && !inManifest.Contains(existing)) {
                            extraNames.Add(existing);
                        }
                    }
                }
            }
            foreach (string extra in extraNames) {
                await database.DropCollectionAsync(extra);
            }

            // At least 1 so the progress divisions below never divide by zero.
            long totalBytes = Math.Max(manifest.collections.Sum(i => i.bytes), 1L);
            long doneBytes  = 0L;

            foreach (BackupManifestCollection entry in manifest.collections) {
                string name = entry.name;

                // Apply progress maps bytes done onto 64 to 90: 50 of 200 MB gives 25% at 64 + 6.5
                // = 70.5.
                report(progress, L.i.f("SysRestore_ProgApplyFormat", doneBytes * 100 / totalBytes), 64d + (doneBytes * 26d / totalBytes), false);

                // Each collection is dropped and recreated, so its documents and indexes are gone
                // before the inserts.
                await database.DropCollectionAsync(name);
                try {
                    await database.CreateCollectionAsync(name);
                }
                catch (MongoCommandException exception) when (exception.Code == 48) {
                    // 이미 있으면 그대로 쓴다.
                }

                // Counted before the counter skip, so a skipped counter collection still counts as
                // one collection and is left empty.
                applied.collections++;
                doneBytes += entry.bytes;

                if (isMigration && name == CounterLocal.collectionName) {
                    wLogger.log("[Restore] Skipped the counter documents for the migration.");
                    continue;
                }

                IMongoCollection<BsonDocument> collection = database.GetCollection<BsonDocument>(name);

                // This is the same dump file that validate already checked.
                string dumpPath = Path.Combine(databaseDirectory, name + ".bson");
                // batch는 문서 수나 바이트 수 중 먼저 차는 쪽에서 끊는다.
                List<BsonDocument> batch = new(_insertBatchCount);
                long batchBytes = 0L;

                foreach (DumpDocument entry2 in readDocuments(dumpPath)) {
                    BsonDocument document = entry2.document;

                    // Store IDs are rewritten before the admin check, which only looks at _id in
                    // the account collection.
                    if (currentStoreObjectId != null) {
                        rewriteStore(name, document, currentStoreObjectId);
                    }
                    // 관리자는 현재 것을 둔다. 백업에 같은 _id가 들어 있으면 넘겨서 duplicate를 막는다.
                    if (shouldKeepAdmin && currentAdmin != null && name == Account.collectionName && isAdmin(document)) {
                        continue;
                    }

                    batch.Add(document);
                    batchBytes += entry2.bytes;

                    // A batch is flushed at 1000 documents or 8388608 bytes (8 MiB of dump data),
                    // whichever comes first.
                    if (batch.Count >= _insertBatchCount || batchBytes >= _insertBatchBytes) {
                        await insertBatchAsync(collection, name, batch, applied);
                        batch.Clear();
                        batchBytes = 0L;
                    }
                }
                // Flushes the remainder of the last batch.
                if (batch.Count > 0) {
                    await insertBatchAsync(collection, name, batch, applied);
                }

                // The kept admin is inserted after the backup's accounts, through the same
                // counting path.
                if (shouldKeepAdmin && currentAdmin != null && name == Account.collectionName) {
                    await insertBatchAsync(collection, name, [currentAdmin], applied);
                    wLogger.log("[Restore] Kept the current admin account.");
                }
            }

            // Runs once after all collections are written, on the rewritten store document.
            if (isMigration && currentStoreObjectId != null) {
                await bumpClientRevisionAsync(database, currentStoreObjectId);
            }

            return applied;
        }

        /// <summary>
        /// 배치를 넣는다.
        /// 문서 하나가 잘못돼 있어도 나머지는 넣는다. ordered를 끄고 실패 건수를 센다.
        /// 스키마 검증은 건너뛰고 넣는다.
        /// </summary>
        /// <param name="collection">컬렉션</param>
        /// <param name="name">이름. 로그에 남길 값</param>
        /// <param name="buffer">문서들</param>
        /// <param name="applied">적용 결과</param>
        static async Task insertBatchAsync(IMongoCollection<BsonDocument> collection, string name, List<BsonDocument> buffer, ApplyReport applied) {
            // Unordered inserts let the server keep going past a bad document. Document validation
            // is bypassed so that the stored data goes back as it was dumped.
            InsertManyOptions options = new() { IsOrdered = false, BypassDocumentValidation = true };

            try {
                await collection.InsertManyAsync((IEnumerable<BsonDocument>)buffer, options);
                applied.documents += buffer.Count;
            }
            catch (MongoBulkWriteException<BsonDocument> exception) {
                // With unordered writes, each failed document appears in WriteErrors. For example,
                // 1000 documents with 3 duplicate keys adds 997 to documents and 3 to
                // failedDocuments.
                int failed = exception.WriteErrors.Count;
                applied.documents += Math.Max(buffer.Count - failed, 0);
                applied.failedDocuments      += failed;

                // At most _maxErrorLog (10) failures are logged per batch, with a summary line for
                // the rest. Any other exception type passes up to runCoreAsync, which rolls back.
                foreach (BulkWriteError error in exception.WriteErrors.Take(_maxErrorLog)) {
                    wLogger.log($"[Restore] Failed to insert a document. (collection={name}, index={error.Index}, code={error.Code}) {error.Message}");
                }
                if (failed > _maxErrorLog) {
                    wLogger.log($"[Restore] More insert failures were omitted. (collection={name}, total={failed})");
                }
            }
        }

        /// <summary>
        /// 문서의 매장 ID를 지금 매장 ID로 고친다.
        /// 다른 매장에서 만든 백업을 이 매장으로 옮길 때 쓴다.
        /// </summary>
        /// <param name="name">컬렉션 이름</param>
        /// <param name="document">문서</param>
        /// <param name="newStoreId">바꿀 매장 ID</param>
        static void rewriteStore(string name, BsonDocument document, BsonObjectId newStoreId) {
            // The store document takes the new ID as its _id.
            if (name == StoreLocal.collectionName) {
                // 매장 문서는 _id가 곧 매장 ID다.
                document["_id"] = newStoreId;
                return;
            }
            // Only a top-level _storeId that is already present is replaced; nested fields are
            // left unchanged.
            if (document.Contains("_storeId")) {
                document["_storeId"] = newStoreId;
            }
        }

        /// <summary>
        /// 관리자 계정인지.
        /// </summary>
        /// <param name="document">문서</param>
        /// <returns>true면 관리자</returns>
        static bool isAdmin(BsonDocument document) {
            // Matches only a string _id equal to "admin"; an ObjectId _id never matches.
            return document.TryGetValue("_id", out BsonValue id) &&
                   id.IsString &&
                   string.Equals(id.AsString, _adminId, StringComparison.Ordinal);
        }

        /// <summary>
        /// 매장의 clientRevision을 올린다.
        /// </summary>
        /// <param name="database">DB</param>
        /// <param name="storeId">매장 ID</param>
        static async Task bumpClientRevisionAsync(IMongoDatabase database, BsonObjectId storeId) {
            try {
                // $inc adds the field with the value 1 if it is missing. A failure is only logged
                // and does not fail the restore.
                await database.GetCollection<BsonDocument>(StoreLocal.collectionName).UpdateOneAsync(Builders<BsonDocument>.Filter.Eq("_id", storeId), Builders<BsonDocument>.Update.Inc("clientRevision", 1L));
            }
            catch (Exception exception) {
                wLogger.log(exception, "[Restore] Failed to bump the client revision.");
            }
        }

        /// <summary>
        /// 안전 백업으로 되돌린다.
        /// 바깥에서 직접 부를 수 있게 둔 비상 복원.
        /// </summary>
        /// <param name="safetyPath">되돌아갈 압축 파일 경로</param>
        /// <param name="progress">진행 보고</param>
        /// <returns>되돌리기 결과</returns>
        public static Task<RestoreOutcome> rollbackToAsync(string safetyPath, IProgress<RestoreProgress>? progress) {
            // Runs directly, without _gate or Task.Run, so isRunning does not show it and it
            // cannot be canceled. With isRollback set, it takes no safety backup and leaves jobs
            // stopped.
            return runCoreAsync(safetyPath, new RestoreOptions { keepCurrentAdmin = false }, null, progress, CancellationToken.None, DateTime.Now, isRollback: true);
        }

        /// <summary>
        /// 실패했을 때 안전 백업으로 되돌린다.
        /// </summary>
        /// <param name="safetyPath">되돌아갈 압축 파일 경로</param>
        /// <param name="safetyFileName">되돌아갈 압축 파일 이름</param>
        /// <param name="fileName">시도한 압축 파일 이름</param>
        /// <param name="startedAt">시작 시각</param>
        /// <param name="reason">실패 이유</param>
        /// <param name="progress">진행 보고</param>
        /// <param name="isRollback">이미 되돌리는 경로인지</param>
        static async Task<RestoreOutcome> rollbackAsync(
            string? safetyPath,
            string? safetyFileName,
            string fileName,
            DateTime startedAt,
            string reason,
            IProgress<RestoreProgress>? progress,
            bool isRollback
        ) {
            // There is no second rollback from the rollback path, and no rollback without an
            // existing safety file; both cases report a committed failure.
            if (isRollback || string.IsNullOrEmpty(safetyPath) || !File.Exists(safetyPath)) {
                return new RestoreOutcome {
                    result         = RestoreResult.Failed,
                    fileName       = fileName,
                    elapsed        = DateTime.Now - startedAt,
                    isCommitted    = true,
                    safetyFileName = safetyFileName,
                    message        = L.i.f("SysRestore_FailNoRollbackFormat", reason)
                };
            }

            // Rollback progress maps the inner run onto 64 to 100: 50 gives 64 + 18 = 82.
            report(progress, L.i["SysRestore_ProgRollback"], 64d, false);

            // 되돌리는 경로는 안전 백업을 새로 만들지 않는다. 실패할 때마다 백업을 더 쓰면 무한 재귀에 빠진다.
            IProgress<RestoreProgress> relay = new relayProgress<RestoreProgress>(p => {
                report(progress, L.i.f("SysRestore_ProgRollbackFormat", p.text), 64d + (p.value * 0.36), false);
            });

            // 되돌리는 건 직전 상태를 통째로 놓는 것이다. 관리자를 따로 남기면 직전 상태와 달라진다.
            RestoreOutcome back = await runCoreAsync(safetyPath, new RestoreOptions { keepCurrentAdmin = false }, null, relay, CancellationToken.None, DateTime.Now, true);

            // CompletedWithErrors also counts as rolled back.
            bool rolledBack = back.result == RestoreResult.Success || back.result == RestoreResult.CompletedWithErrors;
            wLogger.log($"[Restore] Rollback finished. (result={back.result}, file={safetyFileName})");

            // The original restore is always reported as Failed; isRolledBack says whether the
            // earlier state was put back.
            return new RestoreOutcome {
                result         = RestoreResult.Failed,
                fileName       = fileName,
                elapsed        = DateTime.Now - startedAt,
                isCommitted    = true,
                isRolledBack   = rolledBack,
                safetyFileName = safetyFileName,
                message        = rolledBack ? L.i.f("SysRestore_FailRolledBackFormat", reason) : L.i.f("SysRestore_FailRollbackFailedFormat", reason, back.message ?? "")
            };
        }

        /// <summary>
        /// 백업의 이미지를 이미지 폴더에 덮어 쓴다.
        /// 폴더에 이미 있는 다른 파일은 지우지 않는다.
        /// </summary>
        /// <param name="sourceDirectory">백업의 Image 폴더</param>
        /// <returns>돌려놓은 이미지 수</returns>
        static int restoreImages(string sourceDirectory) {
            int copied = 0;

            try {
                // A missing source folder restores nothing and is not an error.
                if (!Directory.Exists(sourceDirectory)) {
                    wLogger.log($"[Restore] The image directory does not exist. ({sourceDirectory})");
                    return 0;
                }

                string targetDirectory = ProductImageStore.getDirectory();
                Directory.CreateDirectory(targetDirectory);

                int failed = 0;
                foreach (string file in listImageFiles(sourceDirectory)) {
                    string name   = Path.GetFileName(file);
                    string target = Path.Combine(targetDirectory, name);

                    // A file that is already the target (same folder) is skipped so it is not
                    // copied onto itself.
                    if (string.Equals(file, target, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }

                    // Copying to .tmp and then moving with overwrite means the target is replaced
                    // in one step, never left half-written.
                    string temp = target + ".tmp";
                    try {
                        File.Copy(file, temp, true);
                        File.Move(temp, target, true);
                        copied++;
                    }
                    catch (Exception exception) {
                        // A failed file is counted and its temp file removed; the remaining files
                        // are still tried.
                        failed++;
                        wLogger.log(exception, $"[Restore] Failed to restore an image. ({name})");
                        try {
                            File.Delete(temp);
                        } catch { }
                    }
                }

                wLogger.log($"[Restore] Restored the images. (copied={copied}, failed={failed}, from={sourceDirectory})");
            }
            catch (Exception exception) {
                // A failure outside the per-file loop returns the count copied so far.
                wLogger.log(exception, $"[Restore] Failed to restore the images. ({sourceDirectory})");
            }

            return copied;
        }

        /// <summary>
        /// 폴더에서 이미지 파일 목록을 구한다.
        /// 백업과 복원이 같은 규칙을 쓰도록 모아 둔다.
        /// </summary>
        /// <param name="directory">폴더</param>
        /// <returns>파일 목록</returns>
        public static List<string> listImageFiles(string directory) {
            List<string> files = [];

            try {
                if (!Directory.Exists(directory)) {
                    return files;
                }

                // A three-letter extension pattern can also match longer extensions, so the exact
                // .jpg check follows. Only names that ProductImageStore or WallpaperStore can
                // parse are kept.
                foreach (string file in Directory.GetFiles(directory, "*.jpg")) {
                    // 이름 규칙에 맞지 않는 파일은 넘긴다.
                    if (!Path.GetExtension(file).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                        (!ProductImageStore.tryParseName(file, out _, out _) && !WallpaperStore.tryParseName(file, out _))) {
                        continue;
                    }

                    files.Add(file);
                }
            }
            catch (Exception exception) {
                // On a listing error, the files found so far are returned.
                wLogger.log(exception, $"[Restore] Failed to list the image files. ({directory})");
            }

            return files;
        }

        /// <summary>
        /// dump 파일에서 문서를 하나씩 읽는다.
        /// BSON은 문서가 이어 붙어 있어서 바이트 스트림으로 읽는다. 파일 전체를 메모리에 올리지 않는다.
        /// </summary>
        /// <param name="path">dump 파일 경로</param>
        /// <returns>문서와 그 바이트 수</returns>
        static IEnumerable<DumpDocument> readDocuments(string path) {
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, _fileBufferBytes);
            using BsonBinaryReader reader = new(file);

            // Each document's size is the advance of file.Position since the previous document;
            // Math.Max keeps it from going negative. The iterator is lazy, so the file opens on
            // first enumeration and parse errors appear while enumerating.
            long previous = 0L;
            while (!reader.IsAtEndOfFile()) {
                BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(reader);
                long position      = file.Position;

                yield return new DumpDocument { document = document, bytes = (int)Math.Max(position - previous, 0L) };
                previous = position;
            }
        }

        /// <summary>
        /// 진행 상황을 보고한다.
        /// </summary>
        /// <param name="progress">진행 보고</param>
        /// <param name="text">텍스트</param>
        /// <param name="value">진행률</param>
        /// <param name="canCancel">취소 가능 여부</param>
        static void report(IProgress<RestoreProgress>? progress, string text, double value, bool canCancel) {
            // No-op without a receiver. Values are clamped to 0 to 100, so 105 is reported as 100.
            if (progress == null) {
                return;
            }
            progress.Report(new RestoreProgress {
                text      = text,
                value     = Math.Clamp(value, 0d, 100d),
                canCancel = canCancel
            });
        }

        /// <summary>
        /// 감사 기록에 남길 문구를 만든다.
        /// safetyFile은 안전 백업 압축 파일 이름이다.
        /// </summary>
        /// <param name="manifest">매니페스트</param>
        /// <param name="safetyFileName">안전 백업 파일 이름</param>
        /// <returns>키별 문구</returns>
        static Dictionary<string, string> buildSummaryTexts(BackupManifest manifest, string? safetyFileName) {
            // Keys are added only when there is a non-empty value, so the audit record may have
            // neither key.
            Dictionary<string, string> values = new();

            if (!string.IsNullOrEmpty(manifest.startedAtLocal)) {
                values["backupAt"] = manifest.startedAtLocal;
            }
            if (!string.IsNullOrEmpty(safetyFileName)) {
                values["safetyFile"] = safetyFileName;
            }

            return values;
        }

        /// <summary>
        /// 복원을 요약하는 값.
        /// </summary>
        class ApplyReport {
            /// <summary>
            /// Mutable totals filled by insertBatchAsync during applyAsync, one awaited batch at a
            /// time.
            /// </summary>
            public long documents;
            public long failedDocuments;
            public int collections;
        }

        /// <summary>
        /// dump 파일에서 읽은 문서와 그 바이트 수.
        /// </summary>
        readonly struct DumpDocument {
            /// <summary>
            /// 문서.
            /// </summary>
            required public BsonDocument document { get; init; }

            /// <summary>
            /// 바이트 수.
            /// </summary>
            required public int bytes { get; init; }
        }

        /// <summary>
        /// <see cref="IProgress{T}"/> 구현.
        /// 생성자로 받은 델리게이트를 호출한다.
        /// 진행 보고를 다른 타입으로 이어 쓸 때 쓴다.
        /// </summary>
        internal class relayProgress<T> : IProgress<T> {
            /// <summary>
            /// Report calls this action directly on the reporting thread, with no synchronization
            /// context posting.
            /// </summary>
            readonly Action<T> _action;


            /// <summary>
            /// 생성자.
            /// </summary>
            /// <param name="action">보고를 받을 콜백</param>
            public relayProgress(Action<T> action) => _action = action;


            /// <summary>
            /// 값 보고.
            /// </summary>
            /// <param name="value">보고 값</param>
            public void Report(T value) => _action(value);
        }
    }
}
