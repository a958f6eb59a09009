/*
 * Produces one compressed backup of the Lanrenor database per call. runAsync admits one backup at
 * a time through a semaphore and turns exceptions into outcomes. runCoreAsync validates the target
 * directory and free space, then dumps each non-system collection in priority order into a work
 * directory as a .bson file of concatenated documents. It writes manifest.json beside them,
 * compresses the directory with 7z into a temporary file, and moves that to a unique final name.
 * Its finally block removes the temporary file and work directory whatever the result.
 */
using System.IO;
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SevenZip;
using norveRio;

namespace BelvoVex.Utils
{
    public static class BackupService
    {
        // ============================
        // === Constants            ===
        // ============================

        private const int _batchSize       = 500;
        /// <summary>
        /// 64 KiB, used both as the file stream buffer and as the initial capacity of the
        /// per-document serialization buffer.
        /// </summary>
        private const int _fileBufferBytes = 65_536;

        // Leave the DB files, the work extraction, and the finished archive enough headroom.
        private const double _freeSpaceFactor = 1.3;

        // Dump order. Collections not listed here come last, sorted by name.
        private static readonly string[] _priority = new[]
        {
            "Store", "Counter", "CounterAccount", "Shift",
            "Client", "SeatGroup", "MemberGroup",
            "Account", "Ledger", "ComboTicket", "Combo", "Session",
            "ChargeRequest", "Product", "ProductCategory", "ProductUnit",
            "ProductStock", "ProductOrder",
            "MessageThread", "Message", "InventoryLog", "ClientLog", "SystemLog",
        };

        // ============================
        // === Fields               ===
        // ============================

        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// True while a backup is running.
        /// </summary>
        public static bool isRunning => _gate.CurrentCount == 0;

        /// <summary>
        /// Set once SevenZipBase.SetLibraryPath has run, so the path is set at most once per
        /// process.
        /// </summary>
        private static bool _isLibrarySet;
        /// <summary>
        /// Guards _isLibrarySet, so concurrent callers of ensureLibrary do not both set the path.
        /// </summary>
        private static readonly object _libraryLock = new();

        // ============================
        // === Core                 ===
        // ============================

        /// <summary>
        /// Runs a backup. Concurrent calls are returned immediately as AlreadyRunning.
        /// </summary>
        /// <param name="targetDirectory">Where to write to. When empty, the configured backup directory is used.</param>
        public static async Task<BackupOutcome> runAsync(BackupTrigger trigger, IProgress<BackupProgress>? progress, CancellationToken token, string? targetDirectory = null)
        {
            // With a zero timeout, a second caller gets AlreadyRunning at once instead of queuing
            // behind the running backup.
            if (await _gate.WaitAsync(0, token) == false)
                return new BackupOutcome { result = BackupResult.AlreadyRunning, message = L.i["SysBackup_ErrAlreadyRunning"] };

            // Taken before the work starts, so the file names, the manifest start time and elapsed
            // all use the same instant.
            var startedAt = DateTime.Now;

            try
            {
                // The work runs on a thread pool thread because parts of it block synchronously:
                // dbStats, file writes and compression. If the token is cancelled before that work
                // starts, Task.Run throws OperationCanceledException, which is reported as
                // Canceled.
                return await Task.Run(() => runCoreAsync(trigger, startedAt, progress, token, targetDirectory), token);
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation escapes runCoreAsync, which catches its own
                // cancellations once the main work is under way.
                return new BackupOutcome { result = BackupResult.Canceled, message = L.i["SysBackup_ErrCanceled"] };
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Backup] Failed to run the backup.");
                return new BackupOutcome { result = BackupResult.Failed, message = ex.Message };
            }
            finally
            {
                // Released in finally, so a failure or cancellation never leaves isRunning true.
                _gate.Release();
            }
        }

