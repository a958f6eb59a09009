/*
 * Exports rows of type T to an .xlsx file chosen by the user, as described by an ExcelExportJob
 * holding columns, a row-stream factory and sheet options. runAsync checks the expected count,
 * shows the save dialog and rejects a target already held open. It then runs writeAsync on a
 * thread-pool task, which converts each streamed row through the column delegates and writes it
 * into a sibling .tmp file. That file replaces the target only after the writer and stream are
 * disposed; on failure it is deleted and a sharing violation gets its own message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BelvoVex.Controls;
using MongoDB.Driver;

namespace BelvoVex.Utils;

/// <summary>
/// Streaming Excel export for a grid’s underlying data (not its current page).
/// </summary>
public static class ExcelExport
{
    #region Fields

    /// <summary>
    /// A fixed ClientGuid gives this save dialog its own remembered folder and settings, separate
    /// from other file dialogs.
    /// </summary>
    private static readonly Guid _dialogGuid = new("4f6c2a9e-8b1d-4e57-9a3c-2d7e5f1b6c80");

    #endregion

    #region Methods

    public static string buildFileName(string title, DateTime now)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is illegal in a file name becomes '_', then outer whitespace and
        // trailing dots are removed; a title of "  . " reduces to an empty string, so the name is
        // just the twelve-digit year-to-second stamp.
        var safe = new string((from c in title select invalid.Contains(c) ? '_' : c)
            .ToArray()).Trim().TrimEnd('.');
        var stamp = now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
        return safe.Length == 0 ? stamp : $"{safe}_{stamp}";
    }

    /// <summary>
    /// Streams an in-memory list as rows.
    /// </summary>
    public static async IAsyncEnumerable<T> ofList<T>(IReadOnlyList<T> items)
    {
        foreach (var item in items)
        {
            yield return item;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Asks where to save, then writes to a temp file and swaps it in.
    /// A failed write never leaves a corrupt file or overwrites the original.
    /// </summary>
    public static async Task runAsync<T>(Window? owner, ExcelExportJob<T> job)
    {
        if (!Global.isDbReady)
        {
            Alert.info(owner, L.i["Common_DbNotReadyShort"], job.title);
            return;
        }

        // Counts are checked before the dialog opens, so an empty or oversized export never asks
        // for a path.
        if (job.expectedCount is <= 0)
        {
            Alert.info(owner, L.i["Export_Empty"], job.title);
            return;
        }

        if (job.expectedCount > 1048575L)
        {
            Alert.info(owner, L.i.f("Export_TooManyFormat", Lanrenor.Money.format(job.expectedCount), Lanrenor.Money.format(1048575L)), job.title);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.i["Export_DialogTitle"],
            Filter = L.i["Export_FileFilter"],
            DefaultExt = ".xlsx",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = job.fileName + ".xlsx",
            ClientGuid = _dialogGuid,
            DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog(owner) != true)
            return;

        var path = dialog.FileName;

        // This early check only gives a prompt message; the file can still become locked before
        // the move, which the sharing-violation branch of the catch below handles.
        if (isLocked(path))
        {
            norveRio.wLogger.log($"[Export] The target file is in use. (path={path})");
            Alert.info(owner, L.i.f("Export_FileInUseFormat", path), job.title);
            return;
        }

        var tempPath = path + ".tmp";
        var stopwatch = Stopwatch.StartNew();
        int rowCount;

        try
        {
            // The write runs on a thread-pool thread, so the rows factory, the column value
            // delegates and rowStyle are all invoked off the UI thread.
            rowCount = await Busy.runAsync(owner, L.i["Export_Busy"], () =>
                Task.Run(() => writeAsync(job, tempPath, path)));
        }
        catch (Exception ex)
        {
            deleteTemp(tempPath);

            if (isSharingViolation(ex))
            {
                norveRio.wLogger.log(ex, $"[Export] Failed to replace the file because it is in use. (path={path})");
                Alert.info(owner, L.i.f("Export_FileInUseFormat", path), job.title);
            }
            else
            {
                norveRio.wLogger.log(ex, $"[Export] Failed to export the {job.logName} to an Excel file. (path={path})");
                Alert.info(owner, L.i.f("Export_FailedFormat", path), job.title);
            }
            return;
        }

        norveRio.wLogger.log($"[Export] Exported the {job.logName} to an Excel file. " +
            $"(rows={rowCount}, elapsedMs={stopwatch.ElapsedMilliseconds}, path={path})");

        if (!Alert.confirm(owner, L.i.f("Export_DoneOpenFormat", Lanrenor.Money.format(rowCount), path), job.title))
            return;

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            norveRio.wLogger.log(ex, $"[Export] Failed to open the exported file. (path={path})");
            Alert.info(owner, L.i.f("Export_OpenFailedFormat", path), job.title);
        }
    }

    private static async Task<int> writeAsync<T>(ExcelExportJob<T> job, string tempPath, string path)
    {
        var columns = job.columns.Select(i => new XlsxColumn(i.header, i.width, i.kind, i.group)).ToList();
        // One array is reused for every row and refilled in the order of job.columns, which
        // matches the XlsxColumn list built above index for index.
        var values = new object?[columns.Count];
        int rowCount;

        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using (var writer = new XlsxWriter(stream, job.sheetName, columns,
                job.frozenColumns, job.hasAutoFilter))
            {
                await foreach (var row in job.rows())
                {
                    for (var i = 0; i < values.Length; i++)
                        values[i] = job.columns[i].value(row);

                    writer.writeRow(values, job.rowStyle?.Invoke(row) ?? XlsxRowStyle.Normal);
                }

                writer.complete();
                rowCount = writer.rowCount;
            }
        }

        // Runs after both using blocks close, because the temp file was opened with
        // FileShare.None; overwrite true replaces an existing target, and a failure here
        // propagates to runAsync, which deletes the temp file.
        File.Move(tempPath, path, true);
        return rowCount;
    }

    private static bool isLocked(string path)
    {
        if (!File.Exists(path))
            return false;

        try
        {
            // Opening for read/write with no sharing succeeds only when no other handle is open on
            // the file; a missing file was already reported as unlocked above.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException ex) when (isSharingViolation(ex))
        {
            return true;
        }
        catch (Exception ex)
        {
            norveRio.wLogger.log(ex, $"[Export] Failed to check whether the file is in use. (path={path})");
            return false;
        }
    }

    private static bool isSharingViolation(Exception ex) =>
        ex is IOException && (ex.HResult & 0xFFFF) is 32 or 33;

    private static void deleteTemp(string tempPath)
    {
        try
        {
            // Errors are caught and logged, so a cleanup failure never replaces the export error
            // the caller reports next.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch (Exception ex)
        {
            norveRio.wLogger.log(ex, $"[Export] Failed to delete the temporary file. (path={tempPath})");
        }
    }

    #endregion
}

/// <summary>
/// A filter and the number of documents it matched.
/// </summary>
public sealed record ExportScope<T>(FilterDefinition<T> filter, long count);

/// <summary>
/// One export run. <see cref="rows"/> is a factory that starts a new row stream.
/// </summary>
public sealed class ExcelExportJob<T>
{
    #region Properties

    public string title { get; init; } = "";
    public string sheetName { get; init; } = "";
    public string fileName { get; init; } = "";
    public IReadOnlyList<ExcelColumn<T>> columns { get; init; } = [];

    /// <summary>
    /// The number of rows expected to be written.
    /// </summary>
    public long expectedCount { get; init; }
    /// <summary>
    /// Invoked once per write to start a fresh stream; it defaults to null! and must be set, or
    /// writeAsync throws when it calls it.
    /// </summary>
    public Func<IAsyncEnumerable<T>> rows { get; init; } = null!;

    /// <summary>Per-row style (worst severity etc.).</summary>
    public Func<T, XlsxRowStyle>? rowStyle { get; init; }
    public int frozenColumns { get; init; }
    public bool hasAutoFilter { get; init; } = true;
    public string logName { get; init; } = "";

    #endregion
}

/// <summary>
/// One export column. Header / width / kind + how to read each row’s value.
/// </summary>
///
/// <param name="group">Displayed above the header as a group label, <c>null</c> for plain</param>
public sealed record ExcelColumn<T>(string header, double width, XlsxKind kind,
    Func<T, object?> value, string? group = null);
