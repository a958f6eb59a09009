using System.IO;
using BelvoVex.Models;
using Lanrenor;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils.Fnet;

public sealed class FnetImportOptions
{
    public string sourceDirectory { get; init; } = "";
    /// <summary>The product image folder, or null to bring no images.</summary>
    public string? imageDirectory { get; init; }
}

public sealed class FnetImportProgress
{
    public string text { get; init; } = "";
    /// <summary>0 to 100.</summary>
    public double value { get; init; }
    public bool canCancel { get; init; }
}

public enum FnetImportResult
{
    Success,
    Failed,
    Canceled,
    AlreadyRunning,
}

public sealed record FnetTableInfo(string table, long rows);

/// <summary>What a picked FNET folder holds, read without importing anything.</summary>
public sealed class FnetImportPreview
{
    public string directory { get; init; } = "";
    public string vid { get; init; } = "";
    public List<FnetTableInfo> tables { get; init; } = new();
    /// <summary>Why the folder can't be used; null when it can.</summary>
    public string? message { get; init; }
    public bool isReadable => message == null;
}

public sealed class FnetImportOutcome
{
    public FnetImportResult result { get; init; }
    public string message { get; init; } = "";
    public TimeSpan elapsed { get; init; }
    public string? safetyFileName { get; init; }
    public bool isRolledBack { get; init; }
}

/// <summary>The images an image-only import would write: products found by name that have none yet.</summary>
public sealed class FnetImageImportPlan
{
    public List<(Product product, string path)> targets { get; } = new();
    public int alreadyHadImage { get; set; }
    public int noFile { get; set; }
    /// <summary>FNET product names with an image file but no product of that name here.</summary>
    public List<string> noProduct { get; } = new();
}

public sealed class FnetImageImportOutcome
{
    public FnetImportResult result { get; init; }
    public string message { get; init; } = "";
    public FnetImageImportPlan plan { get; init; } = new();
    public int written { get; init; }
    public int failed { get; init; }
    public TimeSpan elapsed { get; init; }
}

/// <summary>
/// Brings an FNET store (its MyISAM backup folder) into this counter: reads the folder, builds the plan,
/// asks, takes a safety backup, replaces the store's data with the plan and writes the audit record.
/// A failure while writing goes back to the safety backup. Success ends in a restart (the panel does it).
/// </summary>
public static class FnetImportService
{
    static readonly SemaphoreSlim _gate = new(1, 1);
    const int _insertBatch = 1000;

    public static FnetImportPreview readPreview(string directory)
    {
        if (!FnetSource.tryOpen(directory, out FnetSource? source, out string message) || source == null)
            return new FnetImportPreview { directory = directory, message = message.Length > 0 ? message : L.i["Fnet_Failed"] };

        using (source)
        {
            return new FnetImportPreview
            {
                directory = source.directory,
                vid = source.vid,
                tables = source.listTables().Select(i => new FnetTableInfo(i.name, i.records)).ToList(),
            };
        }
    }

