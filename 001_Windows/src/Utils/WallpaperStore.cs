/*
 * Stores wallpaper images as files named by a revision number in an "_images" folder under
 * wCommon.baseDirectory. write saves the bytes to a temporary file and then moves it onto the
 * final path, and read hands the bytes back. tryParseName recovers the revision from a file name,
 * and deleteOthers removes every matching file except the kept revision. read, write and
 * deleteOthers log failures through wLogger instead of throwing.
 */
using System;
using System.IO;
using norveRio;

namespace BelvoVex.Utils
{
    public static class WallpaperStore
    {
        private const string _directoryName = "_images";

        private const string _filePrefix = "wallpaper_";

        private const string _fileExtension = ".jpg";

        public static string getDirectory()
        {
            return Path.Combine(wCommon.baseDirectory, _directoryName);
        }

        public static string getPath(long revision)
        {
            // Revision 42, for example, becomes "wallpaper_42.jpg" inside that directory.
            return Path.Combine(getDirectory(), $"{_filePrefix}{revision}{_fileExtension}");
        }

        public static byte[] read(long revision)
        {
            try
            {
                string path = getPath(revision);
                if (!File.Exists(path))
                {
                    // A missing file gives null, just like a failed read, so callers can't tell
                    // the two apart.
                    return null;
                }

                return File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[Wallpaper] Failed to read the wallpaper file. (revision={revision})");
                return null;
            }
        }

        public static bool write(long revision, byte[] bytes)
        {
            string path = getPath(revision);
            string temp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(getDirectory());
                File.WriteAllBytes(temp, bytes);
                // The final path is replaced only after every byte reached the temp file, so a
                // failed write leaves any earlier file intact.
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[Wallpaper] Failed to write the wallpaper file. (revision={revision})");
                // Drops a partial temp file; errors here are ignored so the logged exception stays
                // the original one.
                try { File.Delete(temp); } catch { }
                return false;
            }
        }

        public static bool tryParseName(string path, out long revision)
        {
            revision = 0;
            string name = Path.GetFileNameWithoutExtension(path);
            if (!name.StartsWith(_filePrefix, StringComparison.Ordinal))
            {
                return false;
            }
            // "wallpaper_7" yields 7 and true; "wallpaper_0", "wallpaper_-3" or "wallpaper_x"
            // return false.
            return long.TryParse(name.Substring(_filePrefix.Length), out revision) && revision > 0;
        }

        public static void deleteOthers(long keepRevision)
        {
            try
            {
                string dir = getDirectory();
                if (!Directory.Exists(dir))
                {
                    return;
                }

                // A keepRevision of zero or below keeps nothing, so every wallpaper file is
                // deleted.
                string keep = keepRevision > 0 ? getPath(keepRevision) : "";
                foreach (string file in Directory.GetFiles(dir, _filePrefix + "*" + _fileExtension))
                {
                    if (string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // A file that can't be deleted is skipped so the remaining ones are still
                    // tried.
                    try { File.Delete(file); } catch { }
                }
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Wallpaper] Failed to clean up old wallpaper files.");
            }
        }
    }
}
