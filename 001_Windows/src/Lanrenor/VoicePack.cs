/*
 * Loads a per-language voice pack from Voice/<code>.zip under the app folder and caches it,
 * including a missing pack cached as null. A pack maps sentence keys to lists of clip names. build
 * walks one list, puts a zero-padded number clip where the "#" token appears, decodes each Opus
 * clip with OggOpus.decode, joins the samples, and wraps them as 48 kHz mono 16-bit WAV. A missing
 * sentence or clip makes build return null, and each such gap is logged only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using norveRio;


namespace Lanrenor
{
    // 합성 음성 팩(Voice/<언어>.zip: voice.json + Opus 클립) 조립기
    public sealed class VoicePack
    {
        // 템플릿에서 숫자가 들어갈 자리의 토큰
        private const string numberToken = "#";

        /// <summary>
        /// _lock guards _cache. get holds it while loading, so concurrent first calls for one code
        /// read the zip only once.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly Dictionary<string, VoicePack?> _cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids are "code:key" or "code:clip". The set is locked on itself, apart from _lock.
        /// </summary>
        private static readonly HashSet<string> _warned = new();

        private readonly string _code;
        private readonly Dictionary<string, string[]> _templates;
        private readonly Dictionary<string, byte[]> _clips; // 키: 클립 상대 경로(확장자 제거)

        private VoicePack(string code, Dictionary<string, string[]> templates, Dictionary<string, byte[]> clips)
        {
            _code = code;
            _templates = templates;
            _clips = clips;
        }

        // 언어 코드에 해당하는 팩을 읽음(팩이 없으면 null)
        public static VoicePack? get(string code)
        {
            lock (_lock)
            {
                // A cached null means the pack is not retried for that code during the process.
                // Codes match ignoring case.
                if (_cache.TryGetValue(code, out VoicePack? found)) return found;
                VoicePack? loaded = load(code);
                _cache[code] = loaded;
                return loaded;
            }
        }

        public bool has(string key) => _templates.ContainsKey(key);

        // 문장 키와 숫자를 받아 WAV(PCM) 바이트를 만듬. 쓸 수 없으면 null
        public byte[]? build(string key, int number)
        {
            if (!_templates.TryGetValue(key, out string[]? t))
            {
                warnOnce(_code + ":" + key, $"[Voice] Skipped. The sentence is not in the pack. (lang={_code}, key={key})");
                return null;
            }

            // The starting capacity, 192,000 samples, is four seconds at the 48000 Hz rate later
            // passed to toWav.
            var pcm = new List<short>(48000 * 4);
            foreach (string name in t)
            {
                // The number is padded to at least three digits: 7 gives "n/007" and 1234 gives
                // "n/1234".
                string clip = name == numberToken ? $"n/{number:D3}" : name;
                if (!_clips.TryGetValue(clip, out byte[]? opus))
                {
                    warnOnce(_code + ":" + clip, $"[Voice] Skipped. A clip is missing. (lang={_code}, key={key}, clip={clip})");
                    // One missing clip cancels the whole sentence instead of playing it with a
                    // gap.
                    return null;
                }
                pcm.AddRange(OggOpus.decode(opus));
            }
            return toWav(pcm, 48000);
        }

        // zip을 열어 voice.json과 .opus 전부를 읽음
        private static VoicePack? load(string code)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Voice", code + ".zip");
            if (!File.Exists(path))
            {
                wLogger.log("[Voice] Skipped. The voice pack is not installed. (lang=" + code + ")");
                return null;
            }
            try
            {
                using ZipArchive zip = ZipFile.OpenRead(path);
                var clips = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                Manifest? manifest = null;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using Stream stream = entry.Open();
                    // Every entry, clip or not, is copied fully into memory, with its uncompressed
                    // length as the starting size.
                    using var mem = new MemoryStream((int)entry.Length);
                    stream.CopyTo(mem);
                    // voice.json must sit at the zip root under that exact name. Clips are any
                    // entries ending in lowercase ".opus".
                    if (entry.FullName == "voice.json")
                        manifest = JsonSerializer.Deserialize<Manifest>(mem.ToArray());
                    else if (entry.FullName.EndsWith(".opus", StringComparison.Ordinal))
                        clips[entry.FullName[..^".opus".Length]] = mem.ToArray();
                }
                // A pack without voice.json, or with no templates in it, loads as null, and get
                // caches that null.
                if (manifest?.templates == null)
                {
                    wLogger.log("[Voice] Failed to load the voice pack. voice.json is missing or broken. (lang=" + code + ")");
                    return null;
                }
                return new VoicePack(code, manifest.templates, clips);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Voice] Failed to load the voice pack. (lang=" + code + ")");
                return null;
            }
        }

        // 모노 16비트 PCM을 WAV(RIFF) 바이트로 감싸기
        private static byte[] toWav(List<short> pcm, int sampleRate)
        {
            // Each 16-bit sample takes two bytes. 48,000 samples give a 96,000-byte data chunk.
            int dataSize = pcm.Count * 2;
            using var ms = new MemoryStream(44 + dataSize);
            using var w = new BinaryWriter(ms);
            w.Write("RIFF"u8);
            // The RIFF size counts everything after its own field: 36 header bytes plus data. For
            // that example it is 96,036, in a 96,044-byte file.
            w.Write(36 + dataSize);
            w.Write("WAVE"u8);
            w.Write("fmt "u8);
            w.Write(16);
            w.Write((short)1); // PCM
            w.Write((short)1); // 모노
            w.Write(sampleRate);
            // The byte rate is sampleRate × 2 for one channel of 2-byte samples.
            w.Write(sampleRate * 2); // 바이트 속도
            w.Write((short)2); // 블록 정렬
            w.Write((short)16); // 비트 깊이
            w.Write("data"u8);
            w.Write(dataSize);
            foreach (short s in pcm) w.Write(s);
            w.Flush();
            return ms.ToArray();
        }

        private static void warnOnce(string id, string message)
        {
            lock (_warned)
            {
                // HashSet.Add returns false for an id seen before, so each gap logs only once. The
                // write happens outside the lock.
                if (!_warned.Add(id)) return;
            }
            wLogger.log(message);
        }

        // voice.json 스키마
        private sealed class Manifest
        {
            public int version { get; set; }
            public Dictionary<string, string[]>? templates { get; set; }
        }
    }
}
