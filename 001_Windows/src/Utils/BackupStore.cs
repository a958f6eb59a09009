using BelvoVex.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Encapsulates access to the backup folder.
/// Chooses names, validates destinations, lists snapshots and removes old or incomplete work.
/// </summary>
public static class BackupStore
{
    // ----- storage layout and retention policy -------------------------------

    /// <summary>Stable KAFEBK_YYYYMMDD_HHMMSS prefix for every snapshot.</summary>
    public const string filePrefix = "KAFEBK_";

    /// <summary>Snapshot file suffix.</summary>
    public const string fileExtension = ".7z";

    private const string DefaultDirectoryName = "_backup";
    private const string StampFormat = "yyyyMMdd_HHmmss";

    /// <summary>Suffix of a directory currently being materialized.</summary>
    private const string WorkSuffix = ".work";

    /// <summary>Suffix of a file currently being streamed.</summary>
    private const string TemporarySuffix = ".7z.tmp";
    private const string ProbeFileName = "_kafebk.probe";
    private const int MinKeepCount = 3;
    private const int MaxDeletePerSweep = 200;

    /// <summary>Age after which leftover work is considered stale.</summary>
    private const int StaleWorkHours = 24;

    /// <summary>Default directory used when the option value is empty: .\_backup</summary>
    public static string getDefaultDirectory()
    {
        return Path.Combine(wCommon.baseDirectory, DefaultDirectoryName);
    }

    /// <summary>Resolves the configured directory to the directory actually used (empty -> default).</summary>
    public static string resolveDirectory(string? configured)
    {
        return string.IsNullOrWhiteSpace(configured) ? getDefaultDirectory() : configured.Trim();
    }

    /// <summary>Resolves the configured directory from the in-memory settings.</summary>
    public static string getDirectory()
    {
        return resolveDirectory(Global.settings.backup.directory);
    }

    /// <summary>Composes a backup file name from a local timestamp.</summary>
    public static string makeFileName(DateTime atLocal)
    {
        return filePrefix + atLocal.ToString(StampFormat, CultureInfo.InvariantCulture) + fileExtension;
    }

    /// <summary>Composes the work directory name from a local timestamp.</summary>
    public static string makeWorkDirectoryName(DateTime atLocal)
    {
        return filePrefix + atLocal.ToString(StampFormat, CultureInfo.InvariantCulture) + WorkSuffix;
    }

    /// <summary>Composes the temporary archive name from a local timestamp.</summary>
    public static string makeTemporaryFileName(DateTime atLocal)
    {
        return filePrefix + atLocal.ToString(StampFormat, CultureInfo.InvariantCulture) + TemporarySuffix;
    }

    /// <summary>Extracts the local timestamp from a backup file name. Returns null when the pattern does not match.</summary>
    public static DateTime? tryParseStamp(string path)
    {
        string name = Path.GetFileName(path);
        if (!name.StartsWith(filePrefix, StringComparison.Ordinal)) return null;
        if (!name.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase)) return null;

