/*
 * Reads the rows of a MyISAM table from its .frm, .MYI and .MYD files and returns each row as an
 * array of boxed values. open creates the instance and runs load. load takes the column
 * definitions from the .frm through FrmReader and parses the .MYI header for counts, record length
 * and the per-field storage definitions. It copies each field's width and null-bit position onto
 * its column and opens the .MYD stream, which stays open until Dispose. readRows walks that stream
 * lazily: readRecords yields fixed-width record images, rebuilding dynamic rows from their linked
 * blocks through unpack, and decode turns each image into column values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BelvoVex.Utils.Fnet
{
    /// <summary>
    /// Чтение таблиц MyISAM (.frm + .MYD + .MYI)
    /// </summary>
    public sealed class MyIsamTable : IDisposable
    {
        /// <summary>
        /// Byte offsets from the start of the .MYI, read big-endian by load; unlike the group
        /// below, they are absolute rather than relative to basePos.
        /// </summary>
        private const int _optionsAt = 4;
        private const int _baseInfoLengthAt = 10;
        private const int _basePosAt = 12;
        private const int _keyPartsAt = 14;
        private const int _uniqueKeyPartsAt = 16;
        private const int _keysAt = 18;
        private const int _uniquesAt = 19;
        private const int _recordsAt = 28;
        private const int _deletedAt = 36;
        private const int _dataFileLengthAt = 68;

        /// <summary>
        /// Offsets relative to basePos, the value stored at _basePosAt, where the base-info block
        /// begins.
        /// </summary>
        private const int _recLengthAt = 44;
        private const int _packRecLengthAt = 48;
        private const int _minPackLengthAt = 52;
        private const int _maxPackLengthAt = 56;
        private const int _fieldsAt = 64;
        private const int _packBitsAt = 76;
        private const int _blobsAt = 78;

        /// <summary>
        /// Entry sizes used to skip the key, key-segment and unique descriptions that precede the
        /// field definitions, plus the size of each field definition itself.
        /// </summary>
        private const int _keyDefSize = 12;
        private const int _keySegSize = 18;
        private const int _uniqueDefSize = 4;
        private const int _recordDefSize = 7;

        /// <summary>
        /// Bits of the options word: the compress bit makes load refuse the table, and the pack bit
        /// selects the block-chained reading path.
        /// </summary>
        private const int _optionPackRecord = 1;
        private const int _optionCompressRecord = 4;

        /// <summary>
        /// Bytes read for each block header in the dynamic path; every header layout handled by
        /// describe fits in it, and a deleted block shorter than this is rejected.
        /// </summary>
        private const int _blockHeaderSize = 20;

        public string name { get; private set; } = "";
        public List<FnetColumn> columns { get; private set; } = new();

        /// <summary>
        /// Stride between fixed-length records in the .MYD; load raises it to at least
        /// recordLength.
        /// </summary>
        private int _packRecordLength;
        /// <summary>
        /// Count of leading bytes in each packed dynamic record that hold per-field flag bits;
        /// unpack reads field data only after them.
        /// </summary>
        private int _packBits;
        /// <summary>
        /// Only used as the initial capacity of the blob list in unpack.
        /// </summary>
        private int _blobs;
        private bool _isDynamic;

        /// <summary>
        /// Storage definitions for every field in the .MYI, including one leading def with no
        /// column when the counts differ by one; unpack walks all of them in order.
        /// </summary>
        private List<MyIsamRecordDef> _defs = new();
        /// <summary>
        /// Bytes of the .MYD that hold records, as stated by the .MYI; reading stops there even if
        /// the file is longer.
        /// </summary>
        private long _dataFileLength;
        /// <summary>
        /// One stream for all reads, null after Dispose; readExact sets the position on every read,
        /// so no call depends on where the last one left it.
        /// </summary>
        private FileStream? _data;

        /// <summary>
        /// Column name to index, case-insensitive; for duplicate names the later column wins
        /// because load assigns through the indexer.
        /// </summary>
        private readonly Dictionary<string, int> _indexByName = new(StringComparer.OrdinalIgnoreCase);

        public long declaredRecords { get; private set; }
        public long deletedRecords { get; private set; }
        public int recordLength { get; private set; }

        /// <summary>
        /// Construction and loading are separate so that a failure inside load can dispose any
        /// stream it opened before the original exception is rethrown.
        /// </summary>
        public static MyIsamTable open(string directory, string table)
        {
            var t = new MyIsamTable { name = table };

            try
            {
                t.load(directory, table);
                return t;
            }
            catch
            {
                t.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clearing the field makes a second call do nothing further.
        /// </summary>
        public void Dispose()
        {
            _data?.Dispose();
            _data = null;
        }

        /// <summary>
        /// Returns -1 for unknown names instead of throwing; requireIndex is the throwing form.
        /// </summary>
        public int indexOf(string column)
        {
            return _indexByName.TryGetValue(column, out var i) ? i : -1;
        }

        public int requireIndex(string column)
        {
            var i = indexOf(column);
            if (i < 0)
                throw new FnetException("FnetRead_NoColumnInTableFormat", name, column);
            return i;
        }

        private void load(string directory, string table)
        {
            // Columns are read first because the field definitions below are checked and mapped
            // against their count.
            columns = FrmReader.read(Path.Combine(directory, table + ".frm"));
            for (var i = 0; i < columns.Count; i++)
                _indexByName[columns[i].name] = i;

            // Only the first 64 KiB of the .MYI is read, so every offset used below must fall
            // inside it; files under 256 bytes or without the two expected leading bytes are
            // rejected.
            var myi = readHead(Path.Combine(directory, table + ".MYI"));
            if (myi.Length < 256 || myi[0] != 254 || myi[1] != 254)
                throw new FnetException("FnetRead_MyiBadFormat", table);

            // The compressed record format is refused outright.
            var options = (int)be(myi, _optionsAt, 2);
            if ((options & _optionCompressRecord) != 0)
            {
                throw new FnetException("FnetRead_PackedFormat", table);
            }

            _isDynamic = (options & _optionPackRecord) != 0;

            var baseInfoLength = (int)be(myi, _baseInfoLengthAt, 2);
            var basePos = (int)be(myi, _basePosAt, 2);

            var keyParts = (int)be(myi, _keyPartsAt, 2);
            var uniqueKeyParts = (int)be(myi, _uniqueKeyPartsAt, 2);
            var keys = myi[_keysAt];
            var uniques = myi[_uniquesAt];
            declaredRecords = (long)be(myi, _recordsAt, 8);
            deletedRecords = (long)be(myi, _deletedAt, 8);
            _dataFileLength = (long)be(myi, _dataFileLengthAt, 8);

            recordLength = (int)be(myi, basePos + _recLengthAt, 4);
            _packRecordLength = (int)be(myi, basePos + _packRecLengthAt, 4);

            var fields = (int)be(myi, basePos + _fieldsAt, 4);
            _packBits = (int)be(myi, basePos + _packBitsAt, 2);
            _blobs = (int)be(myi, basePos + _blobsAt, 2);

            // A stride shorter than the record would make the fixed path copy more bytes than its
            // buffer holds; e.g. a stored value of 0 with a record length of 100 gives a stride of
            // 100.
            if (_packRecordLength < recordLength)
                _packRecordLength = recordLength;
            // The 4096 cap bounds the field loop and the list allocation below.
            if (recordLength <= 0 || fields <= 0 || fields > 4096)
                throw new FnetException("FnetRead_BaseInfoFormat", table, recordLength, fields);

            // Field definitions follow the base info and all key and unique descriptions; e.g.
            // basePos 100, base length 100, one key with two segments and no uniques gives 100 +
            // 100 + 12 + 36 = 248.
            var defsAt = basePos + baseInfoLength
                + keys * _keyDefSize
                + keyParts * _keySegSize
                + uniques * _uniqueDefSize
                + uniqueKeyParts * _keySegSize;

            if (defsAt + fields * _recordDefSize > myi.Length)
            {
                throw new FnetException("FnetRead_RecInfoOutFormat", table);
            }

            _defs = new List<MyIsamRecordDef>(fields);
            var internalLength = 0;

            // Each definition holds type (2 bytes), storage length (2), null-bit mask (1) and null
            // byte position (2), all big-endian.
            for (var i = 0; i < fields; i++)
            {
                var at = defsAt + i * _recordDefSize;
                var def = new MyIsamRecordDef
                {
                    type = (int)be(myi, at, 2),
                    length = (int)be(myi, at + 2, 2),
                    nullBit = myi[at + 4],
                    nullPos = (int)be(myi, at + 5, 2)
                };
                _defs.Add(def);
                internalLength += def.length;
            }

            // unpack fills an image of exactly recordLength bytes from these widths, so their sum
            // must match.
            if (internalLength != recordLength)
                throw new FnetException("FnetRead_RecInfoSumFormat", table, internalLength, recordLength);

            // There may be one more field definition than .frm columns; then the first one is left
            // unmatched and column i takes definition i+1.
            var offset = fields - columns.Count;
            if (offset != 0 && offset != 1)
                throw new FnetException("FnetRead_RecInfoCountFormat", table, fields, columns.Count);

            for (var i = 0; i < columns.Count; i++)
            {
                var col = columns[i];
                var def = _defs[i + offset];
                // decode uses these copies for its null tests and for string and decimal widths.
                col.storageLength = def.length;
                col.nullBit = def.nullBit;
                col.nullPos = def.nullPos;
            }

            // The data file may be longer than the index says, but not shorter.
            var mydPath = Path.Combine(directory, table + ".MYD");
            var mydLength = new FileInfo(mydPath).Length;
            if (_dataFileLength > mydLength)
                throw new FnetException("FnetRead_MydTruncFormat", table, _dataFileLength, mydLength);

            // Held open with a 64 KiB buffer and shared read access until Dispose.
            _data = new FileStream(mydPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        }

        /// <summary>
        /// The buffer is shorter than 64 KiB when the file is; load's 256-byte check catches tiny
        /// files.
        /// </summary>
        private static byte[] readHead(string path)
        {
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var n = (int)Math.Min(f.Length, 64 * 1024);
            var b = new byte[n];
            readExact(f, 0, b, n);
            return b;
        }

        /// <summary>
        /// As an iterator, this runs the disposed check and all reading only when enumeration
        /// starts, not when called. The count check runs after the last record, so a mismatch
        /// throws only after every row has been yielded, and not at all if the caller stops early.
        /// </summary>
        public IEnumerable<object?[]> readRows()
        {
            if (_data == null)
                throw new ObjectDisposedException(nameof(MyIsamTable));

            long count = 0;
            foreach (var (record, blobs) in readRecords())
            {
                count++;
                yield return decode(record, blobs);
            }

            if (count != declaredRecords)
                throw new FnetException("FnetRead_RowCountFormat", name, count, declaredRecords);
        }

        /// <summary>
        /// Yields each kept record as a recordLength image plus its blob contents in field order;
        /// fixed-length rows always come with an empty blob list.
        /// </summary>
        private IEnumerable<(byte[] record, List<byte[]> blobs)> readRecords()
        {
            if (!_isDynamic)
            {
                var buf = new byte[_packRecordLength];
                long pos = 0;

                // Fixed rows sit back to back at the stride, and a partial row at the end is not
                // read; a row whose first byte is zero is skipped and not counted.
                while (pos + _packRecordLength <= _dataFileLength)
                {
                    readExact(_data!, pos, buf, _packRecordLength);

                    if (buf[0] != 0)
                    {
                        var record = new byte[recordLength];
                        // Only the first recordLength bytes are kept; any extra stride bytes are
                        // dropped.
                        Array.Copy(buf, record, recordLength);
                        yield return (record, new List<byte[]>());
                    }

                    pos += _packRecordLength;
                }
                yield break;
            }

            // The header buffer is reused for every block; near the end of the data fewer than 20
            // bytes are read into it.
            var header = new byte[_blockHeaderSize];
            var packed = new List<byte>(1024);
            long at = 0;

            while (at < _dataFileLength)
            {
                var read = (int)Math.Min(_blockHeaderSize, _dataFileLength - at);
                readExact(_data!, at, header, read);
                var block = describe(header, at, read);

                // Blocks that do not start a record are stepped over; continuation parts are read
                // only by following a chain from its first block.
                if (!block.isFirst)
                {
                    at = advance(at, block);
                    continue;
                }

                // The scan resumes after the first block, not after the whole chain, because later
                // parts lie elsewhere and are skipped when the scan reaches them.
                var next = block.dataAt + block.blockLength;
                packed.Clear();
                var packedLength = block.recordLength;
                var part = block;

                while (true)
                {
                    // Each part contributes at most its own data length and never more than
                    // remains; e.g. a 300-byte record split into parts of 200 and 150 takes 200,
                    // then 100.
                    var take = Math.Min(part.dataLength, packedLength);
                    if (take < 0 || part.dataAt + take > _dataFileLength)
                        throw new FnetException("FnetRead_RecOutsideFormat", name, at);

                    var chunk = new byte[take];
                    readExact(_data!, part.dataAt, chunk, take);
                    packed.AddRange(chunk);
                    packedLength -= take;

                    if (packedLength <= 0)
                        break;
                    // Bytes are still missing, so the part must link to a next block inside the
                    // data length.
                    if (!part.hasNext || part.next < 0 || part.next >= _dataFileLength)
                        throw new FnetException("FnetRead_RecCutFormat", name, at);

                    var h = (int)Math.Min(_blockHeaderSize, _dataFileLength - part.next);
                    readExact(_data!, part.next, header, h);
                    part = describe(header, part.next, h);
                }

                yield return unpack(packed);

                at = next;
            }
        }

        /// <summary>
        /// Rejects a step that does not move forward, so a zero-length or corrupt block cannot loop
        /// the scan.
        /// </summary>
        private long advance(long at, in BlockInfo block)
        {
            var next = block.dataAt + block.blockLength;
            if (next <= at)
                throw new FnetException("FnetRead_NoProgressFormat", name, at);
            return next;
        }

        /// <summary>
        /// Decodes one block header from its first byte into where its data starts, how much of it
        /// belongs to the record, the distance to the next header and any link to a continuation.
        /// Lengths are big-endian, the 2- and 3-byte variants differ only in width, and dataAt
        /// already includes the header size.
        /// </summary>
        private BlockInfo describe(byte[] h, long at, int read)
        {
            if (read < 4)
                throw new FnetException("FnetRead_BlockHeadFormat", name, at);

            switch (h[0])
            {
                // Deleted block: only its total length matters, and it must be at least a header
                // long so the scan advances.
                case 0:
                {
                    var len = (int)be(h, 1, 3);
                    if (len < _blockHeaderSize)
                        throw new FnetException("FnetRead_DeletedLenFormat", name, at, len);
                    return new BlockInfo(false, 0, 0, len, at, 0);
                }
                // Types 1 to 4 hold a whole record in one block; 3 and 4 add a trailing count of
                // unused bytes, e.g. type 3 at 0 with length 50 and 6 unused gives dataAt 4 and
                // the next block at 60.
                case 1:
                {
                    var len = (int)be(h, 1, 2);
                    return new BlockInfo(true, len, len, len, at + 3, 0);
                }
                case 2:
                {
                    var len = (int)be(h, 1, 3);
                    return new BlockInfo(true, len, len, len, at + 4, 0);
                }
                case 3:
                {
                    var len = (int)be(h, 1, 2);
                    return new BlockInfo(true, len, len, len + h[3], at + 4, 0);
                }
                case 4:
                {
                    var len = (int)be(h, 1, 3);
                    return new BlockInfo(true, len, len, len + h[4], at + 5, 0);
                }
                // Types 5, 6 and 13 begin a record that continues elsewhere: total record length
                // and this block's data length are separate, and an 8-byte position of the next
                // part follows.
                case 5:
                {
                    var rec = (int)be(h, 1, 2);
                    var len = (int)be(h, 3, 2);
                    return new BlockInfo(true, rec, len, len, at + 13, (long)be(h, 5, 8), true);
                }
                case 6:
                {
                    var rec = (int)be(h, 1, 3);
                    var len = (int)be(h, 4, 3);
                    return new BlockInfo(true, rec, len, len, at + 15, (long)be(h, 7, 8), true);
                }
                // Types 7 to 12 are continuation parts, never a record start; 7 to 10 end a chain,
                // while 11 and 12 carry another next position.
                case 7:
                {
                    var len = (int)be(h, 1, 2);
                    return new BlockInfo(false, len, len, len, at + 3, 0);
                }
                case 8:
                {
                    var len = (int)be(h, 1, 3);
                    return new BlockInfo(false, len, len, len, at + 4, 0);
                }
                case 9:
                {
                    var len = (int)be(h, 1, 2);
                    return new BlockInfo(false, len, len, len + h[3], at + 4, 0);
                }
                case 10:
                {
                    var len = (int)be(h, 1, 3);
                    return new BlockInfo(false, len, len, len + h[4], at + 5, 0);
                }
                case 11:
                {
                    var len = (int)be(h, 1, 2);
                    return new BlockInfo(false, len, len, len, at + 11, (long)be(h, 3, 8), true);
                }
                case 12:
                {
                    var len = (int)be(h, 1, 3);
                    return new BlockInfo(false, len, len, len, at + 12, (long)be(h, 4, 8), true);
                }
                case 13:
                {
                    var rec = (int)be(h, 1, 4);
                    var len = (int)be(h, 5, 3);
                    return new BlockInfo(true, rec, len, len, at + 16, (long)be(h, 8, 8), true);
                }
                default:
                    throw new FnetException("FnetRead_UnknownBlockFormat", name, at, h[0]);
            }
        }

        /// <summary>
        /// Rebuilds a fixed record image from packed bytes by walking every field definition in
        /// order, with w the write position in the image and r the read position in the packed
        /// data. Some field types consume one flag bit from the leading _packBits bytes, lowest bit
        /// first, and a set bit means the field was stored shortened or empty. Both cursors must
        /// end exactly at recordLength and at the packed length.
        /// </summary>
        private (byte[] record, List<byte[]> blobs) unpack(List<byte> source)
        {
            var data = source;
            var to = new byte[recordLength];
            var blobs = new List<byte[]>(_blobs);
            int w = 0, r = _packBits;

            // Bounds check against the packed data before reading field bytes.
            void need(int x)
            {
                if (r + x > data.Count)
                    throw new FnetException("FnetRead_ShortRecordFormat", name, r, x, data.Count);
            }

            void copy(int n)
            {
                need(n);
                for (var i = 0; i < n; i++) to[w + i] = data[r + i];
                w += n;
                r += n;
            }

            // Writes only to the image; no packed bytes are consumed.
            void fill(byte value, int n)
            {
                for (var i = 0; i < n; i++) to[w + i] = value;
                w += n;
            }

            int bitPos = 0, mask = 1;
            // With no flag bytes all flags read as zero, so every flagged field is taken at full
            // width.
            var flags = _packBits > 0 ? data[0] : 0;

            foreach (var def in _defs)
            {
                var length = def.length;
                // Type 0 is stored unchanged and takes no flag bit.
                if (def.type == 0)
                {
                    copy(length);
                    continue;
                }

                // Type 8 carries its own length and takes no flag bit. Fields of up to 256 bytes
                // use one length byte; wider ones use one byte unless it is 255, when a 2-byte
                // big-endian length follows, and the image always gets a 2-byte little-endian
                // prefix. E.g. width 10 and length 3 write 1 prefix byte, copy 3 bytes and add 6
                // zeros.
                if (def.type == 8)
                {
                    int lenLen = length - 1 <= 255 ? 1 : 2;
                    need(1);

                    int len;
                    if (lenLen == 1)
                    {
                        len = data[r++];
                        to[w++] = (byte)len;
                    }
                    else if (data[r] != 255)
                    {
                        len = data[r++];
                        to[w++] = (byte)len;
                        to[w++] = 0;
                    }
                    else
                    {
                        need(3);
                        len = (data[r + 1] << 8) | data[r + 2];
                        r += 3;
                        to[w++] = (byte)len;
                        to[w++] = (byte)(len >> 8);
                    }

                    if (len > length - lenLen)
                        throw new FnetException("FnetRead_TextLenFormat", name, len, length);

                    copy(len);
                    fill(0, length - lenLen - len);
                    continue;
                }

                switch (def.type)
                {
                    // Type 3: a set bit means the whole field is zeros and nothing was stored for
                    // it.
                    case 3:
                        if ((flags & mask) != 0)
                            fill(0, length);
                        else
                            copy(length);
                        break;
                    // Types 1 and 2: a set bit means only len bytes were stored, and the rest is
                    // restored as spaces, after the data for type 1 and before it for type 2; e.g.
                    // width 10 and len 4 give 4 bytes then 6 spaces for type 1. Fields wider than
                    // 255 use two length bytes when the first has its top bit set.
                    case 1:
                    case 2:
                        if ((flags & mask) != 0)
                        {
                            need(1);
                            int len;
                            if (length > 255 && (data[r] & 128) != 0)
                            {
                                need(2);
                                len = (data[r] & 0x7F) | (data[r + 1] << 7);
                                r += 2;
                            }
                            else
                            {
                                len = data[r++];
                            }

                            if (len > length)
                                throw new FnetException("FnetRead_SpaceLenFormat", name, len, length);

                            if (def.type == 1)
                            {
                                copy(len);
                                fill(0x20, length - len);
                            }
                            else
                            {
                                fill(0x20, length - len);
                                copy(len);
                            }
                        }
                        else
                        {
                            copy(length);
                        }
                        break;
                    // Type 4 is a blob: the image gets a little-endian length of pack bytes
                    // followed by 8 zero bytes. A set bit means an empty blob; otherwise the blob
                    // bytes follow inline and join the blob list in field order, which decode
                    // relies on.
                    case 4:
                        var pack = length - 8;
                        if (pack < 1 || pack > 4)
                            throw new FnetException("FnetRead_BlobPrefixFormat", name, pack);

                        if ((flags & mask) != 0)
                        {
                            fill(0, length);
                            blobs.Add(Array.Empty<byte>());
                        }
                        else
                        {
                            need(pack);
                            var blobLength = 0;
                            for (var i = pack - 1; i >= 0; i--)
                                blobLength = (blobLength << 8) | data[r + i];
                            copy(pack);
                            fill(0, 8);

                            need(blobLength);
                            var blob = new byte[blobLength];
                            for (var i = 0; i < blobLength; i++)
                                blob[i] = data[r + i];
                            r += blobLength;
                            blobs.Add(blob);
                        }
                        break;
                    // Types 7 and 9 are zero-filled without reading packed bytes and, through
                    // continue, without using a flag bit.
                    case 7:
                    case 9:
                        fill(0, length);
                        continue;
                    default:
                        throw new FnetException("FnetRead_StoreTypeFormat", name, def.type);
                }

                // Only fields that reach the break advance the mask; after eight bits the next
                // flag byte is loaded, and beyond the flag bytes flags read as zero.
                mask <<= 1;
                if (mask >= 256)
                {
                    mask = 1;
                    bitPos++;
                    flags = bitPos < _packBits ? data[bitPos] : 0;
                }
            }

            if (w != recordLength)
                throw new FnetException("FnetRead_UnpackLenFormat", name, w, recordLength);
            if (r != data.Count)
                throw new FnetException("FnetRead_UnpackReadFormat", name, data.Count, r);

            return (to, blobs);
        }

        /// <summary>
        /// Converts a record image into one value per column using each column's offset, null bit
        /// and type code. Blob values are matched by position in blobs, so blobAt advances for
        /// every blob column, including null ones.
        /// </summary>
        private object?[] decode(byte[] record, List<byte[]> blobs)
        {
            var outRow = new object?[columns.Count];
            var blobAt = 0;

            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                var isBlob = MySqlType.isBlob(c.type);

                // A zero nullBit means the column has no null flag.
                if (c.nullBit != 0 && (record[c.nullPos] & c.nullBit) != 0)
                {
                    outRow[i] = null;

                    if (isBlob)
                        blobAt++;
                    continue;
                }

                var o = c.recordOffset;

                switch (c.type)
                {
                    // Integer types of 1, 2, 3, 4 and 8 bytes, little-endian, sign-extended unless
                    // unsigned.
                    case 1:
                        outRow[i] = signed(record, o, 1, c.isUnsigned);
                        break;
                    case 2:
                        outRow[i] = signed(record, o, 2, c.isUnsigned);
                        break;
                    case 9:
                        outRow[i] = signed(record, o, 3, c.isUnsigned);
                        break;
                    case 3:
                        outRow[i] = signed(record, o, 4, c.isUnsigned);
                        break;
                    case 8:
                        outRow[i] = signed(record, o, 8, c.isUnsigned);
                        break;

                    // Zero stays 0; any other byte is added to 1900.
                    case 13:
                        outRow[i] = record[o] == 0 ? 0L : (long)(1900 + record[o]);
                        break;
                    // Returned as the raw 4-byte little-endian integer.
                    case 7:
                        outRow[i] = (long)le(record, o, 4);
                        break;
                    case 4:
                        outRow[i] = (double)BitConverter.ToSingle(record, o);
                        break;
                    case 5:
                        outRow[i] = BitConverter.ToDouble(record, o);
                        break;

                    case 246:
                        outRow[i] = readDecimal(record, o, c);
                        break;
                    case 0:
                        outRow[i] = parseOldDecimal(record, o, c.storageLength);
                        break;

                    // 3-byte little-endian packed date: day in the low 5 bits, month in the next
                    // 4, year above.
                    case 10:
                    case 14:
                        outRow[i] = formatDate((int)le(record, o, 3));
                        break;
                    case 11:
                        outRow[i] = formatTime((int)le(record, o, 3));
                        break;
                    case 12:
                        outRow[i] = formatDateTime((long)le(record, o, 8));
                        break;
                    // These three are big-endian, unlike the types above; type 17 is returned as
                    // the raw number.
                    case 17:
                        outRow[i] = (long)be(record, o, 4);
                        break;
                    case 18:
                        outRow[i] = formatDateTime2((long)be(record, o, 5));
                        break;
                    case 19:
                        outRow[i] = formatTime2((long)be(record, o, 3));
                        break;

                    // Length-prefixed text, using the same prefix-width rule as type 8 in unpack,
                    // decoded as UTF-8.
                    case 15:
                    case 253:
                    {
                        var lenLen = c.storageLength - 1 <= 255 ? 1 : 2;
                        var len = (int)le(record, o, lenLen);
                        outRow[i] = Encoding.UTF8.GetString(record, o + lenLen, len);
                        break;
                    }
                    // Fixed-width text with trailing spaces removed.
                    case 254:
                        outRow[i] = Encoding.UTF8.GetString(record, o, c.storageLength).TrimEnd(' ');
                        break;

                    default:
                        // A missing blob entry gives an empty string instead of an error.
                        if (isBlob)
                        {
                            var b = blobAt < blobs.Count ? blobs[blobAt] : Array.Empty<byte>();
                            blobAt++;
                            outRow[i] = Encoding.UTF8.GetString(b);
                        }
                        else
                        {
                            throw new FnetException("FnetRead_ColumnTypeUnsupportedFormat", name, c.name, c.type);
                        }
                        break;
                }
            }

            return outRow;
        }

        /// <summary>
        /// Sign-extends from the top bit of n bytes; e.g. n = 2 and 0xFFFE give 0xFFFE - 0x10000 =
        /// -2. 8-byte values already fill the long.
        /// </summary>
        private static long signed(byte[] d, int o, int n, bool isUnsigned)
        {
            var v = (long)le(d, o, n);
            if (isUnsigned || n == 8)
                return v;

            var sign = 1L << (n * 8 - 1);
            return (v & sign) == 0 ? v : v - (sign << 1);
        }

        private static string formatDate(int v)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2}",
                v >> 9, (v >> 5) & 15, v & 31);
        }

        /// <summary>
        /// Decimal digits hhmmss in 24-bit two's complement; e.g. 123456 gives 12:34:56 and
        /// 0xFFFFFF gives -00:00:01.
        /// </summary>
        private static string formatTime(int v)
        {
            var negative = v >= 0x800000;
            if (negative) v -= 0x1000000;
            var t = Math.Abs(v);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:D2}:{2:D2}:{3:D2}",
                negative ? "-" : "", t / 10000, (t / 100) % 100, t % 100);
        }

        /// <summary>
        /// The decimal digits hold YYYYMMDDhhmmss; e.g. a time part of 235959 gives 23:59:59.
        /// </summary>
        private static string formatDateTime(long v)
        {
            var date = v / 1000000;
            var time = v % 1000000;
            return string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                date / 10000, (date / 100) % 100, date % 100,
                time / 10000, (time / 100) % 100, time % 100);
        }

        /// <summary>
        /// The 5-byte value is offset by 2^39; after removing it the top bits hold year*13+month,
        /// then day (5 bits), hour (5), minute (6) and second (6). Only these 5 bytes are read.
        /// </summary>
        private static string formatDateTime2(long raw)
        {
            const long offset = 0x8000_0000_00L;
            var v = raw - offset;
            var ymd = v >> 17;
            var hms = v & 0x1FFFF;
            var ym = ymd >> 5;
            return string.Format(CultureInfo.InvariantCulture,
                "{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                ym / 13, ym % 13, ymd & 31, hms >> 12, (hms >> 6) & 63, hms & 63);
        }

        /// <summary>
        /// Offset by 0x800000, so smaller raw values are negative; hour sits above bit 12, minute
        /// and second take 6 bits each; e.g. 0x800000 + (1 &lt;&lt; 12) + (2 &lt;&lt; 6) + 3 gives
        /// 01:02:03.
        /// </summary>
        private static string formatTime2(long raw)
        {
            const long offset = 0x800000L;
            var v = raw - offset;
            var negative = v < 0;
            if (negative) v = -v;
            return string.Format(CultureInfo.InvariantCulture,
                "{0}{1:D2}:{2:D2}:{3:D2}", negative ? "-" : "", v >> 12, (v >> 6) & 63, v & 63);
        }

        /// <summary>
        /// Bytes used by a leftover group of 0 to 9 decimal digits; full 9-digit groups take 4
        /// bytes.
        /// </summary>
        private static readonly int[] _digitBytes = { 0, 1, 1, 2, 2, 3, 3, 4, 4, 5 };

        /// <summary>
        /// Integer digits then fraction digits, each in 9-digit groups of 4 big-endian bytes, with
        /// a shorter leading integer group and trailing fraction group. The first byte's top bit is
        /// set for non-negative values; for negative ones every byte is inverted before reading.
        /// E.g. precision 10, scale 2: 8 integer digits in 4 bytes and 2 fraction digits in 1 byte,
        /// 5 bytes in all, giving integer + frac/100.
        /// </summary>
        private static decimal readDecimal(byte[] d, int at, FnetColumn c)
        {
            var precision = c.getPrecision();
            var scale = c.decimals;
            if (precision <= 0 || precision > 65 || scale < 0 || scale > precision)
                throw new FnetException("FnetRead_DecimalFormat", c.name, precision, scale);

            var ints = precision - scale;
            var leadIntDigits = ints % 9;
            var intBlocks = ints / 9;
            var leadFracDigits = scale % 9;
            var fracBlocks = scale / 9;

            var size = intBlocks * 4 + _digitBytes[leadIntDigits]
                     + fracBlocks * 4 + _digitBytes[leadFracDigits];
            if (size > c.storageLength)
                throw new FnetException("FnetRead_DecimalSizeFormat", c.name, size, c.storageLength);

            var positive = (d[at] & 0x80) != 0;
            var mask = positive ? (byte)0x00 : (byte)0xFF;

            int pos = at;
            byte next() => (byte)(d[pos++] ^ mask);

            // The sign bit is cleared after the inversion so the first group reads as plain
            // digits.
            var first = (byte)(next() & 0x7F);
            var b = new byte[Math.Max(1, size)];
            b[0] = first;
            for (var i = 1; i < size; i++)
                b[i] = next();

            int p = 0;
            decimal integer = 0;

            if (leadIntDigits > 0)
            {
                var n = _digitBytes[leadIntDigits];
                long v = 0;
                for (var i = 0; i < n; i++)
                    v = (v << 8) | b[p + i];
                p += n;
                integer = v;
            }
            for (var i = 0; i < intBlocks; i++)
            {
                long v = ((long)b[p] << 24) | ((long)b[p + 1] << 16) | ((long)b[p + 2] << 8) | b[p + 3];
                p += 4;
                integer = integer * 1_000_000_000m + v;
            }

            decimal frac = 0;
            var fracDigits = 0;

            for (var i = 0; i < fracBlocks; i++)
            {
                long v = ((long)b[p] << 24) | ((long)b[p + 1] << 16) | ((long)b[p + 2] << 8) | b[p + 3];
                p += 4;
                frac = frac * 1_000_000_000m + v;
                fracDigits += 9;
            }

            // The leftover fraction digits come last, so they are shifted in after the full
            // groups; e.g. scale 11 gives one group times 100 plus the leftover, over 10^11.
            if (leadFracDigits > 0)
            {
                var n = _digitBytes[leadFracDigits];
                long v = 0;
                for (var i = 0; i < n; i++)
                    v = (v << 8) | b[p + i];
                frac = frac * pow10(leadFracDigits) + v;
                fracDigits += leadFracDigits;
            }

            if (fracDigits > 0)
                integer += frac / pow10(fracDigits);

            return positive ? integer : -integer;
        }

        /// <summary>
        /// Built by repeated multiplication so the power stays an exact decimal.
        /// </summary>
        private static decimal pow10(int n)
        {
            decimal p = 1;
            for (var i = 0; i < n; i++) p *= 10;
            return p;
        }

        /// <summary>
        /// Old-style decimal kept as ASCII text in the field; unparsable text gives 0 instead of an
        /// error.
        /// </summary>
        private static decimal parseOldDecimal(byte[] d, int at, int length)
        {
            var text = Encoding.ASCII.GetString(d, at, length).Trim();
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                ? v : 0m;
        }

        /// <summary>
        /// Seeks on every call and loops because Read may return fewer bytes than asked; reaching
        /// the end before count bytes throws with the file name and offset.
        /// </summary>
        private static void readExact(FileStream f, long at, byte[] buffer, int count)
        {
            f.Position = at;
            var done = 0;
            while (done < count)
            {
                var n = f.Read(buffer, done, count - done);
                if (n <= 0)
                    throw new FnetException("FnetRead_ReadFailFormat", f.Name, at, count);
                done += n;
            }
        }

        /// <summary>
        /// Bytes 0x01 0x02 give 258 here and 513 from le; n is at most 8 so the result fits a
        /// ulong.
        /// </summary>
        private static ulong be(byte[] d, int o, int n)
        {
            ulong v = 0;
            for (var i = 0; i < n; i++) v = (v << 8) | d[o + i];
            return v;
        }

        private static ulong le(byte[] d, int o, int n)
        {
            ulong v = 0;
            for (var i = n - 1; i >= 0; i--) v = (v << 8) | d[o + i];
            return v;
        }

        /// <summary>
        /// Result of describe: whether the block starts a record, the record's total packed length,
        /// this block's share of data, the distance from dataAt to the next header, and the link to
        /// a continuation part if hasNext is set.
        /// </summary>
        private readonly struct BlockInfo
        {
            public readonly bool isFirst;
            public readonly int recordLength;
            public readonly int dataLength;
            public readonly int blockLength;
            public readonly long dataAt;
            public readonly long next;
            public readonly bool hasNext;

            public BlockInfo(bool isFirst, int recordLength, int dataLength, int blockLength,
                long dataAt, long next, bool hasNext = false)
            {
                this.isFirst = isFirst;
                this.recordLength = recordLength;
                this.dataLength = dataLength;
                this.blockLength = blockLength;
                this.dataAt = dataAt;
                this.next = next;
                this.hasNext = hasNext;
            }
        }
    }
}
