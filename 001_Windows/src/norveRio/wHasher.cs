using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace norveRio
{
    public class wHasher
    {
        public class FileInfo
        {
            public string hash;
            public long size;
        }
        public class Result
        {
            public class File
            {
                public string n { get; set; }
                public string h { get; set; }
                public long s { get; set; }
            }
            public string urlPrefix { get; set; }
            public string[] stop { get; set; }
            public string[] close { get; set; }
            public string[] pipe { get; set; }
            public string[] kill { get; set; }
            public string[] delete { get; set; }
            public string[] start { get; set; }
            public string exe { get; set; }
            public string arg { get; set; }
            public List<File> files { get; set; }
        }

        public Dictionary<string, FileInfo> map = new();
        public string key;
        public string directoryPath;
        public string urlPrefix;

        public string[] updaterFileNames;
        public string[] excludedFileNames;

        public string[] stopServiceNames;
        public string[] closeProcessNames;
        public string[] pipeNames;
        public string[] killProcessNames;
        public string[] deleteDirFileNames;
        public string[] startServiceNames;

        public string exe;
        public string arg;

        private ManualResetEventSlim watcherEvent = new();
        public int watchTimeout = 1000;

        private bool isStopPending;

        private static Dictionary<string, wHasher> hasherMap = new();

        public static wHasher get(string key)
        {
            lock (hasherMap)
            {
                hasherMap.TryGetValue(key, out wHasher hasher);

                return hasher;
            }
        }
        public static bool start(wHasher hasher)
        {
            lock (hasherMap)
            {
                if (hasherMap.ContainsKey(hasher.key))
                    return false;

                if (!hasher.directoryPath.EndsWith(@"\"))
                    hasher.directoryPath += @"\";

                hasher.refresh();

                new Thread(hasher.run)
                {
                    IsBackground = true,
                    Name = "wHasher_" + hasher.key
                }.Start();

                hasherMap[hasher.key] = hasher;

                return true;
            }
        }
        public static void stopAndClearAll()
        {
            lock (hasherMap)
            {
                foreach (var i in hasherMap.Values)
                    i.stop();

                hasherMap.Clear();
            }
        }
        public Result get(bool isFromUpdater, bool fromOld = false)
        {
            Result result = new()
            {
                urlPrefix = urlPrefix
            };

            if (isFromUpdater)
            {
                if (!fromOld)
                {
                    if (stopServiceNames?.Length > 0)
                        result.stop = stopServiceNames;
                    if (closeProcessNames?.Length > 0)
                        result.close = closeProcessNames;
                    if (pipeNames?.Length > 0)
                        result.pipe = pipeNames;
                    if (killProcessNames?.Length > 0)
                        result.kill = killProcessNames;
                    if (deleteDirFileNames?.Length > 0)
                        result.delete = deleteDirFileNames;
                    if (startServiceNames?.Length > 0)
                        result.start = startServiceNames;
                }
                else
                {
                    throw new Exception("wHasher fromOld!");
                }

                if (exe?.Length > 0)
                    result.exe = exe;
                if (arg?.Length > 0)
                    result.arg = arg;
            }

            result.files = [];

            foreach (var i in map)
            {
                string name = i.Key.Replace(directoryPath, string.Empty).Replace('\\', '/');
                string[] updaterFileNames = this.updaterFileNames;

                if (updaterFileNames?.Any(i => name.StartsWith(i, StringComparison.OrdinalIgnoreCase)) == isFromUpdater)
                    continue;

                string[] excludedFileNames = this.excludedFileNames;

                if (excludedFileNames?.Any(i => name.StartsWith(i, StringComparison.OrdinalIgnoreCase)) == true)
                    continue;

                result.files.Add(new Result.File()
                {
                    n = name,
                    h = i.Value.hash,
                    s = i.Value.size
                });
            }

            return result;
        }
        public void stop()
        {
            isStopPending = true;
            watcherEvent.Set();
        }
        private void run()
        {
            FileSystemWatcher watcher = null;

            while (!isStopPending)
            {
                try
                {
                    if (watcher == null)
                    {
                        if (!Directory.Exists(directoryPath))
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        watcher = new()
                        {
                            IncludeSubdirectories = true,
                            Filter = "*.*",
                            NotifyFilter =
                                NotifyFilters.FileName |
                                NotifyFilters.DirectoryName |
                                NotifyFilters.Size |
                                NotifyFilters.LastWrite,
                            Path = directoryPath
                        };

                        watcher.Created += (_, __) =>
                        {
                            watcherEvent.Set();
                        };
                        watcher.Changed += (_, __) =>
                        {
                            watcherEvent.Set();
                        };
                        watcher.Deleted += (_, __) =>
                        {
                            watcherEvent.Set();
                        };
                        watcher.Renamed += (_, __) =>
                        {
                            watcherEvent.Set();
                        };
                        watcher.Error += (_, __) =>
                        {
                            try
                            {
                                watcher.Dispose();
                            }
                            catch
                            {

                            }

                            watcher = null;
                            map = [];
                        };

                        watcher.EnableRaisingEvents = true;
                    }
                    else
                    {
                        watcherEvent.Wait();
                        watcherEvent.Reset();

                        if (isStopPending)
                            break;

                        Thread.Sleep(watchTimeout);

                        if (watcherEvent.IsSet)
                            continue;
                    }

                    refresh();
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }

            if (watcher != null)
            {
                try
                {
                    watcher.Dispose();
                }
                catch
                {

                }
            }
        }
        private void refresh()
        {
            try
            {
                Dictionary<string, FileInfo> map = [];

                if (Directory.Exists(directoryPath))
                {
                    foreach (var i in Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            using FileStream fileStream = File.Open(i, FileMode.Open, FileAccess.Read, FileShare.Read);
                            using SHA1 sha1 = SHA1.Create();

                            map[i] = new()
                            {
                                hash = BitConverter.ToString(sha1.ComputeHash(fileStream)).Replace("-", string.Empty).ToUpperInvariant(),
                                size = fileStream.Length
                            };
                        }
                        catch
                        {

                        }
                    }
                }

                this.map = map;
            }
            catch
            {

            }
        }
    }
}