        string stamp = name.Substring(filePrefix.Length, name.Length - filePrefix.Length - fileExtension.Length);
        // A second backup within the same second is written as _1, _2 (BackupService.uniquePath).
        if (stamp.Length > StampFormat.Length && stamp[StampFormat.Length] == '_') stamp = stamp.Substring(0, StampFormat.Length);
        if (!DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime result)) return null;

        return result;
    }

    /// <summary>Lists backup snapshots. Newest first. Does not include *.work / *.7z.tmp.</summary>
    public static List<BackupFile> list(string directory)
    {
        List<BackupFile> result = new List<BackupFile>();
        try
        {
            if (!Directory.Exists(directory)) return result;

            foreach (string path in Directory.GetFiles(directory, "KAFEBK_*.7z"))
            {
                DateTime? at = tryParseStamp(path);
                if (at == null) continue; // work / temporary files or foreign files do not match

                long bytes = 0;
                try { bytes = new FileInfo(path).Length; } catch { }

                result.Add(new BackupFile
                {
                    path = path,
                    fileName = Path.GetFileName(path),
                    at = at.Value,
                    bytes = bytes,
                });
            }

            result.Sort((a, b) => b.at.CompareTo(a.at));
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Backup] Failed to list the backups. (directory={directory})");
        }
        return result;
    }

    /// <summary>Timestamp of the most recent backup. Null when there is no backup.</summary>
    public static DateTime? getLastBackupAt(string directory)
    {
        List<BackupFile> files = list(directory);
        return files.Count == 0 ? null : files[0].at;
    }

    /// <summary>Size in bytes of the most recent backup. 0 when there is no backup.</summary>
    public static long getLastBackupBytes(string directory)
    {
        List<BackupFile> files = list(directory);
        return files.Count == 0 ? 0 : files[0].bytes;
    }

    /// <summary>
    /// Removes old backups. Always keeps at least the newest 3 and only deletes ones older than keepDays.
    /// Returns the number deleted.
    /// </summary>
    public static int sweep(string directory, int keepDays)
    {
        int deleted = 0;
        try
        {
            DateTime now = DateTime.Now;
            // Future-dated files (e.g. after the clock was turned backwards) are left out, so sweep never deletes one.
            List<BackupFile> all = list(directory).Where(i => i.at <= now).ToList();
            if (all.Count <= MinKeepCount) return 0;

            TimeSpan keep = TimeSpan.FromDays(Math.Clamp(keepDays, 1, 60));

            // Leave the three most recent unconditionally; from the 4th one onward delete the ones considered old.
            for (int i = MinKeepCount; i < all.Count && deleted < MaxDeletePerSweep; i++)
            {
                BackupFile file = all[i];
                if (now - file.at <= keep) continue;

                try
                {
                    File.Delete(file.path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    wLogger.log(ex, $"[Backup] Failed to delete an old backup. ({file.fileName})");
                }
            }

            if (deleted > 0) wLogger.log($"[Backup] Swept old backups. (count={deleted}, keepDays={keepDays})");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Backup] Failed to sweep old backups. (directory={directory})");
        }
        return deleted;
    }

    /// <summary>Cleans up leftover work/*.7z.tmp from a crash a while ago. Does not touch normal snapshots or backups.</summary>
    public static void sweepWork(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            DateTime cutoff = DateTime.Now.AddHours(-StaleWorkHours);

            foreach (string dir in Directory.GetDirectories(directory, "KAFEBK_*.work"))
            {
                try
                {
                    if (Directory.GetCreationTime(dir) > cutoff) continue;
                    Directory.Delete(dir, recursive: true);
                    wLogger.log($"[Backup] Removed a stale work directory. ({Path.GetFileName(dir)})");
                }
                catch (Exception ex)
                {
                    wLogger.log(ex, $"[Backup] Failed to remove a stale work directory. ({dir})");
                }
            }

            foreach (string file in Directory.GetFiles(directory, "KAFEBK_*.7z.tmp"))
            {
                try
                {
                    if (File.GetCreationTime(file) > cutoff) continue;
                    File.Delete(file);
                    wLogger.log($"[Backup] Removed a stale temporary file. ({Path.GetFileName(file)})");
                }
                catch (Exception ex)
                {
                    wLogger.log(ex, $"[Backup] Failed to remove a stale temporary file. ({file})");
                }
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Backup] Failed to sweep the work leftovers. (directory={directory})");
        }
    }

    /// <summary>
    /// Checks whether a path is fit to be used as the backup directory.
    /// Rejects unresolvable paths, the app folder itself, and physical locations nested inside the app folder other than those starting with _ or #.
    /// Verifies by actual creation/write that the directory is usable. On failure message holds the reason.
    /// </summary>
    public static bool validateDirectory(string? path, out string message)
    {
        message = "";
        string target = resolveDirectory(path);

        if (!Path.IsPathFullyQualified(target))
        {
            message = L.i["SysBackup_ErrDirNotFull"];
            return false;
        }

        string resolved;
        string appRoot;
        try
        {
            resolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            appRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(wCommon.baseDirectory));
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Backup] Failed to resolve the backup directory. (path={target})");
            message = L.i["SysBackup_ErrDirUnreadable"];
            return false;
        }

        if (resolved.Equals(appRoot, StringComparison.OrdinalIgnoreCase))
        {
            message = L.i["SysBackup_ErrDirAppRoot"];
            return false;
        }

        string prefix = appRoot + Path.DirectorySeparatorChar;
        if (resolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // One level below the root must start with _ or #; anything that looks like app code is refused.
            string relative = Path.GetRelativePath(appRoot, resolved);
            string first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            if (!first.StartsWith('_') && !first.StartsWith('#'))
            {
                message = L.i["SysBackup_ErrDirUnderscore"];
                return false;
            }
        }

        try
        {
            Directory.CreateDirectory(resolved);
            string probe = Path.Combine(resolved, ProbeFileName);
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Backup] The backup directory is not writable. (path={resolved})");
            message = L.i.f("SysBackup_ErrDirWriteFormat", resolved, ex.Message);
            return false;
        }

        return true;
    }

    /// <summary>A backup file and its metadata.</summary>
    public class BackupFile
    {
        public string path { get; init; } = "";
        public string fileName { get; init; } = "";
        public DateTime at { get; init; }
        public long bytes { get; init; }
    }
}
