using System;
using System.Collections.Generic;
using Concentus;


namespace Lanrenor
{
    // Ogg 안의 Opus 클립을 48kHz 모노 16비트 PCM으로 풀기 (Concentus 디코더 사용)
    public static class OggOpus
    {
        private const int sampleRate = 48000;
        private const int maxFrameSamples = 5760; // 120ms (Opus 한 패킷의 최대 길이)

        // 클립 전체를 디코딩. OpusHead의 pre-skip만큼 앞을 버리고, 마지막 granule 위치까지만 남김
        public static List<short> decode(byte[] ogg)
        {
            List<byte[]> packets = readPackets(ogg, out long lastGranule);
            if (packets.Count < 2 || !startsWith(packets[0], "OpusHead") || packets[0].Length < 19)
                throw new InvalidOperationException("Not an Ogg Opus stream.");

            byte[] head = packets[0];
            int channels = Math.Max(1, (int)head[9]);
            int preSkip = BitConverter.ToUInt16(head, 10);

            IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
            var pcm = new List<short>(sampleRate);
            short[] frame = new short[maxFrameSamples * channels];
            long decoded = 0; // 채널당 샘플 수
            long wanted = lastGranule > 0 ? lastGranule : long.MaxValue;

            // 0: OpusHead, 1: OpusTags
            for (int p = 2; p < packets.Count; p++)
            {
                int samples = decoder.Decode(packets[p], frame, maxFrameSamples, false);
                for (int i = 0; i < samples; i++, decoded++)
                {
                    if (decoded < preSkip || decoded >= wanted)
                        continue;
                    if (channels == 1)
                    {
                        pcm.Add(frame[i]);
                    }
                    else
                    {
                        int sum = 0;
                        for (int c = 0; c < channels; c++)
                            sum += frame[(i * channels) + c];
                        pcm.Add((short)(sum / channels));
                    }
                }
            }
            return pcm;
        }

        // Ogg 페이지를 따라가며 레이싱 값으로 패킷을 이어 붙임
        private static List<byte[]> readPackets(byte[] ogg, out long lastGranule)
        {
            var packets = new List<byte[]>();
            var current = new List<byte>();
            lastGranule = 0;
            int pos = 0;
            while (pos + 27 <= ogg.Length)
            {
                if (ogg[pos] != 'O' || ogg[pos + 1] != 'g' || ogg[pos + 2] != 'g' || ogg[pos + 3] != 'S')
                    throw new InvalidOperationException("Broken Ogg page.");

                long granule = BitConverter.ToInt64(ogg, pos + 6);
                int segments = ogg[pos + 26];
                int data = pos + 27 + segments;
                if (data > ogg.Length)
                    throw new InvalidOperationException("Broken Ogg page.");

                for (int s = 0; s < segments; s++)
                {
                    int length = ogg[pos + 27 + s];
                    if (data + length > ogg.Length)
                        throw new InvalidOperationException("Broken Ogg page.");
                    current.AddRange(new ArraySegment<byte>(ogg, data, length));
                    data += length;
                    if (length < 255)
                    {
                        packets.Add(current.ToArray());
                        current.Clear();
                    }
                }
                if (granule > 0)
                    lastGranule = granule;
                pos = data;
            }
            return packets;
        }

        private static bool startsWith(byte[] bytes, string magic)
        {
            if (bytes.Length < magic.Length) return false;
            for (int i = 0; i < magic.Length; i++)
                if (bytes[i] != magic[i]) return false;
            return true;
        }
    }
}