        /// <summary>
        /// Does the actual dump work.
        /// </summary>
        private static async Task<BackupOutcome> runCoreAsync(BackupTrigger trigger, DateTime startedAt, IProgress<BackupProgress>? progress, CancellationToken token, string? targetDirectory)
        {
            var backupSettings = Global.settings.backup;
            var storeDirectory = BackupStore.getDirectory();

            // An empty target means the configured directory.
            var directory = string.IsNullOrWhiteSpace(targetDirectory) ? storeDirectory : targetDirectory.Trim();

            // These checks return before any file or folder is touched.
            if (Global.isDbReady == false) return fail(startedAt, L.i["Common_DbNotReadyShort"]);
            if (BackupStore.validateDirectory(directory, out var validateError) == false) return fail(startedAt, validateError);

            // sweepWork에서 **이 백업이 쓰는 폴더 이름으로** 방금 만든 자기 폴더를 지워버릴 수 있으므로, 아래에서 폴더를 만들기 전에 정리를 완료한다.
            BackupStore.sweepWork(directory);

            // Only clean the backup directory itself.
            if (isSameDirectory(directory, storeDirectory))
                BackupStore.sweep(directory, backupSettings.keepDays);

            // The work directory, temporary archive and final name all derive from startedAt, so
            // one backup uses a consistent set of names.
            var workDirectory = Path.Combine(directory, BackupStore.makeWorkDirectoryName(startedAt));
            var temporaryPath = Path.Combine(directory, BackupStore.makeTemporaryFileName(startedAt));
            var fileName      = BackupStore.makeFileName(startedAt);
            // uniquePath may replace fileName with a suffixed variant, and that variant is what
            // the log and the outcome report.
            var finalPath     = uniquePath(directory, fileName, out fileName);

            try
            {
                var database = wDB.getDatabase("Lanrenor");
                // Inside the try, so the finally still runs; nothing has been created yet, so its
                // deletes find nothing.
                if (hasFreeSpace(database, directory, token, out var spaceError) == false) return fail(startedAt, spaceError);

                var names = await listCollectionsAsync(database, token);
                // Collections go into a subfolder named after the database. CreateDirectory also
                // creates the work directory above it.
                var databaseDirectory = Path.Combine(workDirectory, "Lanrenor");
                Directory.CreateDirectory(databaseDirectory);

                var entries = new List<BackupManifestCollection>(names.Count);
                for (var i = 0; i < names.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Reported before each collection. With 23 collections and i = 5, the text
                    // shows 21 (integer division) while value is about 21.74. The first report is
                    // 0, which BackupProgress treats as indeterminate.
                    progress?.Report(new BackupProgress { text = L.i.f("SysBackup_ProgDumpFormat", names.Count == 0 ? 0 : i * 100 / names.Count), value = names.Count == 0 ? 0 : i * 100.0 / names.Count });

                    // Collections are dumped one after another, each streamed straight to its own
                    // file.
                    entries.Add(await dumpCollectionAsync(database, databaseDirectory, names[i], token));
                }

                // Written after all dumps, so its counts and finish time cover every collection.
                writeManifest(workDirectory, trigger, startedAt, entries);

                progress?.Report(new BackupProgress { text = L.i.f("SysBackup_ProgPackFormat", 0), value = 0 });
                // The percentage restarts at 0 for compression and is reported through the same
                // progress object.
                compress(workDirectory, temporaryPath, progress, token);

                // Catches a cancellation requested after compress returned, so the move does not
                // happen.
                token.ThrowIfCancellationRequested();

                // 항상 닫혀 있는 파일이 완성본이다. 목록에 보였는데 열리지 않는 파일은 결코 생기지 않는다.
                File.Move(temporaryPath, finalPath, overwrite: true);

                // A length that cannot be read is reported as 0 rather than failing a backup that
                // is already on disk.
                var bytes   = fileLength(finalPath);
                var elapsed = DateTime.Now - startedAt;

                wLogger.log($"[Backup] Wrote a backup. (file={fileName}, bytes={bytes}, collections={entries.Count}, elapsed={(int)elapsed.TotalSeconds}s, trigger={trigger})");
                // Scheduled runs are recorded with isSelfService set; other triggers are not.
                SystemLog.write(SystemLogAction.BackupRun, fileName, texts: new Dictionary<string, string> { ["bytes"] = wCommon.byteSizeToString(bytes) }, isSelfService: trigger == BackupTrigger.Scheduled);

                return new BackupOutcome
                {
                    result = BackupResult.Success,
                    fileName = fileName,
                    bytes = bytes,
                    elapsed = elapsed,
                };
            }
            catch (OperationCanceledException)
            {
                wLogger.log("[Backup] Canceled.");

                // Cancellation returns Canceled rather than Failed, so BackupJob applies no
                // failure backoff.
                return new BackupOutcome { result = BackupResult.Canceled, elapsed = DateTime.Now - startedAt, message = L.i["SysBackup_ErrCanceled"] };
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Backup] Failed to write the backup. (file={fileName})");

                return fail(startedAt, ex.Message);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only
                // removes a partial archive left by a failed or cancelled run.
                deleteQuietly(temporaryPath);
                // The work directory with the raw .bson files is always removed; only the archive
                // is kept.
                deleteDirectoryQuietly(workDirectory);
            }
        }

        private static BackupOutcome fail(DateTime startedAt, string message)
        {
            // elapsed is measured up to the failure, so callers see how long the attempt took.
            return new BackupOutcome { result = BackupResult.Failed, elapsed = DateTime.Now - startedAt, message = message };
        }

        // ============================
        // === Dump                 ===
        // ============================

        /// <summary>
        /// Collections in dump order. system.* is excluded.
        /// </summary>
        private static async Task<List<string>> listCollectionsAsync(IMongoDatabase database, CancellationToken token)
        {
            var names = new List<string>();

            using (var cursor = await database.ListCollectionNamesAsync(null, token))
            {
                while (await cursor.MoveNextAsync(token))
                {
                    foreach (var name in cursor.Current)
                    {
                        // An ordinal prefix test, so names such as system.views are left out.
                        if (name.StartsWith("system.", StringComparison.Ordinal)) continue;
                        names.Add(name);
                    }
                }
            }

            // Example: Zeta, Alpha and Store sort as Store, Alpha, Zeta. Store has priority index
            // 0, while the other two both map to int.MaxValue and tie, so they fall back to
            // ordinal order.
            names.Sort((a, b) =>
            {
                var ax = Array.IndexOf(_priority, a);
                var bx = Array.IndexOf(_priority, b);

                if (ax < 0) ax = int.MaxValue;
                if (bx < 0) bx = int.MaxValue;

                // Only unlisted names can tie, because each listed name has its own index.
                return ax == bx ? string.CompareOrdinal(a, b) : ax.CompareTo(bx);
            });

            return names;
        }

        /// <summary>
        /// Records one collection. Documents are written one by one per batch, without holding the whole collection in memory.
        /// </summary>
        private static async Task<BackupManifestCollection> dumpCollectionAsync(IMongoDatabase database, string databaseDirectory, string collectionName, CancellationToken token)
        {
            // BsonDocument reads every field without mapping to model classes.
            var collection = database.GetCollection<BsonDocument>(collectionName);

            // The cursor fetches 500 documents per round trip, which bounds how many are held in
            // memory at once.
            var options = new FindOptions<BsonDocument, BsonDocument>
            {
                BatchSize = _batchSize,
            };

            var documents = 0L;
            var bytes     = 0L;

            // FileMode.Create replaces a file of the same name. Documents are written back to back
            // with no separator, since each BSON document begins with its own length.
            using (var output = new FileStream(Path.Combine(databaseDirectory, collectionName + ".bson"), FileMode.Create, FileAccess.Write, FileShare.None, _fileBufferBytes))
            using (var buffer = new MemoryStream(_fileBufferBytes))
            using (var cursor = await collection.FindAsync(FilterDefinition<BsonDocument>.Empty, options, token))
            {
                while (await cursor.MoveNextAsync(token))
                {
                    foreach (var document in cursor.Current)
                    {
                        // The buffer is reused for every document. Resetting length and position
                        // keeps the previous document's bytes from being written again.
                        buffer.SetLength(0);
                        buffer.Position = 0;

                        // A new writer is created per document over the shared buffer, and only
                        // the buffer's contents are used after Flush.
                        var writer = new BsonBinaryWriter(buffer);
                        BsonSerializer.Serialize(writer, document);
                        writer.Flush();

                        // The int cast holds because MongoDB documents are limited to 16 MB.
                        var length = (int)buffer.Length;
                        // GetBuffer exposes the underlying array without copying. Only the first
                        // length bytes are valid; the rest is leftover capacity.
                        output.Write(buffer.GetBuffer(), 0, length);

                        documents++;
                        // bytes counts serialized BSON bytes, the same amount the file grows by.
                        bytes += length;
                    }

                    // Checked once per batch, in addition to MoveNextAsync, so at most one batch
                    // of up to 500 documents is written after a cancellation request.
                    token.ThrowIfCancellationRequested();
                }
            }

            return new BackupManifestCollection
            {
                name = collectionName,
                documents = documents,
                bytes = bytes,
            };
        }

        private static void writeManifest(string workDirectory, BackupTrigger trigger, DateTime startedAt, List<BackupManifestCollection> entries)
        {
            var manifest = new BackupManifest
            {
                appVersion = Global.version,
                machine = Environment.MachineName,
                database = "Lanrenor",
                servers = Global.settings.db.servers.Where(i => string.IsNullOrWhiteSpace(i.host) == false).Select(i => $"{i.host}:{i.port}").ToList(),
                trigger = trigger.ToString(),
                startedAtLocal = startedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                finishedAtLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                collections = entries,
                totalDocuments = entries.Sum(i => i.documents),
            };

            var json = wJson.serialize(manifest, true);
            // A null result silently skips the manifest, and the backup still completes.
            if (json != null) File.WriteAllText(Path.Combine(workDirectory, "manifest.json"), json);
        }

        // ============================
        // === Compress             ===
        // ============================

        /// <summary>
        /// Path to the 7z library in the application directory.
        /// </summary>
        public static string getLibraryPath()
        {
            // The library must sit in wCommon.baseDirectory under this exact file name.
            return Path.Combine(wCommon.baseDirectory, "7z.dll");
        }

        /// <summary>
        /// Called by compress and from outside this class. A missing 7z.dll throws
        /// FileNotFoundException carrying the path, which runCoreAsync reports as a failed backup.
        /// </summary>
        public static void ensureLibrary()
        {
            lock (_libraryLock)
            {
                if (_isLibrarySet) return;

                var dll = getLibraryPath();
                if (File.Exists(dll) == false) throw new FileNotFoundException(L.i.f("SysBackup_ErrNo7zFormat", dll), dll);

                // The flag is set only after the file check passes, so a missing file is checked
                // again on the next call.
                SevenZipBase.SetLibraryPath(dll);
                _isLibrarySet = true;
            }
        }

        /// <summary>
        /// Compresses the work directory into the temporary archive, keeping its folder structure.
        /// </summary>
        private static void compress(string workDirectory, string temporaryPath, IProgress<BackupProgress>? progress, CancellationToken token)
        {
            // Runs before the temporary archive is created, so a missing library fails the backup
            // before any archive is written.
            ensureLibrary();

            // DirectoryStructure keeps the Lanrenor subfolder, and PreserveDirectoryRoot false
            // leaves the work folder itself out, so the archive root holds manifest.json and the
            // Lanrenor folder.
            var compressor = new SevenZipCompressor
            {
                ArchiveFormat = OutArchiveFormat.SevenZip,
                CompressionMethod = CompressionMethod.Lzma2,
                CompressionLevel = CompressionLevel.Normal,
                CompressionMode = CompressionMode.Create,
                DirectoryStructure = true,
                PreserveDirectoryRoot = false,
                IncludeEmptyDirectories = false,
            };

            // PercentDone, from 0 to 100, drives both the text and the bar value.
            compressor.Compressing += (_, e) =>
            {
                progress?.Report(new BackupProgress
                {
                    text = L.i.f("SysBackup_ProgPackFormat", e.PercentDone),
                    value = e.PercentDone,
                });
            };

            compressor.FileCompressionStarted += (_, e) =>
            {
                // Cancelling at the start of the next file stops the compressor. The check after
                // CompressDirectory then turns this into OperationCanceledException.
                if (token.IsCancellationRequested) e.Cancel = true;
            };

            // An empty password and the "*" pattern with recursion include every file under the
            // work directory.
            compressor.CompressDirectory(workDirectory, temporaryPath, "", "*", recursion: true);

            token.ThrowIfCancellationRequested();
        }

        // ============================
        // === Storage              ===
        // ============================

        /// <summary>
        /// Requires enough headroom for the data files, the .work extraction, and the archive to coexist.
        /// </summary>
        private static bool hasFreeSpace(IMongoDatabase database, string directory, CancellationToken token, out string message)
        {
            // Stays empty unless the check fails for lack of space.
            message = "";

            long dataSize;
            try
            {
                var command = new BsonDocumentCommand<BsonDocument>(new BsonDocument("dbStats", 1));
                // Waits synchronously; this method runs inside the Task.Run work started by
                // runAsync.
                var result  = database.RunCommandAsync(command, cancellationToken: token).GetAwaiter().GetResult();

                // A missing dataSize reads as 0, which skips the check below.
                dataSize = result.GetValue("dataSize", 0).ToInt64();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Backup] Failed to read dbStats. Skipping the free space check.");
                // An unreadable dbStats result does not block a backup; the check is simply
                // skipped.
                return true;
            }

            if (dataSize <= 0) return true;

            try
            {
                // The drive root of the full path selects the volume whose free space is measured.
                var root   = Path.GetPathRoot(Path.GetFullPath(directory));
                if (string.IsNullOrEmpty(root)) return true;

                // Example: 2 GB of data needs 2.6 GB free. With 2 GB available, the backup fails
                // with a message showing both sizes.
                var needed = (long)(dataSize * _freeSpaceFactor);
                var free   = new DriveInfo(root).AvailableFreeSpace;

                if (free >= needed) return true;

                message = L.i.f("SysBackup_ErrDiskFormat", wCommon.byteSizeToString(needed), wCommon.byteSizeToString(free));
                wLogger.log($"[Backup] Not enough free space. (required={needed}, available={free})");

                return false;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Backup] Failed to measure the free space. Skipping the check.");
                return true;
            }
        }

        // ============================
        // === Auxiliaries          ===
        // ============================

        /// <summary>
        /// A name that cannot overwrite a file that already exists. Escalates to _1, _2 within the same second.
        /// </summary>
        private static string uniquePath(string directory, string fileName, out string finalName)
        {
            var path = Path.Combine(directory, fileName);
            if (File.Exists(path) == false)
            {
                finalName = fileName;
                return path;
            }

            var stem = Path.GetFileNameWithoutExtension(fileName);

            // Tries the suffixes _1 through _99 with a .7z extension. If name.7z is taken,
            // name_1.7z is the first candidate.
            for (var i = 1; i < 100; i++)
            {
                finalName = $"{stem}_{i}.7z";
                path = Path.Combine(directory, finalName);

                if (File.Exists(path) == false) return path;
            }

            // Once all 99 suffixes are taken, it falls back to the original path.
            finalName = fileName;
            return Path.Combine(directory, finalName);
        }

        private static bool isSameDirectory(string a, string b)
        {
            try
            {
                // Compares full paths with any trailing separator removed and case ignored, so
                // C:\Backups\ and c:\backups match.
                return Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path that cannot be resolved counts as different, which skips the sweep.
                return false;
            }
        }

        private static long fileLength(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch
            {
                return 0;
            }
        }

        private static void deleteQuietly(string path)
        {
            try
            {
                // Runs from runCoreAsync's finally, so failures are logged rather than thrown and
                // cannot replace the outcome being returned.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Backup] Failed to remove a temporary file. ({path})");
            }
        }

        private static void deleteDirectoryQuietly(string path)
        {
            try
            {
                // recursive removes the Lanrenor subfolder and its .bson files along with
                // manifest.json.
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Backup] Failed to remove a work directory. ({path})");
            }
        }
    }
}