    public static async Task<FnetImportOutcome> runAsync(FnetImportOptions options, Func<FnetImportPlan, bool> confirm,
        IProgress<FnetImportProgress>? progress, CancellationToken token)
    {
        if (!await _gate.WaitAsync(0, token))
            return new FnetImportOutcome { result = FnetImportResult.AlreadyRunning, message = L.i["SysRestore_AlreadyRunning"] };
        if (RestoreService.isRunning)
        {
            _gate.Release();
            return new FnetImportOutcome { result = FnetImportResult.AlreadyRunning, message = L.i["SysRestore_AlreadyRunning"] };
        }

        DateTime startedAt = DateTime.Now;
        try
        {
            return await Task.Run(() => runCoreAsync(options, confirm, progress, token, startedAt), token);
        }
        catch (OperationCanceledException)
        {
            return new FnetImportOutcome { result = FnetImportResult.Canceled, elapsed = DateTime.Now - startedAt };
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Fnet] Failed to run the import.");
            return new FnetImportOutcome { result = FnetImportResult.Failed, message = exception.Message, elapsed = DateTime.Now - startedAt };
        }
        finally
        {
            _gate.Release();
        }
    }

    static async Task<FnetImportOutcome> runCoreAsync(FnetImportOptions options, Func<FnetImportPlan, bool> confirm,
        IProgress<FnetImportProgress>? progress, CancellationToken token, DateTime startedAt)
    {
        bool isJobsStopped = false;
        bool isCommitted = false;
        string? safetyFileName = null;
        string? safetyPath = null;
        try
        {
            report(progress, L.i["Fnet_Reading"], 0, true);
            if (!FnetSource.tryOpen(options.sourceDirectory, out FnetSource? source, out string openMessage) || source == null)
                return fail(startedAt, openMessage);

            FnetImportPlan plan;
            using (source)
            {
                var mapper = new FnetMapper(source, options.imageDirectory ?? "");
                plan = mapper.build((text, value) => report(progress, text, value * 0.3, true), token);
            }
            foreach (string warning in plan.warnings)
                wLogger.log("[Fnet] " + warning);

            report(progress, L.i["SysRestore_ProgWaitConfirm"], 30, true);
            if (!confirm(plan))
                return new FnetImportOutcome { result = FnetImportResult.Canceled, elapsed = DateTime.Now - startedAt };

            JobControl.stop();
            isJobsStopped = true;
            await JobControl.waitForIdleAsync(() => report(progress, L.i["SysRestore_ProgWaitJobs"], 31, true), token);

            report(progress, L.i["SysRestore_ProgSafety"], 32, true);
            BackupOutcome safe = await BackupService.runAsync(BackupTrigger.Manual, new RestoreService.relayProgress<BackupProgress>(p =>
                report(progress, L.i.f("SysRestore_ProgSafetyFormat", p.text), 32 + p.value * 0.28, true)), token);
            if (safe.result == BackupResult.Canceled)
                throw new OperationCanceledException();
            if (safe.result != BackupResult.Success)
                return fail(startedAt, L.i.f("SysRestore_ErrSafetyFormat", safe.message ?? ""));
            safetyFileName = safe.fileName;
            safetyPath = Path.Combine(BackupStore.getDirectory(), safe.fileName ?? "");
            token.ThrowIfCancellationRequested();

            isCommitted = true;
            try
            {
                await applyAsync(plan, progress);
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Fnet] Failed while writing the import. Rolling back.");
                report(progress, L.i["SysRestore_ProgRollback"], 80, false);
                RestoreOutcome back = await RestoreService.rollbackToAsync(safetyPath, null);
                bool rolledBack = back.result == RestoreResult.Success || back.result == RestoreResult.CompletedWithErrors;
                return new FnetImportOutcome
                {
                    result = FnetImportResult.Failed,
                    message = exception.Message,
                    elapsed = DateTime.Now - startedAt,
                    safetyFileName = safetyFileName,
                    isRolledBack = rolledBack,
                };
            }
            if (plan.stats.receiptPrinter != null)
            {
                Global.settings.receipt = new ReceiptSettings { printerName = plan.stats.receiptPrinter, paperMm = plan.stats.receiptPaperMm };
                Global.saveSettings();
            }

            int images = copyImages(plan, progress);
            report(progress, L.i["SysRestore_ProgIndexes"], 96, false);
            Global.createIndexes();

            var numbers = new Dictionary<string, long>
            {
                ["seats"] = plan.stats.seats,
                ["ledgers"] = plan.stats.ledgers,
                ["products"] = plan.stats.products,
                ["combos"] = plan.stats.combos,
                ["comboTickets"] = plan.stats.comboTickets,
                ["clientLogs"] = plan.stats.clientLogs,
                ["skippedComboCards"] = plan.stats.skippedComboCards,
                ["members"] = plan.stats.members,
                ["images"] = images,
            };
            try
            {
                await SystemLog.writeAndWait(SystemLogAction.FnetImportRun, Path.GetFileName(options.sourceDirectory.TrimEnd('\\', '/')),
                    string.IsNullOrEmpty(safetyFileName) ? null : new Dictionary<string, string> { ["safetyFile"] = safetyFileName }, numbers);
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Fnet] Failed to write the audit record.");
            }

            TimeSpan elapsed = DateTime.Now - startedAt;
            wLogger.log($"[Fnet] Imported an FNET store. (members={plan.stats.members}, seats={plan.stats.seats}, ledgers={plan.stats.ledgers}, " +
                $"products={plan.stats.products}, images={images}, warnings={plan.warnings.Count}, elapsed={(int)elapsed.TotalSeconds}s)");
            report(progress, L.i["SysRestore_ProgDone"], 100, false);
            return new FnetImportOutcome
            {
                result = FnetImportResult.Success,
                message = string.Join(" · ",
                    L.i.f("SysLogText_FnetSeatsFormat", plan.stats.seats),
                    L.i.f("SysLogText_FnetLedgersFormat", Money.format(plan.stats.ledgers)),
                    L.i.f("SysLogText_FnetProductsFormat", plan.stats.products),
                    L.i.f("SysLogText_FnetCombosFormat", plan.stats.combos),
                    L.i.f("SysLogText_FnetTicketsFormat", Money.format(plan.stats.comboTickets)),
                    L.i.f("SysLogText_FnetClientLogsFormat", Money.format(plan.stats.clientLogs))),
                elapsed = elapsed,
                safetyFileName = safetyFileName,
            };
        }
        catch (OperationCanceledException)
        {
            wLogger.log("[Fnet] Canceled.");
            return new FnetImportOutcome
            {
                result = FnetImportResult.Canceled,
                elapsed = DateTime.Now - startedAt,
                safetyFileName = safetyFileName,
                message = L.i[isCommitted ? "SysRestore_CanceledCommitted" : "SysRestore_Canceled"],
            };
        }
        finally
        {
            if (isJobsStopped && !isCommitted)
                JobControl.start();
        }
    }

    /// <summary>Replaces the store's data with the plan. Sessions and charge requests of the old store go with it.</summary>
    static async Task applyAsync(FnetImportPlan plan, IProgress<FnetImportProgress>? progress)
    {
        report(progress, L.i.f("SysRestore_ProgApplyFormat", 0), 62, false);
        await Session.deleteMany(Session.F.Empty);
        await ChargeRequest.deleteMany(ChargeRequest.F.Empty);
        await replaceAsync(plan.memberGroups);
        await replaceAsync(plan.seatGroups);
        await replaceAsync(plan.seats);
        await replaceAsync(plan.members);
        await Account.deleteMany(Account.F.Ne(i => i._id, "admin"));
        await insertAsync(plan.staff);
        report(progress, L.i.f("SysRestore_ProgApplyFormat", 25), 68, false);
        await replaceAsync(plan.productUnits);
        await replaceAsync(plan.productCategories);
        await replaceAsync(plan.products);
        await replaceAsync(plan.combos);
        await replaceAsync(plan.comboTickets);
        report(progress, L.i.f("SysRestore_ProgApplyFormat", 50), 74, false);
        await replaceAsync(plan.ledgers);
        await replaceAsync(plan.productOrders);
        report(progress, L.i.f("SysRestore_ProgApplyFormat", 75), 84, false);
        await replaceAsync(plan.clientLogs);

        if (!string.IsNullOrEmpty(Global.settings.storeId) && (plan.chargeUnits != null || plan.minimumCharge != null))
        {
            UpdateDefinition<StoreLocal> update = StoreLocal.U.Set(i => i.chargeUnits, plan.chargeUnits ?? (await StoreLocal.getById(Global.settings.storeId))?.chargeUnits);
            if (plan.minimumCharge != null)
                update = update.Set(i => i.minimumCharge, plan.minimumCharge.Value);
            await StoreLocal.updateOneById(Global.settings.storeId, false, update);
        }
    }

    static async Task replaceAsync<T>(List<T> documents) where T : wCollectionBase2<T>
    {
        await wCollectionBase2<T>.deleteMany(wCollectionBase2<T>.F.Empty);
        await insertAsync(documents);
    }

    static async Task insertAsync<T>(List<T> documents) where T : wCollectionBase2<T>
    {
        for (int i = 0; i < documents.Count; i += _insertBatch)
            await wCollectionBase2<T>.insert(documents.Skip(i).Take(_insertBatch), true);
    }

    static int copyImages(FnetImportPlan plan, IProgress<FnetImportProgress>? progress)
    {
        int written = 0;
        for (int i = 0; i < plan.images.Count; i++)
        {
            (string productId, long revision, string path) = plan.images[i];
            if (i % 20 == 0)
                report(progress, L.i["SysRestore_ProgImages"], 88 + 8.0 * i / Math.Max(1, plan.images.Count), false);
            try
            {
                if (ProductImageStore.write(productId, revision, File.ReadAllBytes(path)))
                    written++;
            }
            catch (Exception exception)
            {
                wLogger.log(exception, $"[Fnet] Failed to copy a product image. (path={path})");
            }
        }
        return written;
    }

    /// <summary>
    /// Refills product images from the image folder: products of this store found by their FNET name that have no image yet.
    /// </summary>
    public static async Task<FnetImageImportOutcome> runImagesAsync(string sourceDirectory, string imageDirectory,
        Func<FnetImageImportPlan, bool> confirm, IProgress<FnetImportProgress>? progress, CancellationToken token)
    {
        if (!await _gate.WaitAsync(0, token))
            return new FnetImageImportOutcome { result = FnetImportResult.AlreadyRunning, message = L.i["SysRestore_AlreadyRunning"] };

        DateTime startedAt = DateTime.Now;
        try
        {
            report(progress, L.i["Fnet_Reading"], 0, false);
            FnetImageImportPlan plan = await Task.Run(async () =>
            {
                if (!FnetSource.tryOpen(sourceDirectory, out FnetSource? source, out string message) || source == null)
                    throw new FnetException("Fnet_OpenErrorFormat", message);
                List<FnetImageCandidate> candidates;
                using (source)
                    candidates = new FnetMapper(source, imageDirectory).buildImageCandidates();

                List<Product> products = await Product.getList(Product.F.Empty);
                var byName = products.GroupBy(i => i.name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                var result = new FnetImageImportPlan();
                foreach (FnetImageCandidate candidate in candidates)
                {
                    if (candidate.sourcePath == null) { result.noFile++; continue; }
                    if (!byName.TryGetValue(candidate.name, out Product? product)) { result.noProduct.Add(candidate.name); continue; }
                    if (product.hasImage) { result.alreadyHadImage++; continue; }
                    result.targets.Add((product, candidate.sourcePath));
                }
                return result;
            }, token);

            if (plan.targets.Count > 0 && !confirm(plan))
                return new FnetImageImportOutcome { result = FnetImportResult.Canceled, plan = plan, elapsed = DateTime.Now - startedAt };

            int written = 0, failed = 0;
            for (int i = 0; i < plan.targets.Count; i++)
            {
                (Product product, string path) = plan.targets[i];
                report(progress, L.i["SysRestore_ProgImages"], 100.0 * i / plan.targets.Count, false);
                long revision = product.imageRevision + 1;
                try
                {
                    if (!ProductImageStore.write(product._id, revision, await File.ReadAllBytesAsync(path, token))) { failed++; continue; }
                    await Product.updateOneById(product._id, false, Product.U.Set(i => i.hasImage, true).Set(i => i.imageRevision, revision));
                    ProductImageStore.deleteOthers(product._id, revision);
                    written++;
                }
                catch (Exception exception)
                {
                    wLogger.log(exception, $"[Fnet] Failed to write a product image. (product={product.name}, path={path})");
                    failed++;
                }
            }

            if (written > 0)
            {
                SystemLog.write(SystemLogAction.FnetImageImportRun, Path.GetFileName(imageDirectory.TrimEnd('\\', '/')),
                    numbers: new Dictionary<string, long> { ["written"] = written, ["failed"] = failed });
            }
            wLogger.log($"[Fnet] Imported product images. (written={written}, failed={failed}, noFile={plan.noFile}, noProduct={plan.noProduct.Count})");
            report(progress, L.i["SysRestore_ProgDone"], 100, false);
            return new FnetImageImportOutcome
            {
                result = FnetImportResult.Success, plan = plan, written = written, failed = failed, elapsed = DateTime.Now - startedAt,
            };
        }
        catch (OperationCanceledException)
        {
            return new FnetImageImportOutcome { result = FnetImportResult.Canceled, elapsed = DateTime.Now - startedAt };
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Fnet] Failed to import product images.");
            return new FnetImageImportOutcome { result = FnetImportResult.Failed, message = FnetException.describe(exception), elapsed = DateTime.Now - startedAt };
        }
        finally
        {
            _gate.Release();
        }
    }

    static FnetImportOutcome fail(DateTime startedAt, string message)
    {
        return new FnetImportOutcome { result = FnetImportResult.Failed, message = message, elapsed = DateTime.Now - startedAt };
    }

    static void report(IProgress<FnetImportProgress>? progress, string text, double value, bool canCancel)
    {
        progress?.Report(new FnetImportProgress { text = text, value = Math.Clamp(value, 0, 100), canCancel = canCancel });
    }
}
