/*
 * Finds files of known types by their content across a raw volume and lists each one as a
 * recoverable candidate. Carve walks the volume in 4 MiB blocks and tests every 512-byte boundary
 * with Identify. On a match it hands the kind to Measure, which calls a routine for that format.
 * Each routine walks the format's own structure through a VolumeReader and returns a CarveResult
 * with an extension, a length and whether that length is exact. An exact hit lets the scan jump
 * past the file, while an estimated hit stays open until the next hit trims it. Each hit becomes a
 * RecoveryCandidate whose single data run, counted in 512-byte units, points at the carved bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
//
// Recovery by file type.
//
// The records of deleted files may have been reused, and with them the names, sizes
// and locations. A file whose data is still on the disk can be found by its content,
// though: its beginning carries a signature, and most formats state where they end.
// So the volume is read start to finish, every place that looks like a file of a
// known type is measured, and what can be rebuilt is offered back.
//
// When a free-space map is given, only blocks that contain free space are read, and
// only starts that lie in free space are measured.
//
namespace NtfsRecovery
{
    /// <summary>
    /// Keeps no state between calls apart from constants and two read-only tables; everything a
    /// scan tracks lives in Carve's locals.
    /// </summary>
    internal static class FileCarver
    {
        /// <summary>
        /// Prefix of every carved item's relative path; items are placed under it in one subfolder
        /// per extension.
        /// </summary>
        public const string CarvedFolderName = "$Carved Files";

        /// <summary>
        /// Starts are tested and data runs counted in units of this size. Every candidate's
        /// ClusterSize is set to it, so each run's Lcn and Clusters are 512-byte sectors.
        /// </summary>
        private const int Sector = 512;
        /// <summary>
        /// Bytes asked for in each volume read. The closing log message about unreadable blocks
        /// assumes this 4 MiB size.
        /// </summary>
        private const int BlockSize = 4 * 1024 * 1024;
        /// <summary>
        /// Once this many hits are listed, the whole scan stops and the limit is logged.
        /// </summary>
        private const int MaxResults = 200000;
        /// <summary>
        /// The furthest, 256 MiB, that one exact hit can push the scan ahead. The GIF walk also
        /// uses it as its length ceiling.
        /// </summary>
        private const long MaxSkip = 256L << 20;
        /// <summary>
        /// Returns the number of candidates appended to output. Progress is reported in tenths of a
        /// percent (0 to 1000), and only when the value changes: at 2 GiB into an 8 GiB volume it
        /// reports 250. Only IOException from reading and measuring is absorbed. Cancellation is
        /// checked at the start of each block and surfaces as OperationCanceledException.
        /// </summary>
        public static int Carve(RawVolume volume, long volumeLength, IFreeSpaceMap freeSpace, HashSet<long> knownStarts,
            string volumePath, string root, List<RecoveryCandidate> output,
            Action<string> log, Action<int, int> progress, CancellationToken cancel)
        {
            NtfsRecoveryEngine.SafeLog(log, string.Format("Deep scan: searching {0} of {1} for known file types{2}.",
                NtfsRecoveryEngine.FormatBytes(volumeLength), root,
                freeSpace != null ? " (free space only)" : string.Empty));
            // Through the reader the format routines can read anywhere on the volume, including
            // past the current block, so a file that spans blocks is measured in one pass.
            VolumeReader reader = new VolumeReader(volume, volumeLength);
            byte[] block = new byte[BlockSize];
            // Volume offset up to which an exact hit already accounts for the bytes; no start
            // below it is tested.
            long coveredUntil = 0;
            int found = 0;
            int blocksFailed = 0;
            int lastPercent = -1;
            // The last estimated hit. It stays open so the next accepted hit can cut its size down
            // to the gap between the two starts.
            RecoveryCandidate pending = null;
            long pendingStart = 0;
            long pendingEstimate = 0;
            // pos always advances by a full block, so only the last block can be partial.
            for (long pos = 0; pos < volumeLength; pos += BlockSize)
            {
                cancel.ThrowIfCancellationRequested();
                // The final block may be short. It is cut down to whole sectors, and a tail of
                // less than 512 bytes ends the loop. Example: 1,000 bytes left gives 1,000 - 488 =
                // 512.
                int length = (int)Math.Min(BlockSize, volumeLength - pos);
                length -= length % Sector;
                if (length <= 0)
                {
                    break;
                }
                int percent = (int)(pos * 1000L / volumeLength);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    NtfsRecoveryEngine.SafeProgress(progress, percent, 1000);
                }

                // Blocks already covered by a found file, or without any free space, need no reading at all.
                if (pos + length <= coveredUntil || freeSpace != null && !HasFreeSpace(freeSpace, pos, length))
                {
                    continue;
                }
                int read;
                try
                {
                    // ReadAt may return fewer bytes than asked; the inner loop tests only whole
                    // sectors within what was actually read.
                    read = volume.ReadAt(pos, block, 0, length);
                }
                catch (IOException)
                {
                    // A failed read skips the whole block. Failures are counted and reported once,
                    // after the loop.
                    blocksFailed++;
                    continue;
                }
                for (int at = 0; at + Sector <= read; at += Sector)
                {
                    long offset = pos + at;
                    // Starts inside a file already measured exactly are passed over, including
                    // starts in later blocks.
                    if (offset < coveredUntil)
                    {
                        continue;
                    }
                    // Identify reads at most 8 bytes from at. Those bytes always lie within the
                    // read data, because at + 512 <= read.
                    string kind = Identify(block, at);
                    // A start is measured only if it has a known signature, is not in knownStarts
                    // and, when a map is given, is itself free. The block test above only needed
                    // some free space somewhere in the block.
                    if (kind == null || knownStarts.Contains(offset)
                        || freeSpace != null && !freeSpace.IsFree(offset))
                    {
                        continue;
                    }
                    CarveResult result;
                    try
                    {
                        // Measure may read far beyond this block. An IOException while measuring
                        // simply drops the hit.
                        result = Measure(kind, reader, offset);
                    }
                    catch (IOException)
                    {
                        result = null;
                    }
                    // remaining serves two purposes: it rejects exact sizes too large for the
                    // volume and it caps estimates.
                    long remaining = volumeLength - offset;
                    // Hits shorter than 16 bytes are dropped, and so are exact sizes that run past
                    // the volume end. An estimate that runs past the end is kept and clamped
                    // below.
                    if (result == null || result.Length < 16 || result.Exact && result.Length > remaining)
                    {
                        continue;
                    }
                    // Accepting a new hit closes the open estimate. Its size becomes the smaller
                    // of its estimate and the distance to this start. Example: a 64 MiB estimate
                    // at 1 MiB followed by a hit at 3 MiB is cut to 2 MiB.
                    if (pending != null)
                    {
                        FinishEstimate(pending, Math.Min(pendingEstimate, offset - pendingStart));
                        pending = null;
                    }
                    long size = Math.Min(result.Length, remaining);
                    RecoveryCandidate candidate = NewCandidate(offset, size, result, volumePath, root);
                    output.Add(candidate);
                    found++;
                    if (result.Exact)
                    {
                        // An exact hit moves coveredUntil to the file end rounded up to a whole
                        // sector, but never more than 256 MiB ahead, so a huge stated size cannot
                        // hide the rest of the volume. Example: 1,000 bytes at offset 4,096 gives
                        // (1000 + 511) / 512 = 2 sectors, so coveredUntil becomes 5,120.
                        long skip = Math.Min(size, MaxSkip);
                        coveredUntil = offset + ((skip + Sector - 1) / Sector) * Sector;
                    }
                    else
                    {
                        // An estimated hit does not move coveredUntil. The scan keeps testing
                        // inside it, so the next real start can trim it.
                        pending = candidate;
                        pendingStart = offset;
                        pendingEstimate = size;
                    }
                    if (found >= MaxResults)
                    {
                        NtfsRecoveryEngine.SafeLog(log, string.Format(
                            "Deep scan stopped after {0:N0} files (limit).", MaxResults));
                        // Setting pos to the end also stops the outer loop once the inner loop
                        // breaks.
                        pos = volumeLength;
                        break;
                    }
                }
            }
            // An estimate still open at the end keeps its full size, which was already clamped to
            // the volume end when it was created.
            if (pending != null)
            {
                FinishEstimate(pending, pendingEstimate);
            }
            if (blocksFailed > 0)
            {
                NtfsRecoveryEngine.SafeLog(log, string.Format(
                    "Deep scan: {0} unreadable 4 MB block(s) skipped (bad sectors).", blocksFailed));
            }
            // Progress is always reported as complete at the end, even when the scan stopped at
            // the limit.
            NtfsRecoveryEngine.SafeProgress(progress, 1000, 1000);
            return found;
        }
        /// <summary>
        /// Probes one offset every 512 bytes, the smallest cluster, from position and returns true
        /// at the first free one. A 4 MiB block takes up to 8,192 calls.
        /// </summary>
        private static bool HasFreeSpace(IFreeSpaceMap freeSpace, long position, int length)
        {
            for (long step = 0; step < length; step += Sector)
            {
                if (freeSpace.IsFree(position + step))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The name combines the extension with the start sector as ten digits. Example: a jpg at
        /// byte 1,048,576 starts at sector 2,048 and becomes jpg-0000002048.jpg under $Carved
        /// Files\jpg\. OriginalPath is root and the relative path joined directly.
        /// </summary>
        private static RecoveryCandidate NewCandidate(long offset, long size, CarveResult hit, string volumePath, string root)
        {
            long sector = offset / Sector;
            string name = string.Format("{0}-{1:D10}.{0}", hit.Extension, sector);
            string relative = CarvedFolderName + "\\" + hit.Extension + "\\" + name;
            RecoveryCandidate candidate = new RecoveryCandidate();
            candidate.OriginalPath = root + relative;
            candidate.RelativePath = relative;
            // No file record stands behind a carved item, so the record number is zero and the
            // modified time is DateTime.MinValue.
            candidate.RecordNumber = 0;
            candidate.VolumePath = volumePath;
            // A ClusterSize of 512 makes the run that SetLength builds address sectors directly.
            candidate.ClusterSize = Sector;
            candidate.Storage = "Carved (content)";
            candidate.Source = "Deep scan";
            candidate.Modified = DateTime.MinValue;
            candidate.CanRecover = true;
            candidate.DataRuns = new List<DataRun>();
            SetLength(candidate, offset, size);
            // Condition and Status tell exact sizes apart from estimated ones.
            candidate.Condition = hit.Exact ? "Good" : "Estimated";
            candidate.Status = hit.Exact
                ? "Found by content (original name unknown)"
                : "Found by content; size estimated, may include extra data";
            return candidate;
        }
        /// <summary>
        /// Rewrites an open estimate once its bound is known. The start offset is recovered as the
        /// single run's Lcn times 512. The size never falls below one sector, so a hit at the very
        /// next sector still leaves 512 bytes.
        /// </summary>
        private static void FinishEstimate(RecoveryCandidate candidate, long size)
        {
            SetLength(candidate, candidate.DataRuns[0].Lcn * Sector, Math.Max(Sector, size));
        }
        /// <summary>
        /// Replaces all runs with one contiguous run that starts at offset / 512 and covers size
        /// rounded up to whole sectors. Example: 1,000 bytes gives 2 clusters, while Size and
        /// DataSize stay 1,000.
        /// </summary>
        private static void SetLength(RecoveryCandidate candidate, long offset, long size)
        {
            candidate.Size = size;
            candidate.DataSize = size;
            candidate.SizeText = NtfsRecoveryEngine.FormatBytes(size);
            candidate.DataRuns.Clear();
            DataRun run = new DataRun();
            run.StartVcn = 0;
            run.Lcn = offset / Sector;
            run.Clusters = (size + Sector - 1) / Sector;
            candidate.DataRuns.Add(run);
        }
        /// <summary>
        /// Returns the kind name for the signature at b[o], or null. It switches on the first byte
        /// and then compares up to seven more, so bytes up to o + 7 must exist. The result is only
        /// a guess: Measure must still confirm it by walking the format.
        /// </summary>
        internal static string Identify(byte[] b, int o)
        {
            switch (b[o])
            {
                case 0xFF:
                    // Only genuine JPEGs: other streams (MPEG audio included) start with an
                    // FF byte too, so the segment kind has to be checked as well.
                    return b[o + 1] == 0xD8 && b[o + 2] == 0xFF && b[o + 3] >= 0xC0 ? "jpg" : null;
                case 0x89:
                    return b[o + 1] == 0x50 && b[o + 2] == 0x4E && b[o + 3] == 0x47 && b[o + 4] == 0x0D && b[o + 5] == 0x0A
                        ? "png" : null;
                case 0x47:
                    return b[o + 1] == 0x49 && b[o + 2] == 0x46 && b[o + 3] == 0x38
                        && (b[o + 4] == 0x37 || b[o + 4] == 0x39) && b[o + 5] == 0x61 ? "gif" : null;
                case 0x50:
                    return b[o + 1] == 0x4B && b[o + 2] == 0x03 && b[o + 3] == 0x04 ? "zip" : null;
                // Two kinds share this first byte. The four-byte riff check is tried first, then
                // the six-byte rar check.
                case 0x52:
                    return b[o + 1] == 0x49 && b[o + 2] == 0x46 && b[o + 3] == 0x46 ? "riff"
                         : b[o + 1] == 0x61 && b[o + 2] == 0x72 && b[o + 3] == 0x21
                            && b[o + 4] == 0x1A && b[o + 5] == 0x07 ? "rar" : null;
                case 0x53:
                    return Matches(b, o, "SQLite format 3\0") ? "sqlite" : null;
                // Two kinds share this first byte. mp3 requires a fourth byte from 2 to 4. tiff
                // accepts three follow-up variants, and Tiff later picks a raw-format extension
                // from these same header bytes.
                case 0x49:
                    return b[o + 1] == 0x44 && b[o + 2] == 0x33 && b[o + 3] >= 0x02 && b[o + 3] <= 0x04 ? "mp3"
                         : b[o + 1] == 0x49 && (b[o + 2] == 0x2A && b[o + 3] == 0x00
                            || b[o + 2] == 0x52 && (b[o + 3] == 0x4F || b[o + 3] == 0x53)
                            || b[o + 2] == 0x55 && b[o + 3] == 0x00) ? "tiff" : null;
                // tiff here is the other byte order. mid needs the whole four-character text. pe
                // checks only the second byte and leaves Pe to verify the header that the file
                // points to.
                case 0x4D:
                    return b[o + 1] == 0x4D && b[o + 2] == 0x00 && b[o + 3] == 0x2A ? "tiff"
                         : b[o + 1] == 0x54 && Matches(b, o, "MThd") ? "mid"
                         : b[o + 1] == 0x5A ? "pe" : null;
                case 0x4F:
                    return b[o + 1] == 0x67 && b[o + 2] == 0x67 && b[o + 3] == 0x53 && b[o + 4] == 0x00 ? "ogg" : null;
                case 0x66:
                    return b[o + 1] == 0x4C && b[o + 2] == 0x61 && b[o + 3] == 0x43 ? "flac" : null;
                case 0x46:
                    return b[o + 1] == 0x4C && b[o + 2] == 0x56 && b[o + 3] == 0x01 ? "flv" : null;
                case 0xD0:
                    return b[o + 1] == 0xCF && b[o + 2] == 0x11 && b[o + 3] == 0xE0 && b[o + 4] == 0xA1
                        && b[o + 5] == 0xB1 && b[o + 6] == 0x1A && b[o + 7] == 0xE1 ? "ole" : null;
                // Cases written as character literals are those whose signatures are text.
                case (byte)'{':
                    return Matches(b, o, "{\\rtf1") ? "rtf" : null;
                case (byte)'B':
                    return b[o + 1] == 0x4D ? "bmp" : null;
                case 0x25:
                    return b[o + 1] == 0x50 && b[o + 2] == 0x44 && b[o + 3] == 0x46 && b[o + 4] == 0x2D ? "pdf" : null;
                case 0x37:
                    return b[o + 1] == 0x7A && b[o + 2] == 0xBC && b[o + 3] == 0xAF && b[o + 4] == 0x27 && b[o + 5] == 0x1C ? "7z" : null;
                case 0x1A:
                    return b[o + 1] == 0x45 && b[o + 2] == 0xDF && b[o + 3] == 0xA3 ? "mkv" : null;
                case 0x30:
                    return b[o + 1] == 0x26 && b[o + 2] == 0xB2 && b[o + 3] == 0x75
                        && b[o + 4] == 0x8E && b[o + 5] == 0x66 && b[o + 6] == 0xCF && b[o + 7] == 0x11 ? "wmv" : null;
                case 0x38:
                    return b[o + 1] == 0x42 && b[o + 2] == 0x50 && b[o + 3] == 0x53 && b[o + 4] == 0x00
                        && (b[o + 5] == 0x01 || b[o + 5] == 0x02) ? "psd" : null;
                // The ISO media check looks at bytes 4 to 7, so it sits in the default case. It
                // also requires byte 0 to be zero, and zero is not a case label, so such starts
                // always reach it.
                default:
                    return b[o + 4] == 0x66 && b[o + 5] == 0x74 && b[o + 6] == 0x79 && b[o + 7] == 0x70
                        && b[o] == 0x00 && b[o + 1] == 0x00 ? "bmff" : null;
            }
        }
        /// <summary>
        /// Compares each character of text, cast to a byte, with the bytes from o. An embedded null
        /// character requires a zero byte at that spot.
        /// </summary>
        private static bool Matches(byte[] b, int o, string text)
        {
            for (int index = 0; index < text.Length; index++)
            {
                if (b[o + index] != (byte)text[index])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Maps a kind from Identify to its measuring routine. psd and rtf are not walked and get
        /// fixed estimates of 300 MiB and 20 MiB, which Carve trims if another hit follows. An
        /// unknown kind gives null.
        /// </summary>
        internal static CarveResult Measure(string kind, VolumeReader r, long s)
        {
            switch (kind)
            {
                case "jpg": return Jpeg(r, s);
                case "png": return Png(r, s);
                case "gif": return Gif(r, s);
                case "bmp": return Bmp(r, s);
                case "pdf": return Pdf(r, s);
                case "zip": return Zip(r, s);
                case "riff": return Riff(r, s);
                case "rar": return Rar(r, s);
                case "sqlite": return Sqlite(r, s);
                case "7z": return SevenZip(r, s);
                case "mp3": return Mp3(r, s);
                case "tiff": return Tiff(r, s);
                case "mid": return Midi(r, s);
                case "pe": return Pe(r, s);
                case "ogg": return Ogg(r, s);
                case "flac": return Flac(r, s);
                case "mkv": return Matroska(r, s);
                case "flv": return Flv(r, s);
                case "wmv": return Asf(r, s);
                case "ole": return Ole(r, s);
                case "psd": return CarveResult.Estimate("psd", 300L << 20);
                case "rtf": return CarveResult.Estimate("rtf", 20L << 20);
                case "bmff": return IsoMedia(r, s);
            }
            return null;
        }
        /// <summary>
        /// Walks the marker segments from just after the start marker, for up to 128 MiB. A
        /// segment's big-endian length counts its own two bytes, so the next marker is at position
        /// + 2 + length. Example: a segment of length 16 at s + 2 leads to s + 20. The size is
        /// exact only when the end marker comes after both a frame marker and a scan.
        /// </summary>
        private static CarveResult Jpeg(VolumeReader r, long s)
        {
            long position = s + 2;
            bool scanned = false;
            bool frame = false;
            while (position - s < 128L << 20)
            {
                // A byte other than 0xFF where a marker is due rejects the stream.
                if (r.U8(position) != 0xFF)
                {
                    return null;
                }
                // Extra 0xFF fill bytes before a marker code are skipped.
                while (r.U8(position + 1) == 0xFF)
                {
                    position++;
                }
                int marker = r.U8(position + 1);
                // The checks treat a negative read result as a failed read.
                if (marker < 0)
                {
                    return null;
                }
                if (marker == 0xD9)
                {
                    return scanned && frame ? CarveResult.ExactSize("jpg", position + 2 - s) : null;
                }
                if (marker == 0x00 || marker == 0xD8)
                {
                    return null;
                }
                // These markers carry no length field and take two bytes.
                if (marker >= 0xD0 && marker <= 0xD7 || marker == 0x01)
                {
                    position += 2;
                    continue;
                }
                int length = r.U16BE(position + 2);
                if (length < 2)
                {
                    return null;
                }
                // These marker codes set frame; 0xC4, 0xC8 and 0xCC are not among them.
                if (marker >= 0xC0 && marker <= 0xC3 || (marker >= 0xC5 && marker <= 0xC7)
                    || (marker >= 0xC9 && marker <= 0xCB) || (marker >= 0xCD && marker <= 0xCF))
                {
                    frame = true;
                }
                position += 2 + length;
                // The scan header is skipped first, and FindJpegMarker then searches on from its
                // end.
                if (marker == 0xDA)
                {
                    scanned = true;
                    // Entropy-coded data: find the next marker directly.
                    position = r.FindJpegMarker(position, s + (128L << 20));
                    if (position < 0)
                    {
                        return null;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Walks the chunks from just past the 8-byte signature. Each chunk takes 12 bytes plus its
        /// data length. The first chunk must be IHDR, and the file ends right after IEND. Example:
        /// an IHDR of length 13 moves position from s + 8 to s + 33.
        /// </summary>
        private static CarveResult Png(VolumeReader r, long s)
        {
            long position = s + 8;
            bool first = true;
            for (int count = 0; count < 1000000; count++)
            {
                long length = r.U32BE(position);
                string type = r.Ascii(position + 4, 4);
                // A chunk type must be four ASCII letters. Anything else, or a negative length
                // from a failed read, ends the walk with null.
                if (length < 0 || length > 0x7FFFFFFFL || !IsLetters(type))
                {
                    return null;
                }
                if (first && type != "IHDR")
                {
                    return null;
                }
                first = false;
                position += 12 + length;
                if (type == "IEND")
                {
                    return CarveResult.ExactSize("png", position - s);
                }
                // Files over 512 MiB are refused.
                if (position - s > 512L << 20)
                {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Skips the 13 bytes of header and screen descriptor and any global colour table. It then
        /// walks the blocks until the byte 0x3B, which ends the file one byte later. Extension
        /// blocks and image blocks both end in sub-block chains. The walk stops at 1,000,000 blocks
        /// or at MaxSkip.
        /// </summary>
        private static CarveResult Gif(VolumeReader r, long s)
        {
            int packed = r.U8(s + 10);
            if (packed < 0)
            {
                return null;
            }
            long position = s + 13;
            if ((packed & 0x80) != 0)
            {
                // The table holds 2^(n+1) three-byte entries, where n is the low three bits.
                // Example: n = 7 gives 3 * 256 = 768 bytes.
                position += 3 * (1 << ((packed & 7) + 1));
            }
            for (int count = 0; count < 1000000 && position - s < MaxSkip; count++)
            {
                int tag = r.U8(position);
                if (tag == 0x3B)
                {
                    return CarveResult.ExactSize("gif", position + 1 - s);
                }
                if (tag == 0x21)
                {
                    // An extension is an introducer byte and a label byte, followed by sub-blocks.
                    position = SkipSubBlocks(r, position + 2);
                }
                else if (tag == 0x2C)
                {
                    // The flags byte is the last of the 10-byte image descriptor. After the
                    // descriptor and any local table, one more byte comes before the sub-blocks,
                    // hence position + 1.
                    int descriptor = r.U8(position + 9);
                    if (descriptor < 0)
                    {
                        return null;
                    }
                    position += 10;
                    if ((descriptor & 0x80) != 0)
                    {
                        position += 3 * (1 << ((descriptor & 7) + 1));
                    }
                    position = SkipSubBlocks(r, position + 1);
                }
                else
                {
                    return null;
                }
                if (position < 0)
                {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Follows a chain of length-prefixed sub-blocks and returns the offset just after the
        /// zero-length terminator. It returns -1 on a failed read or after ten million blocks.
        /// Example: lengths 3 and then 0 starting at pos give pos + 5.
        /// </summary>
        private static long SkipSubBlocks(VolumeReader r, long pos)
        {
            for (int count = 0; count < 10000000; count++)
            {
                int sub = r.U8(pos);
                if (sub < 0)
                {
                    return -1;
                }
                pos++;
                if (sub == 0)
                {
                    return pos;
                }
                pos += sub;
            }
            return -1;
        }
        /// <summary>
        /// Takes the file size straight from the header at offset 2, after these checks: the
        /// reserved field is zero, the header length is one of the listed values, pixel data starts
        /// after both headers and before the stated end, the size is at most 512 MiB, and the width
        /// is 1 to 65535.
        /// </summary>
        private static CarveResult Bmp(VolumeReader r, long s)
        {
            long size = r.U32LE(s + 2);
            long reserved = r.U32LE(s + 6);
            long offset = r.U32LE(s + 10);
            long header = r.U32LE(s + 14);
            // The 12-byte core header holds a 16-bit width at offset 18; the longer headers hold a
            // signed 32-bit width there.
            long width = header == 12 ? r.U16LE(s + 18) : r.I32LE(s + 18);
            bool known = header == 12 || header == 40 || header == 52 || header == 56 || header == 64 || header == 108 || header == 124;
            if (reserved != 0 || !known || offset < 14 + header || size <= offset || size > 512L << 20
                || width <= 0 || width > 65535)
            {
                return null;
            }
            return CarveResult.ExactSize("bmp", size);
        }
        /// <summary>
        /// Walks the image file directories breadth first from the first one, visiting at most 64
        /// distinct directories. The size is the furthest byte any of them accounts for: directory
        /// bodies, out-of-line values, image data from the offset and length tags, and the
        /// JPEG thumbnail's offset and length. All offsets are relative to s. The extension is then
        /// chosen from header bytes, a marker tag or the maker text.
        /// </summary>
        private static CarveResult Tiff(VolumeReader r, long s)
        {
            bool little = r.U8(s) == 0x49;
            string order = r.Ascii(s, 4);
            long first = little ? r.U32LE(s + 4) : r.U32BE(s + 4);
            // The first directory must lie past the 8-byte header and within 64 MiB.
            if (first < 8 || first > 64L << 20)
            {
                return null;
            }
            long extent = 8;
            bool data = false;
            bool dng = false;
            string make = string.Empty;
            Queue<long> pending = new Queue<long>();
            HashSet<long> visited = new HashSet<long>();
            pending.Enqueue(first);
            while (pending.Count > 0 && visited.Count < 64)
            {
                long position = pending.Dequeue();
                // visited stops loops where directories point back at each other.
                if (!visited.Add(position))
                {
                    continue;
                }
                int tags = little ? r.U16LE(s + position) : r.U16BE(s + position);
                // A bad entry count rejects the file only in the first directory; a bad later
                // directory is just skipped.
                if (tags <= 0 || tags > 1000)
                {
                    if (visited.Count == 1)
                    {
                        return null;
                    }
                    continue;
                }
                // A directory spans 2 bytes of count, 12 bytes per entry and 4 bytes for the next
                // pointer. Example: 10 entries at offset 8 reach 8 + 2 + 120 + 4 = 134.
                extent = Math.Max(extent, position + 2 + tags * 12L + 4);
                long[] offsets = null;
                long[] lengths = null;
                long jpegOffset = -1;
                long jpegLength = -1;
                for (int index = 0; index < tags; index++)
                {
                    long entry = s + position + 2 + index * 12;
                    int tag = little ? r.U16LE(entry) : r.U16BE(entry);
                    int type = little ? r.U16LE(entry + 2) : r.U16BE(entry + 2);
                    long count = little ? r.U32LE(entry + 4) : r.U32BE(entry + 4);
                    int size = TiffTypeSize(type);
                    // An entry of unknown type or with a count over 16,777,216 is ignored rather
                    // than rejecting the file.
                    if (size == 0 || count < 0 || count > 16777216)
                    {
                        continue;
                    }
                    long byteLength = count * size;
                    long raw = little ? r.U32LE(entry + 8) : r.U32BE(entry + 8);
                    // Values of four bytes or less live inside the entry itself; the rest are in the data.
                    long atOffset = byteLength <= 4 ? entry + 8 - s : raw;
                    // Only values stored outside the entry widen the extent.
                    if (byteLength > 4)
                    {
                        extent = Math.Max(extent, atOffset + byteLength);
                    }
                    switch (tag)
                    {
                        case 0x010F:
                            // The maker text is upper-cased so the prefix tests below ignore case.
                            // At most 32 bytes are read.
                            make = r.Ascii(s + atOffset, (int)Math.Min(byteLength, 32)).ToUpperInvariant();
                            break;
                        case 0x0111:
                        case 0x0144:
                            offsets = ReadTiffValues(r, s + atOffset, count, type, little);
                            break;
                        case 0x0117:
                        case 0x0145:
                            lengths = ReadTiffValues(r, s + atOffset, count, type, little);
                            break;
                        case 0x0201:
                            jpegOffset = raw;
                            break;
                        case 0x0202:
                            jpegLength = raw;
                            break;
                        // Pointers to further directories: sub-IFDs, EXIF and GPS.
                        case 0x014A:
                        case 0x8769:
                        case 0x8825:
                            // At most 16 pointers are followed per entry. Values below 8 are
                            // dropped.
                            long[] values = ReadTiffValues(r, s + atOffset, Math.Min(count, 16), type, little);
                            if (values == null) { continue; }
                            foreach (long value in values)
                            {
                                if (value >= 8)
                                {
                                    pending.Enqueue(value);
                                }
                            }
                            break;
                        case 0xC612:
                            dng = true;
                            break;
                    }
                }
                // Offsets and lengths are paired by index, and extra items in the longer array are
                // ignored. Any nonzero length marks the file as having data; without data the
                // result is null.
                if (offsets != null && lengths != null)
                {
                    int joined = Math.Min(offsets.Length, lengths.Length);
                    for (int index = 0; index < joined; index++)
                    {
                        extent = Math.Max(extent, offsets[index] + lengths[index]);
                        data = data || lengths[index] > 0;
                    }
                }
                // These two values are added together, as an offset plus a length.
                if (jpegOffset > 0 && jpegLength > 0)
                {
                    extent = Math.Max(extent, jpegOffset + jpegLength);
                    data = true;
                }
                // The next-directory pointer follows the last entry. Zero, values below 8 and
                // values of 2 GiB or more are not followed.
                long next = little ? r.U32LE(s + position + 2 + tags * 12) : r.U32BE(s + position + 2 + tags * 12);
                if (next >= 8 && next < 0x80000000L)
                {
                    pending.Enqueue(next);
                }
            }
            // Extents beyond 2 GiB are rejected too.
            if (!data || extent > 0x80000000L)
            {
                return null;
            }
            // The order matters: header-byte tests come first, then the marker tag, then the maker
            // prefixes. A file that matches none of them stays tif.
            string extension = "tif";
            if (order == "IIRO" || order == "IIRS")
            {
                extension = "orf";
            }
            else if (order == "IIU\0")
            {
                extension = "rw2";
            }
            else if (r.U8(s + 8) == 'C' && r.U8(s + 9) == 'R')
            {
                extension = "cr2";
            }
            else if (dng)
            {
                extension = "dng";
            }
            else if (make.StartsWith("NIKON"))
            {
                extension = "nef";
            }
            else if (make.StartsWith("SONY"))
            {
                extension = "arw";
            }
            else if (make.StartsWith("PENTAX") || make.StartsWith("RICOH"))
            {
                extension = "pef";
            }
            else if (make.StartsWith("SAMSUNG"))
            {
                extension = "srw";
            }
            else if (make.StartsWith("CANON"))
            {
                extension = "cr2";
            }
            return CarveResult.ExactSize(extension, extent);
        }
        /// <summary>
        /// Byte width of one value of each field type. Unknown types give 0, which makes the caller
        /// skip the entry.
        /// </summary>
        private static int TiffTypeSize(int type)
        {
            switch (type)
            {
                case 1: case 2: case 6: case 7: return 1;
                case 3: case 8: return 2;
                case 4: case 9: case 11: case 13: return 4;
                case 5: case 10: case 12: return 8;
                default: return 0;
            }
        }
        /// <summary>
        /// Offsets and lengths are read as unsigned: a length with the top bit set is a
        /// huge count, not a sign, and truncating to signed bytes fakes a valid size.
        /// </summary>
        private static long[] ReadTiffValues(VolumeReader r, long at, long count, int type, bool little)
        {
            // Only types 3, 4 and 13 are read, as 16-bit or 32-bit values; counts over 200,000
            // also return null.
            if (count <= 0 || count > 200000 || (type != 3 && type != 4 && type != 13))
            {
                return null;
            }
            long[] values = new long[count];
            for (long index = 0; index < count; index++)
            {
                values[index] = type == 3 ? (little ? r.U16LE(at + index * 2) : r.U16BE(at + index * 2))
                                          : (little ? r.U32LE(at + index * 4) : r.U32BE(at + index * 4));
            }
            return values;
        }
        /// <summary>
        /// Searches up to 1 GiB ahead for each end-of-file marker. After a marker it skips up to
        /// four CR, LF or space bytes. If a digit, 'x' or '%' comes next, the search resumes there,
        /// so the last marker of a chain of appended sections sets the end. Otherwise the marker
        /// and the skipped whitespace end the file.
        /// </summary>
        private static CarveResult Pdf(VolumeReader r, long s)
        {
            byte[] marker = Encoding.ASCII.GetBytes("%%EOF");
            long position = s + 8;
            long end = -1;
            while (true)
            {
                long found = r.Find(position, s + (1L << 30), marker);
                if (found < 0)
                {
                    break;
                }
                // end first covers the five marker bytes; the skipped whitespace is then added to
                // it.
                end = found + 5;
                // A document keeps being appended to: follow every revision.
                long probe = end;
                while (probe - end < 4 && (r.U8(probe) == 13 || r.U8(probe) == 10 || r.U8(probe) == ' '))
                {
                    probe++;
                }
                end = probe;
                int next = r.U8(probe);
                if (next < '0' || next > '9')
                {
                    if (next != 'x' && next != '%')
                    {
                        break;
                    }
                }
                position = probe;
            }
            // No EOF marker within a gigabyte does not mean no document.
            return end > 0 ? CarveResult.ExactSize("pdf", end - s) : CarveResult.Estimate("pdf", 64L << 20);
        }
        /// <summary>
        /// Walks the archive's records in file order from s: local headers with their data, central
        /// directory entries and the ZIP64 records. It stops at the end record, whose 22 bytes plus
        /// comment end the file. An entry whose size is not in its local header switches to
        /// searching for the end record instead. Names from the central directory and the first
        /// entry's mimetype feed ZipExtension.
        /// </summary>
        private static CarveResult Zip(VolumeReader r, long s)
        {
            List<string> names = new List<string>();
            string mimeType = null;
            long position = s;
            bool streamed = false;
            for (int files = 0; files < 500000; files++)
            {
                long head = r.U32LE(position);
                // A local header is 30 bytes, followed by the name, the extra field and the
                // compressed data. Example: a 9-byte name, no extra field and 100 compressed bytes
                // advance position by 139.
                if (head == 0x04034B50)
                {
                    int flags = r.U16LE(position + 6);
                    long compressed = r.U32LE(position + 18);
                    int nameLength = r.U16LE(position + 26);
                    int extraLength = r.U16LE(position + 28);
                    if (nameLength < 0 || extraLength < 0 || compressed < 0)
                    {
                        return null;
                    }
                    if (files == 0)
                    {
                        // Only the first entry is checked for the mimetype, and its content is
                        // read only when it is under 100 bytes.
                        string first = r.Ascii(position + 30, Math.Min(nameLength, 64));
                        if (first == "mimetype" && compressed > 0 && compressed < 100)
                        {
                            mimeType = r.Ascii(position + 30 + nameLength + extraLength, (int)compressed);
                        }
                    }
                    // With flag bit 8 set, or with a size field of 0xFFFFFFFF, the local chain
                    // cannot be followed, so the end record is searched for instead.
                    if ((flags & 8) != 0 || compressed == 0xFFFFFFFFL)
                    {
                        streamed = true;
                        break;
                    }
                    position += 30 + nameLength + extraLength + compressed;
                }
                else if (head == 0x02014B50)
                {
                    int nameLength = r.U16LE(position + 28);
                    int extraLength = r.U16LE(position + 30);
                    int commentLength = r.U16LE(position + 32);
                    if (nameLength < 0 || extraLength < 0 || commentLength < 0)
                    {
                        return null;
                    }
                    if (names.Count < 4000)
                    {
                        names.Add(r.Ascii(position + 46, Math.Min(nameLength, 128)));
                    }
                    position += 46 + nameLength + extraLength + commentLength;
                }
                else if (head == 0x06064B50)
                {
                    // This record's 64-bit size field counts the bytes after its first 12.
                    position += 12 + (long)r.U64LE(position + 4);
                }
                else if (head == 0x07064B50)
                {
                    position += 20;
                }
                else if (head == 0x05054B50)
                {
                    // The central directory's digital signature: 6 bytes and its stated data size.
                    position += 6 + r.U16LE(position + 4);
                }
                else if (head == 0x06054B50)
                {
                    int commentLength = r.U16LE(position + 20);
                    // Math.Max keeps a failed comment-length read, which comes back negative, from
                    // shortening the size.
                    return CarveResult.ExactSize(ZipExtension(names, mimeType), position + 22 + Math.Max(0, commentLength) - s);
                }
                else
                {
                    // An unknown record right at s means there is no zip. Later in the chain it is
                    // treated like a streamed entry, and the end record is searched for.
                    if (files == 0)
                    {
                        return null;
                    }
                    streamed = true;
                    break;
                }
                // Archives over 4 GiB are refused.
                if (position - s > (4L << 30))
                {
                    return null;
                }
            }
            if (!streamed)
            {
                return null;
            }
            // Streamed archives have no local sizes: the end-of-archive record is the anchor.
            byte[] needle = { 0x50, 0x4B, 0x05, 0x06 };
            // A candidate end record is accepted only when the directory it describes ends exactly
            // where the record starts, counted from s. Example: a directory offset of 5,000 with
            // length 300 needs the record at s + 5,300. Otherwise the search resumes four bytes
            // later, up to 64 times.
            long from = position;
            for (int tries = 0; tries < 64; tries++)
            {
                long eocd = r.Find(from, s + (4L << 30), needle);
                if (eocd < 0)
                {
                    return null;
                }
                long directoryLength = r.U32LE(eocd + 12);
                long directoryOffset = r.U32LE(eocd + 16);
                if (directoryOffset + directoryLength == eocd - s)
                {
                    long entry = s + directoryOffset;
                    // The described directory is walked to collect names for choosing the
                    // extension.
                    for (int count = 0; count < 4000 && r.U32LE(entry) == 0x02014B50; count++)
                    {
                        int nameLength = r.U16LE(entry + 28);
                        names.Add(r.Ascii(entry + 46, Math.Min(nameLength, 128)));
                        entry += 46 + nameLength + r.U16LE(entry + 30) + r.U16LE(entry + 32);
                    }
                    int commentLength = r.U16LE(eocd + 20);
                    return CarveResult.ExactSize(ZipExtension(names, mimeType), eocd + 22 + commentLength - s);
                }
                from = eocd + 4;
            }
            return null;
        }
        /// <summary>
        /// Picks the extension in this order: the mimetype text, then an Android manifest anywhere,
        /// then office folders when a content-types entry is present, then a Java manifest, else
        /// zip. The first loop must finish before any folder is tested, because the content-types
        /// entry may come after the folders.
        /// </summary>
        private static string ZipExtension(List<string> names, string mimeType)
        {
            if (mimeType != null)
            {
                if (mimeType.Contains("opendocument.text")) { return "odt"; }
                if (mimeType.Contains("opendocument.spreadsheet")) { return "ods"; }
                if (mimeType.Contains("opendocument.presentation")) { return "odp"; }
                if (mimeType.Contains("epub")) { return "epub"; }
            }
            bool contentTypes = false;
            foreach (string name in names)
            {
                if (name == "[Content_Types].xml") { contentTypes = true; }
                if (name == "AndroidManifest.xml") { return "apk"; }
            }
            foreach (string name in names)
            {
                if (contentTypes && name.StartsWith("word/")) { return "docx"; }
                if (contentTypes && name.StartsWith("xl/")) { return "xlsx"; }
                if (contentTypes && name.StartsWith("ppt/")) { return "pptx"; }
                if (name == "META-INF/MANIFEST.MF") { return "jar"; }
            }
            return "zip";
        }
        /// <summary>
        /// Handles two header layouts, told apart by the bytes that follow the first six.
        /// </summary>
        private static CarveResult Rar(VolumeReader r, long s)
        {
            // RAR 4.x: a chain of blocks up to the end-of-archive block.
            if (r.U8(s + 6) == 0x00)
            {
                // A 4.x block has a 7-byte base header: 2 bytes, a type byte, 16-bit flags and a
                // 16-bit header size. With flag 0x8000 a 32-bit data size follows. A type-0x74
                // block with flag 0x0100 adds 32 high bits read at offset 32.
                long position = s + 7;
                for (int count = 0; count < 1000000; count++)
                {
                    int type = r.U8(position + 2);
                    int flags = r.U16LE(position + 3);
                    int size = r.U16LE(position + 5);
                    // A block that does not parse ends the archive where that block starts,
                    // provided at least two blocks parsed before it.
                    if (type < 0x72 || type > 0x7B || size < 7)
                    {
                        if (count < 2)
                        {
                            return null;
                        }
                        return CarveResult.ExactSize("rar", position - s);
                    }
                    long added = 0;
                    if ((flags & 0x8000) != 0)
                    {
                        added = r.U32LE(position + 7);
                        if (type == 0x74 && (flags & 0x0100) != 0)
                        {
                            added += r.U32LE(position + 32) << 32;
                        }
                    }
                    position += size + added;
                    if (type == 0x7B)
                    {
                        return CarveResult.ExactSize("rar", position - s);
                    }
                }
                return null;
            }
            // RAR 5.0: a chain of headers up to the end-of-archive header.
            if (r.U8(s + 6) == 0x01 && r.U8(s + 7) == 0x00)
            {
                // A 5.0 header starts with a 4-byte checksum, then a variable-length header size
                // counted from just after the size field, then the type and flags. Flag 1 adds an
                // extra-area size, which is read and discarded. Flag 2 adds a data size for data
                // that follows the header. Header type 5 ends the archive.
                long position = s + 8;
                for (int count = 0; count < 1000000; count++)
                {
                    long cursor = position + 4;
                    // VarInt moves cursor past each value it reads.
                    long headerSize = r.VarInt(ref cursor);
                    long valuesAt = cursor;
                    long headerType = r.VarInt(ref cursor);
                    long flags = r.VarInt(ref cursor);
                    if (headerSize <= 0 || headerSize > 2097152 || headerType < 1 || headerType > 5 || flags < 0)
                    {
                        return null;
                    }
                    if ((flags & 0x0001) != 0)
                    {
                        r.VarInt(ref cursor);
                    }
                    long dataSize = (flags & 0x0002) != 0 ? r.VarInt(ref cursor) : 0;
                    if (dataSize < 0)
                    {
                        return null;
                    }
                    position = valuesAt + headerSize + dataSize;
                    if (headerType == 5)
                    {
                        return CarveResult.ExactSize("rar", position - s);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// The start header gives the offset and size of the closing header, with the offset
        /// counted from the end of the 32-byte start header. Example: offset 1,000 and size 100
        /// give 32 + 1,000 + 100 = 1,132 bytes.
        /// </summary>
        private static CarveResult SevenZip(VolumeReader r, long s)
        {
            long nextOffset = (long)r.U64LE(s + 12);
            long nextSize = (long)r.U64LE(s + 20);
            if (nextOffset <= 0 || nextSize <= 0 || nextSize > (64L << 20) || nextOffset > (64L << 30))
            {
                return null;
            }
            return CarveResult.ExactSize("7z", 32 + nextOffset + nextSize);
        }
        /// <summary>
        /// The size is the page size times the page count from the header. A stored page size of 1
        /// stands for 65,536, which does not fit in 16 bits. Other page sizes must be powers of two
        /// from 512. Example: 4,096 bytes times 25 pages is 102,400 bytes. A zero page count falls
        /// back to a 64 MiB estimate.
        /// </summary>
        private static CarveResult Sqlite(VolumeReader r, long s)
        {
            long pageSize = r.U16BE(s + 16);
            if (pageSize == 1)
            {
                pageSize = 65536;
            }
            if (pageSize < 512 || pageSize > 65536 || (pageSize & (pageSize - 1)) != 0)
            {
                return null;
            }
            long pages = r.U32BE(s + 28);
            return pages > 0 ? CarveResult.ExactSize("sqlite", pageSize * pages) : CarveResult.Estimate("sqlite", 64L << 20);
        }
        /// <summary>
        /// Reads the sector size as a power of two (shift 9 or 12, so 512 or 4,096 bytes) and the
        /// count of FAT sectors. It then scans the FAT sectors listed in the header for the highest
        /// sector in use. The header occupies one sector ahead of sector 0, so the size is (highest
        /// + 2) sectors. Example: highest sector 10 with 512-byte sectors gives 6,144 bytes.
        /// </summary>
        private static CarveResult Ole(VolumeReader r, long s)
        {
            int shift = r.U16LE(s + 30);
            if (shift != 9 && shift != 12)
            {
                return null;
            }
            long sectorSize = 1L << shift;
            long satSectors = r.U32LE(s + 44);
            if (satSectors <= 0 || satSectors > 1000000)
            {
                return null;
            }
            // The FAT only marks used sectors, so its last marked sector is a floor for the file size.
            long entries = sectorSize / 4;
            long extent = -1;
            // The header lists at most 109 FAT sectors. Files that need more are not fully scanned
            // and get an estimate rather than an exact size.
            long count = Math.Min(satSectors, 109);
            for (long index = 0; index < count; index++)
            {
                long fatSector = r.U32LE(s + 76 + index * 4);
                if (fatSector >= 0 && fatSector < 0xFFFFFFFAL)
                {
                    // FAT sector n lies at file offset (n + 1) * sectorSize, past the header
                    // sector.
                    long at = s + (fatSector + 1) * sectorSize;
                    for (long entry = 0; entry < entries; entry++)
                    {
                        long value = r.U32LE(at + entry * 4);
                        // Entries of 0xFFFFFFFF are unused; any other value marks a sector as in
                        // use. Entry e of the index-th FAT sector stands for sector index *
                        // entries + e.
                        if (value != 0xFFFFFFFFL && value >= 0)
                        {
                            extent = Math.Max(extent, index * entries + entry);
                        }
                    }
                }
            }
            if (extent < 0)
            {
                return null;
            }
            long size = (extent + 2) * sectorSize;
            // The application is named by the directory entries of its own streams.
            string kind = "ole";
            // Stream names are searched as UTF-16 text in at most the first 16 MiB, in this order.
            // A file containing a WordDocument stream is doc even if other names also occur.
            long probe = Math.Min(size, 16L << 20);
            if (r.Find(s, s + probe, Encoding.Unicode.GetBytes("WordDocument")) >= 0) { kind = "doc"; }
            else if (r.Find(s, s + probe, Encoding.Unicode.GetBytes("Workbook")) >= 0
                || r.Find(s, s + probe, Encoding.Unicode.GetBytes("Book")) >= 0) { kind = "xls"; }
            else if (r.Find(s, s + probe, Encoding.Unicode.GetBytes("PowerPoint Document")) >= 0) { kind = "ppt"; }
            else if (r.Find(s, s + probe, Encoding.Unicode.GetBytes("__substg1.0_")) >= 0) { kind = "msg"; }
            return satSectors <= 109 ? CarveResult.ExactSize(kind, size) : CarveResult.Estimate(kind, size);
        }
        /// <summary>
        /// Follows the pointer at offset 60 to the signature, then checks the section count, the
        /// optional header size and its magic. The size is the largest of the header-size value,
        /// each section's raw data end and the certificate table's end. Sizes over 2 GiB are
        /// refused.
        /// </summary>
        private static CarveResult Pe(VolumeReader r, long s)
        {
            long header = r.U32LE(s + 60);
            if (header < 64 || header > 4096 || r.U32LE(s + header) != 0x00004550)
            {
                return null;
            }
            long coff = s + header + 4;
            int sections = r.U16LE(coff + 2);
            int optionalSize = r.U16LE(coff + 16);
            int characteristics = r.U16LE(coff + 18);
            if (sections <= 0 || sections > 96 || optionalSize < 96)
            {
                return null;
            }
            long optional = coff + 20;
            int magic = r.U16LE(optional);
            if (magic != 0x010B && magic != 0x020B)
            {
                return null;
            }
            // The file ends where its headers, its last section or its certificate table do.
            long extent = r.U32LE(optional + 60);
            long table = optional + optionalSize;
            for (int index = 0; index < sections; index++)
            {
                // Section entries are 40 bytes each, with the raw size at offset 16 and the raw
                // offset at 20.
                long raw = r.U32LE(table + index * 40 + 16);
                long rawOffset = r.U32LE(table + index * 40 + 20);
                if (rawOffset > 0 && raw > 0)
                {
                    extent = Math.Max(extent, rawOffset + raw);
                }
            }
            // The data directories follow the fixed optional fields, 96 or 112 bytes in depending
            // on the magic. Each directory is 8 bytes, so entry 4 holds the certificate table,
            // whose offset is a file position.
            long directoryTable = optional + (magic == 0x010B ? 96 : 112);
            long dataDirectories = r.U32LE(optional + (magic == 0x010B ? 92 : 108));
            if (dataDirectories > 4)
            {
                long certificateOffset = r.U32LE(directoryTable + 8 * 4);
                long certificateSize = r.U32LE(directoryTable + 8 * 4 + 4);
                if (certificateOffset > 0 && certificateSize > 0)
                {
                    extent = Math.Max(extent, certificateOffset + certificateSize);
                }
            }
            if (extent <= 0 || extent > (2L << 30))
            {
                return null;
            }
            // Characteristic bit 0x2000 selects dll; without it the file is named exe.
            return CarveResult.ExactSize((characteristics & 0x2000) != 0 ? "dll" : "exe", extent);
        }
        /// <summary>
        /// Top-level box types that the walk accepts; any other type ends the walk.
        /// </summary>
        private static readonly string[] BmffBoxes =
        {
            "ftyp", "moov", "mdat", "free", "skip", "wide", "uuid", "meta",
            "pnot", "pdin", "moof", "mfra", "sidx", "styp", "emsg", "prft", "udta", "junk", "PICT", "ssix"
        };
        /// <summary>
        /// The first box must be 12 to 512 bytes, and its brand at offset 8 picks the extension,
        /// with mp4 as the default. Top-level boxes are then chained by their big-endian sizes
        /// until a type outside BmffBoxes appears. The result is exact only if a moov, mdat, meta
        /// or moof box was seen.
        /// </summary>
        private static CarveResult IsoMedia(VolumeReader r, long s)
        {
            long firstSize = r.U32BE(s);
            if (firstSize < 12 || firstSize > 512)
            {
                return null;
            }
            string brand = r.Ascii(s + 8, 4);
            string extension = "mp4";
            if (brand == "qt  ") { extension = "mov"; }
            else if (brand == "heic" || brand == "heix" || brand == "hevc" || brand == "heim"
                || brand == "heis" || brand == "mif1" || brand == "msf1") { extension = "heic"; }
            else if (brand == "avif") { extension = "avif"; }
            else if (brand == "M4A " || brand == "M4B ") { extension = "m4a"; }
            else if (brand == "M4V ") { extension = "m4v"; }
            else if (brand.StartsWith("3g")) { extension = "3gp"; }
            else if (brand == "crx ") { extension = "cr3"; }
            long position = s;
            bool heavy = false;
            for (int count = 0; count < 100000; count++)
            {
                long size = r.U32BE(position);
                string type = r.Ascii(position + 4, 4);
                if (Array.IndexOf(BmffBoxes, type) < 0)
                {
                    break;
                }
                // Size 1 means a 64-bit size follows the type. Size 0 means the box runs to the
                // end, so only a 4 GiB estimate can be given.
                if (size == 1)
                {
                    size = (long)r.U64BE(position + 8);
                }
                else if (size == 0)
                {
                    return CarveResult.Estimate(extension, 4L << 30);
                }
                if (size < 8)
                {
                    return null;
                }
                heavy = heavy || type == "moov" || type == "mdat" || type == "meta" || type == "moof";
                // Example: boxes of 32, 1,000 and 50,000 bytes end the file at s + 51,032.
                position += size;
                // Totals beyond 64 GiB are refused.
                if (position - s > (64L << 30))
                {
                    return null;
                }
            }
            return heavy ? CarveResult.ExactSize(extension, position - s) : null;
        }
        /// <summary>
        /// The stored size counts everything after the first 8 bytes, so the file is that size plus
        /// 8. Example: a stored 1,000 gives 1,008 bytes. Only the five form types listed are
        /// accepted.
        /// </summary>
        private static CarveResult Riff(VolumeReader r, long s)
        {
            long size = r.U32LE(s + 4) + 8;
            string type = r.Ascii(s + 8, 4);
            string extension;
            switch (type)
            {
                case "AVI ": extension = "avi"; break;
                case "WAVE": extension = "wav"; break;
                case "WEBP": extension = "webp"; break;
                case "RMID": extension = "rmi"; break;
                case "ACON": extension = "ani"; break;
                default: return null;
            }
            // Sizes of 12 or less leave nothing past the form type and are rejected.
            return size > 12 ? CarveResult.ExactSize(extension, size) : null;
        }
        /// <summary>
        /// First skips the leading tag, whose size is four 7-bit bytes; flag 0x10 adds 10 more
        /// bytes. It then skips up to 8 KiB of zero padding and chains frames by their computed
        /// length until a header fails. At least four frames are needed. Example: size bytes 0, 0,
        /// 2 and 1 give (2 &lt;&lt; 7) | 1 = 257, so the audio starts at s + 267.
        /// </summary>
        private static CarveResult Mp3(VolumeReader r, long s)
        {
            int flags = r.U8(s + 5);
            long tagSize = 0;
            for (int index = 0; index < 4; index++)
            {
                int b = r.U8(s + 6 + index);
                if (b < 0 || b >= 128)
                {
                    return null;
                }
                // A byte with its top bit set is rejected above, because each byte contributes
                // only seven bits.
                tagSize = (tagSize << 7) | (uint)b;
            }
            long position = s + 10 + tagSize + ((flags & 0x10) != 0 ? 10 : 0);
            // Skip any zero padding between the tag and the audio.
            long limit = position + 8192;
            while (position < limit && r.U8(position) == 0)
            {
                position++;
            }
            int frames = 0;
            while (position - s < (1L << 30))
            {
                int length = Mp3FrameLength(r.U32BE(position));
                if (length <= 0)
                {
                    break;
                }
                position += length;
                frames++;
            }
            if (frames < 4)
            {
                return null;
            }
            // A 128-byte trailer that begins with TAG is included after the last frame.
            if (r.Ascii(position, 3) == "TAG")
            {
                position += 128;
            }
            return CarveResult.ExactSize("mp3", position - s);
        }
        /// <summary>
        /// Turns a 32-bit frame header into a byte length. Returns -1 if the top 11 bits are not
        /// all set or if a field holds a value excluded below. The version picks the sample-rate
        /// row, and version and layer pick the bitrate row. Example: version 3, layer 1, bitrate
        /// index 9, sample index 0 and no padding give row 2, 128,000, 44,100 and 144 * 128,000 /
        /// 44,100 = 417 bytes.
        /// </summary>
        private static int Mp3FrameLength(long header)
        {
            if (header < 0 || (header & 0xFFE00000L) != 0xFFE00000L)
            {
                return -1;
            }
            int version = (int)((header >> 19) & 3);
            int layer = (int)((header >> 17) & 3);
            int bitrateIndex = (int)((header >> 12) & 0xF);
            int sampleIndex = (int)((header >> 10) & 3);
            int padding = (int)((header >> 9) & 1);
            if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 0xF || sampleIndex == 3)
            {
                return -1;
            }
            int[] rates = version == 3 ? new[] { 44100, 48000, 32000 }
                : version == 2 ? new[] { 22050, 24000, 16000 } : new[] { 11025, 12000, 8000 };
            int sampleRate = rates[sampleIndex];
            int row;
            if (version == 3)
            {
                row = layer == 3 ? 0 : layer == 2 ? 1 : 2;
            }
            else
            {
                row = layer == 3 ? 3 : 4;
            }
            int bitrate = Mp3Bitrates[row, bitrateIndex] * 1000;
            if (layer == 3)
            {
                // Layer value 3 counts in 4-byte units: 12 * bitrate / rate units, plus one unit
                // for padding.
                return (12 * bitrate / sampleRate + padding) * 4;
            }
            if (layer == 1 && version != 3)
            {
                return 72 * bitrate / sampleRate + padding;
            }
            return 144 * bitrate / sampleRate + padding;
        }
        /// <summary>
        /// Rows are chosen in Mp3FrameLength by version and layer, and columns by the bitrate
        /// index; indexes 0 and 15 are rejected before the lookup.
        /// </summary>
        private static readonly int[,] Mp3Bitrates =
        {
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }
        };
        /// <summary>
        /// Names the kind from the bytes at offset 28 of the first page. Pages are then chained
        /// while each starts with OggS. A page is 27 header bytes, a segment table whose length is
        /// the byte at offset 26, and a body equal to the sum of the table's values. Example:
        /// segments of 255, 255 and 10 make a page of 27 + 3 + 520 = 550 bytes. At least two pages
        /// are needed.
        /// </summary>
        private static CarveResult Ogg(VolumeReader r, long s)
        {
            string kind = "ogg";
            string head = r.Ascii(s + 28, 8);
            if (head.StartsWith("OpusHead")) { kind = "opus"; }
            else if (head.StartsWith("\u0080theora")) { kind = "ogv"; }
            else if (head.StartsWith("\u007FFLAC")) { kind = "oga"; }
            long position = s;
            int pages = 0;
            while (pages < 10000000 && r.Ascii(position, 4) == "OggS")
            {
                int segments = r.U8(position + 26);
                if (segments < 0)
                {
                    break;
                }
                long body = 0;
                for (int index = 0; index < segments; index++)
                {
                    // A failed read counts as zero, so one bad byte does not shrink the page.
                    body += Math.Max(0, r.U8(position + 27 + index));
                }
                position += 27 + segments + body;
                pages++;
                if (position - s > (4L << 30))
                {
                    return null;
                }
            }
            // A chain of Ogg pages is the container; the codec inside is not to be trusted by signature alone.
            return pages >= 2 ? CarveResult.ExactSize(kind, position - s) : null;
        }
        /// <summary>
        /// Walks the metadata blocks after the 4-byte marker. Each block has a flag-and-type byte,
        /// a 24-bit length and its data, so length bytes 0, 0 and 34 advance 38 bytes. Type 127 or
        /// a failed read rejects the file, and the walk gives up after 128 blocks.
        /// </summary>
        private static CarveResult Flac(VolumeReader r, long s)
        {
            long position = s + 4;
            for (int count = 0; count < 128; count++)
            {
                int flag = r.U8(position);
                if (flag < 0 || (flag & 0x7F) == 0x7F)
                {
                    return null;
                }
                long length = ((long)r.U8(position + 1) << 16) | ((long)r.U8(position + 2) << 8) | r.U8(position + 3);
                position += 4 + length;
                if ((flag & 0x80) != 0)
                {
                    // Frames run to the end of the stream; its size is the container's to state.
                    return CarveResult.Estimate("flac", 300L << 20);
                }
            }
            return null;
        }
        /// <summary>
        /// Reads the size of the header element and looks for webm or matroska text inside it. The
        /// element right after the header must carry the ID checked below, and its size runs to the
        /// end of the file. A negative size gives a 4 GiB estimate instead.
        /// </summary>
        private static CarveResult Matroska(VolumeReader r, long s)
        {
            // An EBML header names the container: Matroska video or WebM.
            long position = s + 4;
            // EbmlSize moves position past the size field it reads.
            long headerSize = r.EbmlSize(ref position);
            if (headerSize <= 0 || headerSize > 4096)
            {
                return null;
            }
            string header = r.Ascii(position, (int)headerSize);
            string extension = header.Contains("webm") ? "webm" : header.Contains("matroska") ? "mkv" : null;
            if (extension == null)
            {
                return null;
            }
            long segment = position + headerSize;
            if (r.U32BE(segment) != 0x18538067)
            {
                return null;
            }
            position = segment + 4;
            long size = r.EbmlSize(ref position);
            return size >= 0 ? CarveResult.ExactSize(extension, position + size - s) : CarveResult.Estimate(extension, 4L << 30);
        }
        /// <summary>
        /// The header states its own length at offset 5. Each tag is preceded by a 4-byte
        /// back-pointer and has an 11-byte header with a 24-bit data size at offset 1. Tags of
        /// types 8, 9 and 18 are chained until another type shows up, and the final 4 bytes cover
        /// the back-pointer after the last tag.
        /// </summary>
        private static CarveResult Flv(VolumeReader r, long s)
        {
            long position = s + r.U32BE(s + 5);
            int tags = 0;
            while (position - s < (8L << 30))
            {
                long tag = position + 4;
                int type = r.U8(tag) & 0x1F;
                if (type != 8 && type != 9 && type != 18)
                {
                    break;
                }
                long size = ((long)r.U8(tag + 1) << 16) | ((long)r.U8(tag + 2) << 8) | r.U8(tag + 3);
                // Example: a 9-byte header and one tag of 100 data bytes give 9 + 4 + 11 + 100 + 4
                // = 128 bytes.
                position = tag + 11 + size;
                tags++;
            }
            return tags > 0 ? CarveResult.ExactSize("flv", position + 4 - s) : null;
        }
        /// <summary>
        /// The header object's 64-bit size sits after its 16-byte ID. The objects that follow use
        /// the same layout and are chained while their first four ID bytes match one of four
        /// values, for at most eight objects. The length runs to the end of the last object
        /// accepted.
        /// </summary>
        private static CarveResult Asf(VolumeReader r, long s)
        {
            // ASF header object: the format behind WMV and WMA.
            long headerSize = (long)r.U64LE(s + 16);
            if (headerSize < 30 || headerSize > 64L << 20)
            {
                return null;
            }
            // Data and index objects follow the header back to back.
            long position = s + headerSize;
            for (int count = 0; count < 8; count++)
            {
                long guid = r.U32LE(position);
                if (guid != 0x75B22636L && guid != 0x33000890L && guid != 0xD6E229D3L && guid != 0xFEB103F8L)
                {
                    break;
                }
                long size = (long)r.U64LE(position + 16);
                if (size < 24)
                {
                    break;
                }
                position += size;
            }
            return CarveResult.ExactSize("wmv", position - s);
        }
        /// <summary>
        /// After the 14-byte header, chains as many track chunks as the header names, each 8 bytes
        /// plus its stated length. Example: tracks of 100 and 200 bytes give 14 + 108 + 208 = 330.
        /// If a chunk is missing after at least one track, the file ends where that chunk should
        /// start.
        /// </summary>
        private static CarveResult Midi(VolumeReader r, long s)
        {
            // The header chunk carries its own length and names how many tracks follow.
            if (r.U32BE(s + 4) != 6)
            {
                return null;
            }
            int tracks = r.U16BE(s + 10);
            long position = s + 14;
            for (int track = 0; track < tracks; track++)
            {
                if (r.Ascii(position, 4) != "MTrk")
                {
                    return track > 0 ? CarveResult.ExactSize("mid", position - s) : null;
                }
                position += 8 + r.U32BE(position + 4);
            }
            return CarveResult.ExactSize("mid", position - s);
        }
        /// <summary>
        /// True only for exactly four ASCII letters, in either case.
        /// </summary>
        private static bool IsLetters(string text)
        {
            if (text == null || text.Length != 4)
            {
                return false;
            }
            foreach (char c in text)
            {
                if (c < 'a' || c > 'z')
                {
                    if (c < 'A' || c > 'Z')
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
