/*
 * Plays announcements one at a time on a single background thread, started on the first enqueue.
 * The thread waits on _lock, takes the head item, builds its WAV through VoicePack, and plays it
 * synchronously. Previews jump to the front, replace any queued previews and stop a preview
 * already playing. A generation number drops a preview that was superseded while its audio was
 * being built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading;
using norveRio;


namespace Lanrenor
{
    // 합성 음성 재생 - 전용 작업자 스레드에서 하나씩 순서대로 재생
    public static class VoicePlayer
    {
        private static readonly object _lock = new();
        private static readonly List<Item> _pending = new();
        private static Item? _playing;
        private static SoundPlayer? _current;
        /// <summary>
        /// Each preview takes the next value. Only an item holding the latest value may start
        /// playing.
        /// </summary>
        private static long _previewGeneration;
        private static Thread? _thread;

        // 재생 대기열 끝에 추가
        public static void play(string code, string key, int number)
        {
            // Regular items carry generation 0, which is never checked.
            enqueue(new Item(code, key, number, false, 0), false);
        }

        // 미리 듣기 - 대기열 맨 앞에 넣고 이전 미리 듣기는 취소. 팩이 없거나 문장이 없으면 false
        public static bool preview(string code, string key, int number)
        {
            VoicePack? pack = VoicePack.get(code);
            // Checking the pack and sentence first lets the caller learn right away that nothing
            // will play. A null pack also fails this test.
            if (pack?.has(key) != true) return false;
            enqueue(new Item(code, key, number, true, Interlocked.Increment(ref _previewGeneration)), true);
            return true;
        }

        private static void enqueue(Item item, bool atFront)
        {
            lock (_lock)
            {
                if (item.isPreview)
                {
                    _pending.RemoveAll(i => i.isPreview);
                    // Only a playing preview is stopped, so a running announcement finishes before
                    // the new preview. If the old preview is still being built, _current is null
                    // and the generation check at play time drops it.
                    if (_playing?.isPreview == true) stopCurrent();
                }
                if (atFront)
                    _pending.Insert(0, item);
                else
                    _pending.Add(item);
                // The worker is created once and loops forever. As a background thread, it does
                // not keep the process alive.
                if (_thread == null)
                {
                    _thread = new Thread(run) { IsBackground = true, Name = "Voice" };
                    _thread.Start();
                }
                // Wakes the worker waiting in Monitor.Wait. Its while loop rechecks the queue
                // after waking.
                Monitor.Pulse(_lock);
            }
        }

        private static void stopCurrent()
        {
            try { _current?.Stop(); }
            catch (Exception e) { wLogger.log(e, "[Voice] Failed to stop the playing preview."); }
        }

        private static void run()
        {
            while (true)
            {
                Item item;
                lock (_lock)
                {
                    while (_pending.Count == 0) Monitor.Wait(_lock);
                    item = _pending[0];
                    _pending.RemoveAt(0);
                    _playing = item;
                }
                try
                {
                    byte[]? wav = VoicePack.get(item.code)?.build(item.key, item.number);
                    // continue inside try still runs finally, so _playing is cleared for skipped
                    // items.
                    if (wav == null) continue;
                    using var stream = new MemoryStream(wav);
                    using var player = new SoundPlayer(stream);
                    lock (_lock)
                    {
                        if (item.isPreview && item.generation != Interlocked.Read(ref _previewGeneration))
                            continue;
                        // Publishing the player lets stopCurrent call Stop from another thread
                        // while PlaySync blocks this one.
                        _current = player;
                    }
                    player.PlaySync();
                }
                catch (Exception e)
                {
                    wLogger.log(e, $"[Voice] Failed to play an announcement. (lang={item.code}, key={item.key}, number={item.number})");
                }
                finally
                {
                    // Clearing both fields keeps a later preview from stopping an item that is
                    // already finished.
                    lock (_lock)
                    {
                        _current = null;
                        _playing = null;
                    }
                }
            }
        }

        private sealed record Item(string code, string key, int number, bool isPreview, long generation);
    }
}
