/*
 * Creates, deletes and sweeps scratch directories for restores under a fixed folder in the system
 * temp path, and screens archive entries before they are extracted. Work directories are named
 * from a local timestamp, and a numeric suffix is added when the name is taken. Free-space checks
 * and entry checks only answer yes or no. Deletion, sweep and measurement failures are logged, not
 * rethrown.
 */
using SevenZip;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using norveRio;

namespace BelvoVex.Utils
{
    public static class RestoreStore
    {
        private const string _rootName = "BelvoVex";
        private const string _workPrefix = "restore_";
        private const string _stampFormat = "yyyyMMdd_HHmmss";
        private const int _staleWorkHours = 24;
        /// <summary>
        /// Headroom over the requested size: 1,000,000 needed bytes require 1,150,000 free bytes.
        /// </summary>
        private const double _freeSpaceFactor = 1.15;

        public static string getWorkRoot() => Path.Combine(Path.GetTempPath(), _rootName);

        /// <summary>
        /// Invariant culture keeps the stamp in plain digits, so the name is the restore_ prefix,
        /// an eight-digit date, an underscore and a six-digit time; sweepWork finds these
        /// directories by the same prefix.
        /// </summary>
        public static string makeWorkDirectoryName(DateTime atLocal)
            => _workPrefix + atLocal.ToString(_stampFormat, System.Globalization.CultureInfo.InvariantCulture);

        public static string createWorkDirectory(DateTime atLocal)
        {
            var root = getWorkRoot();
            var work = Path.Combine(root, makeWorkDirectoryName(atLocal));
            // A name already taken in the same second gets suffixes _1, _2 and so on up to _99.
            // Each candidate is built from the base name, so suffixes never stack.
            for (int i = 1; Directory.Exists(work) && (i < 100); i++) work = Path.Combine(root, makeWorkDirectoryName(atLocal) + "_" + i);
            Directory.CreateDirectory(work);
            return work;
        }

        public static void deleteWorkDirectory(string path)
        {
            try
            {
                // The recursive delete also removes extracted contents. Errors are only logged, so
                // cleanup never throws to the caller.
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            }
            catch (Exception ex) { wLogger.log(ex, $"[Restore] Failed to remove the work directory. ({path})"); }
        }

        public static void sweepWork()
        {
            try
            {
                var root = getWorkRoot();
                if (!Directory.Exists(root)) return;

                // Age is judged by creation time, so a directory created 24 hours ago or earlier
                // is removed.
                var cutoff = DateTime.Now.AddHours(-_staleWorkHours);
                foreach (var dir in Directory.GetDirectories(root, _workPrefix + "*"))
                {
                    // Each directory has its own try, so one directory that cannot be removed does
                    // not stop the rest of the sweep.
                    try
                    {
                        if (Directory.GetCreationTime(dir) <= cutoff)
                        {
                            Directory.Delete(dir, recursive: true);
                            wLogger.log($"[Restore] Removed a stale work directory. ({Path.GetFileName(dir)})");
                        }
                    }
                    catch (Exception ex) { wLogger.log(ex, $"[Restore] Failed to remove a stale work directory. ({dir})"); }
                }
            }
            catch (Exception ex) { wLogger.log(ex, "[Restore] Failed to sweep the work leftovers."); }
        }

        public static bool hasFreeSpace(long neededBytes, out string message)
        {
            message = "";
            if (neededBytes <= 0) return true; // 크기를 알 수 없으면 막지 않는다.

            try
            {
                // The free space measured is that of the volume holding the work root.
                var root = Path.GetPathRoot(Path.GetFullPath(getWorkRoot()));
                if (string.IsNullOrEmpty(root)) return true;

                var need = (long) (neededBytes * _freeSpaceFactor);
                var free = new DriveInfo(root).AvailableFreeSpace;
                if (free >= need) return true;

                message = L.i.f("SysRestore_ErrWorkDiskFormat",
                                getWorkRoot(), wCommon.byteSizeToString(need), wCommon.byteSizeToString(free));
                wLogger.log($"[Restore] Not enough free space. (required={need}, available={free})");
                return false;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Restore] Failed to measure the free space. Skipping the check.");
                return true; // 확인 자체가 실패하면 막지 않는다.
            }
        }

        public static bool isAllowedEntry(string entryName, bool isDirectory)
        {
            if (string.IsNullOrWhiteSpace(entryName)) return false;

            // Both separators are accepted. Trimming happens before the checks, so surrounding
            // spaces cannot hide a leading backslash.
            var normalized = entryName.Replace('/', '\\').Trim();
            if (normalized.StartsWith('\\') || normalized.Contains(':')) return false; // 절대 경로 거부.
            if (normalized.Contains("..")) return false; // 경로 탐출 시도 거부.

            // Empty segments are dropped, so a trailing or doubled separator still yields clean
            // parts; the directory entry "Lanrenor/" becomes one part.
            var parts = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;

            // Exactly three shapes pass. The first is the single Lanrenor directory, matched
            // case-sensitively. The second is a top-level manifest.json in any case. The third is
            // a file one level inside Lanrenor that matches _bsonName. For example,
            // "Lanrenor/users.bson" passes, but "Lanrenor/sub/users.bson" has three parts and
            // fails.
            if (isDirectory) return (parts.Length == 1) && parts[0].Equals("Lanrenor", StringComparison.Ordinal);
            if (parts.Length == 1) return parts[0].Equals("manifest.json", StringComparison.OrdinalIgnoreCase);
            return (parts.Length == 2) && parts[0].Equals("Lanrenor", StringComparison.Ordinal) && _bsonName.IsMatch(parts[1]);
        }

        public static string? tryGetCollectionName(string entryName)
        {
            // Any entry rejected by the entry check yields null here.
            if (!isAllowedEntry(entryName, isDirectory: false)) return null;

            var parts = entryName.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // manifest.json passes the check with one part, so this two-part test keeps it from
            // being read as a collection.
            if (parts.Length != 2) return null;
            // "Lanrenor/users.bson" yields users.
            return Path.GetFileNameWithoutExtension(parts[1]);
        }

        /// <summary>
        /// A name must start with a letter, digit or underscore and end in .bson; dots and hyphens
        /// are allowed only after the first character.
        /// </summary>
        private static readonly Regex _bsonName = new(@"^[A-Za-z0-9_][A-Za-z0-9_.\-]*\.bson$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
