// Stand-in for SevenZipSharp (namespace SevenZip: SevenZipBase, SevenZipCompressor, SevenZipExtractor,
// OutArchiveFormat...), which no package registry serves. Only the members BelvoVex calls are here.
// The work is handed to the 7-Zip command line: a 7z.exe / 7z beside the library path given to
// SevenZipBase.SetLibraryPath, else `7z`, `7zz` or `7za` on PATH (Debian: `apt-get install 7zip` gives 7zz).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SevenZip
{
    public enum OutArchiveFormat { SevenZip }

    public enum CompressionMethod { Lzma2 }

    public enum CompressionLevel { Normal }

    public enum CompressionMode { Create }

    public class SevenZipException : Exception
    {
        public SevenZipException(string message) : base(message) { }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(byte percentDone) { PercentDone = percentDone; }
        public byte PercentDone { get; }
    }

    public class FileNameEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class FileInfoEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public struct ArchiveFileInfo
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public ulong Size { get; set; }
        public bool IsDirectory { get; set; }
    }

    public abstract class SevenZipBase
    {
        static string _libraryPath;

        /// <summary>Remembers where 7z.dll lies; the 7z executable beside it is preferred.</summary>
        public static void SetLibraryPath(string libraryPath)
        {
            _libraryPath = libraryPath;
        }

        internal static string findTool()
        {
            string dir = string.IsNullOrEmpty(_libraryPath) ? null : Path.GetDirectoryName(Path.GetFullPath(_libraryPath));
            if (dir != null)
            {
                foreach (string name in new[] { "7z.exe", "7z", "7zz" })
                {
                    string candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate))
                        return candidate;
                }
            }

            string[] names = OperatingSystem.IsWindows() ? new[] { "7z.exe", "7za.exe" } : new[] { "7z", "7zz", "7za" };
            foreach (string path in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (string name in names)
                {
                    string candidate = Path.Combine(path, name);
                    if (File.Exists(candidate))
                        return candidate;
                }
            }

            throw new SevenZipException("7-Zip command line (7z) was not found.");
        }

        static readonly Regex _percent = new Regex(@"^\s*(\d{1,3})%", RegexOptions.Compiled);

        /// <summary>
        /// Runs 7z with -bsp1 -bb1: each "NN%" piece reports progress, each "+ name" / "- name" piece a file starting.
        /// A handler returning false stops (kills) the run.
        /// </summary>
        internal static void run(IEnumerable<string> arguments, string workingDirectory, Action<byte> onProgress, Func<char, string, bool> onFile)
        {
            ProcessStartInfo psi = startInfo(arguments, workingDirectory);
            psi.ArgumentList.Add("-bsp1");
            psi.ArgumentList.Add("-bb1");
            psi.ArgumentList.Add("-y");

            using Process process = Process.Start(psi);
            StringBuilder error = new StringBuilder();
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
            process.BeginErrorReadLine();

            byte percent = 0;
            bool canceled = false;
            StringBuilder piece = new StringBuilder();
            char[] buffer = new char[4096];
            int read;

            void flush()
            {
                string text = piece.ToString();
                piece.Clear();
                if (canceled || text.Trim().Length == 0)
                    return;

                Match match = _percent.Match(text);
                if (match.Success)
                {
                    percent = (byte)Math.Min(100, int.Parse(match.Groups[1].Value));
                    onProgress?.Invoke(percent);
                    text = text.Substring(match.Length);
                }

                text = text.TrimStart();
                if (text.Length > 2 && (text[0] == '+' || text[0] == '-') && text[1] == ' ' && onFile != null)
                {
                    if (!onFile(text[0], text.Substring(2)))
                    {
                        canceled = true;
                        try { process.Kill(true); } catch { }
                    }
                }
            }

            while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    char c = buffer[i];
                    if (c == '\b' || c == '\r' || c == '\n')
                        flush();
                    else
                        piece.Append(c);
                }
            }
            flush();
            process.WaitForExit();

            if (canceled)
                return;
            if (process.ExitCode > 1)
                throw new SevenZipException($"7-Zip failed (exit {process.ExitCode}). {error}".Trim());
            onProgress?.Invoke(100);
        }

        internal static ProcessStartInfo startInfo(IEnumerable<string> arguments, string workingDirectory = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(findTool())
            {
                WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (string argument in arguments)
                psi.ArgumentList.Add(argument);
            return psi;
        }

        internal static string writeListFile(IEnumerable<string> names)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, names, new UTF8Encoding(false));
            return path;
        }
    }

    public class SevenZipCompressor : SevenZipBase
    {
        public OutArchiveFormat ArchiveFormat { get; set; }
        public CompressionMethod CompressionMethod { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public CompressionMode CompressionMode { get; set; }
        // BelvoVex sets these to true, false, false, and passes no password: only that layout is made
        // (paths relative to the directory, no empty folders, no encryption).
        public bool DirectoryStructure { get; set; } = true;
        public bool PreserveDirectoryRoot { get; set; }
        public bool IncludeEmptyDirectories { get; set; }

        public event EventHandler<ProgressEventArgs> Compressing;
        public event EventHandler<FileNameEventArgs> FileCompressionStarted;

        /// <summary>Packs the files under directory matching searchPattern into archiveName.</summary>
        public void CompressDirectory(string directory, string archiveName, string password = "", string searchPattern = "*", bool recursion = true)
        {
            string root = Path.GetFullPath(directory);
            SearchOption option = recursion ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            List<string> names = Directory.EnumerateFiles(root, searchPattern, option)
                .Select(i => Path.GetRelativePath(root, i))
                .ToList();

            string archivePath = Path.GetFullPath(archiveName);
            if (File.Exists(archivePath))
                File.Delete(archivePath);

            string listFile = writeListFile(names);
            try
            {
                run(new[] { "a", "-t7z", "-mx=5", "-m0=lzma2", "-scsUTF-8", "-spd", archivePath, "@" + listFile }, root,
                    percent => Compressing?.Invoke(this, new ProgressEventArgs(percent)),
                    (mark, name) =>
                    {
                        if (mark != '+')
                            return true;
                        FileNameEventArgs e = new FileNameEventArgs();
                        FileCompressionStarted?.Invoke(this, e);
                        return !e.Cancel;
                    });
            }
            finally
            {
                File.Delete(listFile);
            }
        }
    }

    public class SevenZipExtractor : SevenZipBase, IDisposable
    {
        readonly string _archivePath;
        ReadOnlyCollection<ArchiveFileInfo> _files;

        public SevenZipExtractor(string archiveFullName)
        {
            _archivePath = Path.GetFullPath(archiveFullName);
            if (!File.Exists(_archivePath))
                throw new FileNotFoundException("The archive was not found.", _archivePath);
        }

        // BelvoVex keeps the structure (7z x).
        public bool PreserveDirectoryStructure { get; set; } = true;

        public event EventHandler<ProgressEventArgs> Extracting;
        public event EventHandler<FileInfoEventArgs> FileExtractionStarted;

        /// <summary>The archive's entries, in the archive's order (Index is the position).</summary>
        public ReadOnlyCollection<ArchiveFileInfo> ArchiveFileData
        {
            get
            {
                if (_files == null)
                    _files = list().AsReadOnly();
                return _files;
            }
        }

        List<ArchiveFileInfo> list()
        {
            using Process process = Process.Start(startInfo(new[] { "l", "-slt", "-ba", "-scsUTF-8", _archivePath }));
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new SevenZipException($"7-Zip could not read the archive (exit {process.ExitCode}). {error.Result}".Trim());

            List<ArchiveFileInfo> files = new List<ArchiveFileInfo>();
            Dictionary<string, string> fields = new Dictionary<string, string>();

            void add()
            {
                if (!fields.TryGetValue("Path", out string path))
                    return;
                fields.TryGetValue("Attributes", out string attributes);
                fields.TryGetValue("Folder", out string folder);
                ulong.TryParse(fields.GetValueOrDefault("Size"), out ulong size);
                files.Add(new ArchiveFileInfo
                {
                    Index = files.Count,
                    FileName = path,
                    Size = size,
                    IsDirectory = folder == "+" || (attributes ?? "").StartsWith("D", StringComparison.Ordinal),
                });
                fields.Clear();
            }

            foreach (string line in output.Split('\n'))
            {
                string text = line.TrimEnd('\r');
                if (text.Length == 0)
                {
                    add();
                    continue;
                }
                int at = text.IndexOf(" = ", StringComparison.Ordinal);
                if (at > 0)
                    fields[text.Substring(0, at)] = text.Substring(at + 3);
            }
            add();

            return files;
        }

        /// <summary>Unpacks the entries at the given indexes into directory.</summary>
        public void ExtractFiles(string directory, params int[] indexes)
        {
            HashSet<string> names = new HashSet<string>(indexes.Select(i => ArchiveFileData[i].FileName), StringComparer.Ordinal);
            if (names.Count == 0)
                return;

            Directory.CreateDirectory(directory);
            string listFile = writeListFile(names);
            try
            {
                run(new[] { "x", "-scsUTF-8", "-spd", "-o" + Path.GetFullPath(directory), _archivePath, "@" + listFile }, null,
                    percent => Extracting?.Invoke(this, new ProgressEventArgs(percent)),
                    (mark, name) =>
                    {
                        if (mark != '-' || !names.Contains(name))
                            return true;
                        FileInfoEventArgs e = new FileInfoEventArgs();
                        FileExtractionStarted?.Invoke(this, e);
                        return !e.Cancel;
                    });
            }
            finally
            {
                File.Delete(listFile);
            }
        }

        public void Dispose()
        {
            _files = null;
        }
    }
}
