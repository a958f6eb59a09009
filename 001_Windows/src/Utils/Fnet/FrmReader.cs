/*
 * Parses column definitions out of a binary table-definition file that is loaded whole into
 * memory. It checks the header bytes, follows a 4-byte offset to a 288-byte info block, and reads
 * the field count and two section sizes from that block. It then decodes one 17-byte entry per
 * column and the 0xFF-separated UTF-8 names that follow. Any failed check throws FnetException
 * with a message key and the file name.
 */
using BelvoVex.Utils.Fnet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelvoVex.Utils.Fnet
{
    public static class FrmReader
    {
        private const int _headerSize = 64;
        private const int _forminfoSize = 288;
        private const int _packEntrySize = 17;

        public static List<FnetColumn> read(String path)
        {
            byte[] d = File.ReadAllBytes(path);
            // At least 128 bytes guarantees that the offset read at bytes 67..70 is in range.
            if (d.Length < 128 || d[0] != 0xFE || d[1] != 1) throw new FnetException("FnetRead_FrmBadFormat", new object[] { Path.GetFileName(path) });
            int fio = (int)le(d, 67, 4);
            // The info block must start after the 64-byte header and lie entirely inside the file.
            if (fio < _headerSize || fio + _forminfoSize > d.Length) throw new FnetException("FnetRead_FrmForminfoFormat", new object[] { Path.GetFileName(path), fio });
            int fc = (int)le(d, fio + 258, 2), pe = (int)le(d, fio + 260, 2), nsl = (int)le(d, fio + 274, 2);
            if (fc <= 0 || fc > 4096) throw new FnetException("FnetRead_FrmFieldCountFormat", new object[] { Path.GetFileName(path), fc });
            // For example, fio 4096, pe 10, fc 3 and nsl 5 give lo 4394 and n = 4394 + 51 + 5 =
            // 4450. Because n must lie inside the file, every pack entry read below is in range.
            int lo = fio + _forminfoSize + pe, n = lo + fc * _packEntrySize + nsl;
            if (n >= d.Length || d[n] != 0xFF) throw new FnetException("FnetRead_FrmNoNamesFormat", new object[] { Path.GetFileName(path) });
            List<FnetColumn> l = new List<FnetColumn>(fc);
            for (int i = 0; i < fc; i++)
            {
                int o = lo + i * _packEntrySize;
                int flg = (int)le(d, o + 8, 2);
                l.Add(new FnetColumn
                {
                    index = i,
                    declaredLength = (int)le(d, o + 3, 2),
                    recordOffset = (((int)le(d, o + 5, 3) - 1)),
                    type = d[o + 13],
                    decimals = (flg >> 8) & 0x1F,
                    isUnsigned = ((flg & 1) == 0),
                    isNullable = ((flg & 0x8000) != 0)
                });
            }
            // Names begin just past the 0xFF marker, one name per field in entry order.
            int np = n + 1;
            List<byte> bl = new List<byte>(_headerSize);
            for (int i = 0; i < fc; i++)
            {
                bl.Clear();
                while (np < d.Length && d[np] != 0xFF) bl.Add(d[np++]);
                // Hitting the end of the file before a terminator means the name was cut short.
                if (np >= d.Length) throw new FnetException("FnetRead_FrmNameCutFormat", new object[] { Path.GetFileName(path) });
                np++;
                l[i].name = System.Text.Encoding.UTF8.GetString(bl.ToArray());
                if (l[i].name.Length == 0) throw new FnetException("FnetRead_FrmNameEmptyFormat", new object[] { Path.GetFileName(path), i });
            }
            return l;
        }

        /// <summary>
        /// Combines n bytes, least significant first, into an unsigned value; for example, bytes
        /// 0x10 0x01 give 0x0110 = 272.
        /// </summary>
        private static long le(byte[] d, int o, int n)
        {
            long r = 0;
            for (int i = n - 1; i >= 0; i--) r = (r << 8) | d[o + i];
            return r;
        }
    }
}
