/*
 * Lets the FileCarver format routines read anywhere on a volume by absolute offset. Reads go
 * through RawVolume.ReadAt in 64 KiB blocks and the last block is kept, so the many small reads at
 * nearby offsets that one format walk makes cost a device read per block, not per byte. A read
 * that fails or falls outside the volume comes back as a value (-1, or a shorter string), never as
 * an exception.
 */
using System;
using System.IO;
using System.Text;

namespace NtfsRecovery
{
    internal sealed class VolumeReader
    {
        private const int BlockBytes = 64 * 1024;
        private static readonly byte[] MarkerPrefix = { 0xFF };

        private readonly RawVolume volume;
        /// <summary>
        /// Bytes at or past this offset are never read.
        /// </summary>
        private readonly long length;
        private readonly byte[] block = new byte[BlockBytes];
        /// <summary>
        /// Volume offset of block[0] and the count of valid bytes in it; nothing is loaded at first.
        /// </summary>
        private long blockStart = -1;
        private int blockLength;

        public VolumeReader(RawVolume volume, long length)
        {
            this.volume = volume;
            this.length = length;
        }

        /// <summary>The byte at pos as 0 to 255, or -1.</summary>
        public int U8(long pos)
        {
            if (!Load(pos))
                return -1;
            return block[pos - blockStart];
        }

        public int U16LE(long pos)
        {
            int low = U8(pos), high = U8(pos + 1);
            return low < 0 || high < 0 ? -1 : low | high << 8;
        }

        public int U16BE(long pos)
        {
            int high = U8(pos), low = U8(pos + 1);
            return low < 0 || high < 0 ? -1 : low | high << 8;
        }

        public long U32LE(long pos)
        {
            long low = U16LE(pos), high = U16LE(pos + 2);
            return low < 0 || high < 0 ? -1 : low | high << 16;
        }

        public long U32BE(long pos)
        {
            long high = U16BE(pos), low = U16BE(pos + 2);
            return low < 0 || high < 0 ? -1 : low | high << 16;
        }

        /// <summary>A signed 32-bit value; a failed read gives -1.</summary>
        public int I32LE(long pos)
        {
            long value = U32LE(pos);
            return value < 0 ? -1 : unchecked((int)value);
        }

        /// <summary>
        /// A failed read gives ulong.MaxValue, which the callers' cast to long turns into -1.
        /// </summary>
        public ulong U64LE(long pos)
        {
            long low = U32LE(pos), high = U32LE(pos + 4);
            return low < 0 || high < 0 ? ulong.MaxValue : (ulong)low | (ulong)high << 32;
        }

        public ulong U64BE(long pos)
        {
            long high = U32BE(pos), low = U32BE(pos + 4);
            return low < 0 || high < 0 ? ulong.MaxValue : (ulong)low | (ulong)high << 32;
        }

        /// <summary>
        /// One char per byte, untrimmed; it stops early at the first byte that cannot be read.
        /// </summary>
        public string Ascii(long pos, int count)
        {
            StringBuilder text = new StringBuilder(Math.Max(0, count));
            for (int index = 0; index < count; index++)
            {
                int value = U8(pos + index);
                if (value < 0)
                    break;
                text.Append((char)value);
            }
            return text.ToString();
        }

        /// <summary>
        /// Offset of the first match at or after from that ends at or before limit, or -1. Whole
        /// blocks are searched for the first needle byte, and a match may cross a block edge.
        /// </summary>
        public long Find(long from, long limit, byte[] needle)
        {
            long last = Math.Min(limit, length) - needle.Length;
            long pos = Math.Max(0, from);
            while (pos <= last)
            {
                if (!Load(pos))
                    return -1;
                int index = (int)(pos - blockStart);
                int end = (int)Math.Min(blockLength, last - blockStart + 1);
                int hit = Array.IndexOf(block, needle[0], index, end - index);
                if (hit < 0)
                {
                    pos = blockStart + end;
                    continue;
                }
                long at = blockStart + hit;
                int matched = 1;
                while (matched < needle.Length && U8(at + matched) == needle[matched])
                    matched++;
                if (matched == needle.Length)
                    return at;
                pos = at + 1;
            }
            return -1;
        }

        /// <summary>
        /// Offset of the next 0xFF before limit whose following byte is a marker: not 0x00 (a
        /// stuffed data byte), not 0xFF (fill) and not a restart marker 0xD0 to 0xD7. Returns -1 if
        /// there is none or the data cannot be read.
        /// </summary>
        public long FindJpegMarker(long from, long limit)
        {
            // Find keeps the whole one-byte needle before its limit, so limit - 1 leaves room for
            // the marker byte.
            for (long at = Find(from, limit - 1, MarkerPrefix); at >= 0; at = Find(at + 1, limit - 1, MarkerPrefix))
            {
                int marker = U8(at + 1);
                if (marker < 0)
                    return -1;
                if (marker != 0x00 && marker != 0xFF && (marker < 0xD0 || marker > 0xD7))
                    return at;
            }
            return -1;
        }

        /// <summary>
        /// Reads an EBML size: the count of leading zero bits in the first byte gives how many
        /// bytes follow, and the marker bit is dropped from the value. Example: 0x42 0x85 is 0x285.
        /// pos moves past the field; all value bits set ("unknown size") and failures give -1.
        /// </summary>
        public long EbmlSize(ref long pos)
        {
            int first = U8(pos);
            if (first <= 0)
                return -1;
            int width = 1;
            int mask = 0x80;
            while ((first & mask) == 0)
            {
                mask >>= 1;
                width++;
            }
            long value = first & (mask - 1);
            bool allOnes = value == mask - 1;
            for (int index = 1; index < width; index++)
            {
                int next = U8(pos + index);
                if (next < 0)
                    return -1;
                value = value << 8 | (uint)next;
                allOnes &= next == 0xFF;
            }
            pos += width;
            return allOnes ? -1 : value;
        }

        /// <summary>
        /// Reads a RAR5 variable-length integer: 7 bits a byte, lowest first, with the high bit
        /// set on every byte but the last. Example: 0x85 0x02 is 5 + (2 &lt;&lt; 7) = 261. pos
        /// moves past it; a failed read or more than 63 bits gives -1.
        /// </summary>
        public long VarInt(ref long pos)
        {
            long value = 0;
            for (int index = 0; index < 9; index++)
            {
                int next = U8(pos + index);
                if (next < 0)
                    return -1;
                value |= (long)(next & 0x7F) << (7 * index);
                if ((next & 0x80) == 0)
                {
                    pos += index + 1;
                    return value;
                }
            }
            return -1;
        }

        /// <summary>
        /// Makes sure the block that holds pos is loaded; blocks start at multiples of BlockBytes.
        /// A read error leaves the block empty, so every byte of it reads as failed.
        /// </summary>
        private bool Load(long pos)
        {
            if (pos >= blockStart && pos < blockStart + blockLength)
                return true;
            if (pos < 0 || pos >= length)
                return false;
            long start = pos - pos % BlockBytes;
            int wanted = (int)Math.Min(BlockBytes, length - start);
            int filled = 0;
            try
            {
                while (filled < wanted)
                {
                    int read = volume.ReadAt(start + filled, block, filled, wanted - filled);
                    if (read <= 0)
                        break;
                    filled += read;
                }
            }
            catch (IOException)
            {
                filled = 0;
            }
            blockStart = start;
            blockLength = filled;
            return pos < start + filled;
        }
    }
}
