/*
 * Opens an NTFS volume's metadata through a RawVolume and turns it into parsed file records and a
 * cluster-usage map. Read must run first. It decodes the boot sector geometry, parses MFT record 0
 * to get the runs that locate the whole MFT, and merges extension records when that mapping is
 * split. ReadFileRecords then walks the MFT through those runs, and ReadClusterBitmap loads the
 * free-space map that ClusterBitmap.Assess compares a file's runs against. Every metadata read
 * goes through ReadFromRuns, which maps attribute offsets to volume offsets using ClusterSize and
 * the given run list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace NtfsRecovery
{
    /// <summary>
    /// Minimal read-only NTFS parser. It reads the boot sector and the $MFT data runs, then
    /// parses the MFT records so deleted files can be found and restored by raw runs.
    /// </summary>
    internal sealed class NtfsVolume
    {
        /// <summary>
        /// Record 0 is the MFT's own record and record 6 holds the cluster allocation bitmap.
        /// </summary>
        private const long MftRecordNumber = 0;
        private const long BitmapRecordNumber = 6;
        /// <summary>
        /// ReadFileRecords reads the MFT in 1 MiB blocks; with 1024-byte records that is 1024
        /// records per read.
        /// </summary>
        private const int MftChunkBytes = 1 << 20;

        /// <summary>
        /// These geometry fields are filled once by Read and used by every other member;
        /// ReadFromRuns and RunsAreValid depend on ClusterSize and TotalClusters.
        /// </summary>
        public int BytesPerSector;
        public int ClusterSize;
        public int FileRecordSize;
        public long TotalClusters;
        public long MftLogicalCluster;
        public long MftDataSize;
        /// <summary>
        /// Runs of the MFT's unnamed data stream, merged and sorted by VCN when an attribute list
        /// was resolved; record N starts at byte N * FileRecordSize of this stream.
        /// </summary>
        public List<DataRun> MftRuns;

        private readonly RawVolume volume;

        private NtfsVolume(RawVolume volume)
        {
            this.volume = volume;
        }

        /// <summary>Reads the boot sector and the $MFT record itself.</summary>
        public static NtfsVolume Read(RawVolume volume, Action<string> log)
        {
            // The boot sector is read as a fixed 512 bytes at offset 0, before the real sector
            // size is known.
            var boot = new byte[512];
            volume.ReadAtExact(0, boot, 0, boot.Length);

            // Bytes 3 to 10 hold the OEM ID, which NTFS pads with spaces to eight characters.
            string oem = Encoding.ASCII.GetString(boot, 3, 8);
            if (oem != "NTFS    ")
                throw new NotSupportedException("The selected drive is not NTFS. FAT, exFAT and ReFS drives are not supported.");

            var ntfs = new NtfsVolume(volume);
            ntfs.BytesPerSector = BitConverter.ToUInt16(boot, 0x0B);
            byte sectorsPerClusterByte = boot[0x0D];

            long sectorsPerCluster;
            // Values up to 0x80 are a plain count; larger ones encode a power of two, e.g. 0xF4
            // gives 1 << (256 - 244) = 4096 sectors per cluster.
            if (sectorsPerClusterByte <= 0x80)
                sectorsPerCluster = sectorsPerClusterByte;
            else
                sectorsPerCluster = 1L << (256 - sectorsPerClusterByte);

            // Example: 512 bytes per sector times 8 sectors per cluster gives 4096-byte clusters.
            ntfs.ClusterSize = (int)(ntfs.BytesPerSector * sectorsPerCluster);
            ntfs.MftLogicalCluster = BitConverter.ToInt64(boot, 0x30);

            long totalSectors = BitConverter.ToInt64(boot, 0x28);
            // A positive byte counts clusters per record; a negative one is a power of two in
            // bytes, e.g. 0xF6 is -10, so records are 1 << 10 = 1024 bytes.
            sbyte clustersPerRecord = unchecked((sbyte)boot[0x40]);
            if (clustersPerRecord > 0)
                ntfs.FileRecordSize = clustersPerRecord * ntfs.ClusterSize;
            else
                ntfs.FileRecordSize = 1 << -clustersPerRecord;

            // Rejecting these values before use keeps the divisions and buffer sizes below from
            // working with zero or tiny sizes.
            if (ntfs.FileRecordSize < 512 || ntfs.ClusterSize <= 0
                || ntfs.BytesPerSector < 512 || sectorsPerCluster <= 0)
                throw new InvalidDataException("Invalid NTFS boot sector values.");

            // RunsAreValid uses this as the upper bound for cluster numbers.
            ntfs.TotalClusters = totalSectors / sectorsPerCluster;

            // The first MFT record is $MFT itself; its data runs describe where the MFT lives.
            var mftRecord = new byte[ntfs.FileRecordSize];
            // The boot sector gives the MFT's first cluster, so record 0 can be read directly
            // before any run list is known.
            long mftOffset = ntfs.MftLogicalCluster * ntfs.ClusterSize;
            volume.ReadAtExact(mftOffset, mftRecord, 0, mftRecord.Length);

            // forceData makes the parser decode data runs even though record 0 is in use and not
            // deleted.
            FileRecordInfo mftInfo = FileRecordParser.Parse(mftRecord, MftRecordNumber, forceData: true);
            if (mftInfo == null || mftInfo.DataRuns == null || mftInfo.DataRuns.Count == 0)
                throw new InvalidDataException("Could not read $MFT data runs.");

            ntfs.MftRuns = mftInfo.DataRuns;
            ntfs.MftDataSize = mftInfo.DataSize;

            // When the $MFT mapping spans several records, the base record holds only part of it;
            // the merged runs and size replace the partial values read above.
            if (mftInfo.HasAttributeList)
            {
                ntfs.ResolveAttributeList(mftInfo);
                ntfs.MftRuns = mftInfo.DataRuns;
                ntfs.MftDataSize = mftInfo.DataSize;
                if (log != null)
                    log(mftInfo.AttributeListResolved
                        ? "$MFT is fragmented; loaded its extension records."
                        : "Warning: could not load all $MFT extension records; scan may be incomplete.");
            }

            if (ntfs.MftDataSize <= 0)
                throw new InvalidDataException("Could not read $MFT size.");

            if (log != null)
                log(string.Format("NTFS: cluster {0} bytes, file record {1} bytes, MFT records about {2}.",
                    ntfs.ClusterSize, ntfs.FileRecordSize, ntfs.MftDataSize / ntfs.FileRecordSize));
            return ntfs;
        }

        /// <summary>
        /// Reads the MFT in chunks and parses every record that is a directory or not in use.
        /// When a chunk cannot be read, its records are retried one by one.
        /// </summary>
        public Dictionary<long, FileRecordInfo> ReadFileRecords(Action<string> log, Action<int, int> progress, CancellationToken cancel)
        {
            var records = new Dictionary<long, FileRecordInfo>();
            // The record count is the stream size divided by the record size; it is capped because
            // progress reports cast it to int.
            long recordCount = MftDataSize / FileRecordSize;
            if (recordCount > int.MaxValue)
                recordCount = int.MaxValue;

            // At least one record per chunk, even if a record were larger than 1 MiB.
            int recordsPerChunk = Math.Max(1, MftChunkBytes / FileRecordSize);
            var chunk = new byte[recordsPerChunk * FileRecordSize];
            // Scratch holds single records when a whole chunk fails to read.
            var scratch = new byte[FileRecordSize];
            int unreadable = 0;
            int lastPercent = -1;

            for (long firstRecord = 0; firstRecord < recordCount; firstRecord += recordsPerChunk)
            {
                cancel.ThrowIfCancellationRequested();
                // The last chunk may be short, e.g. 2500 records at 1024 per chunk ends with a
                // chunk of 452.
                int recordsInChunk = (int)Math.Min(recordsPerChunk, recordCount - firstRecord);

                bool chunkRead = true;
                // A bad sector anywhere in the chunk fails the bulk read; ReadAtExact's
                // EndOfStreamException is an IOException too, so it also lands here.
                try
                {
                    ReadFromRuns(MftRuns, firstRecord * FileRecordSize, chunk, 0, recordsInChunk * FileRecordSize);
                }
                catch (IOException)
                {
                    chunkRead = false;
                }

                for (int i = 0; i < recordsInChunk; i++)
                {
                    long recordNumber = firstRecord + i;

                    byte[] source = chunk;
                    int offset = i * FileRecordSize;
                    // Fallback path: each record is read alone, so one bad sector costs only the
                    // records it covers.
                    if (!chunkRead)
                    {
                        try
                        {
                            ReadFromRuns(MftRuns, recordNumber * FileRecordSize, scratch, 0, FileRecordSize);
                            source = scratch;
                            offset = 0;
                        }
                        catch (IOException)
                        {
                            unreadable++;
                            continue;
                        }
                    }

                    // Skips in-use regular files before the costlier copy and fixup in Parse.
                    if (!FileRecordParser.IsInteresting(source, offset))
                        continue;

                    try
                    {
                        // forceData is false, so only deleted base records get data runs, while
                        // directories contribute just their names.
                        FileRecordInfo info = FileRecordParser.Parse(source, offset, FileRecordSize, recordNumber, false);
                        // Records without a name are dropped, and a record whose parsing throws is
                        // dropped the same way.
                        if (info != null && info.Names.Count > 0)
                            records[recordNumber] = info;
                    }
                    catch
                    {
                    }
                }

                long done = firstRecord + recordsInChunk;
                // Progress fires only when the whole percentage changes, so there are at most
                // about 101 callbacks whatever the MFT size.
                int percent = (int)(done * 100 / Math.Max(1, recordCount));
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    if (progress != null) progress((int)done, (int)recordCount);
                }
                // Logs once every 256 chunks, after chunk indexes 255, 511 and so on.
                if (log != null && (firstRecord / recordsPerChunk) % 256 == 255)
                    log(string.Format("Scanned {0:N0} of {1:N0} MFT records.", done, recordCount));
            }

            if (unreadable > 0)
            {
                if (log != null)
                    log(string.Format("Warning: {0} MFT record(s) were unreadable (bad sectors).", unreadable));
            }
            // This final report at 100% covers the case where the last chunk did not change the
            // percentage.
            if (progress != null) progress((int)recordCount, (int)recordCount);
            return records;
        }

        /// <summary>Reads $Bitmap, which tells which clusters are still free.</summary>
        public ClusterBitmap ReadClusterBitmap(Action<string> log)
        {
            try
            {
                // forceData is needed because $Bitmap is an in-use file, for which Parse would
                // otherwise skip the data attribute.
                FileRecordInfo info = ReadRecord(BitmapRecordNumber, true);
                if (info == null || info.IsResidentData || info.DataRuns.Count == 0 && !info.HasAttributeList)
                    return null;
                // Resolving appends the extension runs to info.DataRuns before the read below; the
                // base record may hold none of them.
                if (info.HasAttributeList)
                    ResolveAttributeList(info);

                long bitmapSize = info.DataSize;
                // Caps the buffer at 512 MiB; at one bit per cluster that covers about 4.3 billion
                // clusters.
                if (bitmapSize <= 0 || bitmapSize > 512L << 20)
                    return null;

                var bits = new byte[bitmapSize];
                ReadFromRuns(info.DataRuns, 0, bits, 0, (int)bitmapSize);
                return new ClusterBitmap(bits);
            }
            catch (Exception ex)
            {
                if (log != null)
                    log("Could not read cluster bitmap; overwrite check disabled. " + ex.Message);
                return null;
            }
        }

        /// <summary>Rejects runs that point outside the volume (corrupt records would otherwise recover random sectors).</summary>
        public bool RunsAreValid(List<DataRun> runs)
        {
            // Sparse runs have no disk location and are skipped.
            for (int i = 0; i < runs.Count; i++)
            {
                DataRun run = runs[i];
                if (run.Sparse) continue;
                if (run.Lcn < 0 || run.Clusters <= 0) return false;
                // When TotalClusters is zero the bound check is skipped; otherwise a run may end
                // at most one cluster past TotalClusters.
                if (TotalClusters > 0 && run.Lcn + run.Clusters > TotalClusters + 1) return false;
            }
            return true;
        }

        /// <summary>Loads the extra attribute-list records for files whose mapping does not fit in one record.</summary>
        public void ResolveAttributeList(FileRecordInfo info)
        {
            // Returns at once for records without a list or already resolved.
            if (!info.HasAttributeList || info.AttributeListResolved) return;

            try
            {
                // A resident list was copied out by the parser; a non-resident one is read here
                // through its own runs, limited to under 16 MiB.
                byte[] listBytes = info.AttributeListData;
                if (listBytes == null && info.AttributeListRuns != null && info.AttributeListSize > 0 && info.AttributeListSize < 16 << 20)
                {
                    listBytes = new byte[info.AttributeListSize];
                    ReadFromRuns(info.AttributeListRuns, 0, listBytes, 0, listBytes.Length);
                }
                if (listBytes == null) return;

                // Collect the distinct extension-record numbers holding the unnamed data attribute.
                List<long> extensionIds = new List<long>();
                int pos = 0;
                // Each list entry needs at least 26 bytes: type at 0, entry length at 4, name
                // length at 6 and the file reference at 16.
                while (pos + 26 <= listBytes.Length)
                {
                    int type = BitConverter.ToInt32(listBytes, pos);
                    ushort len = BitConverter.ToUInt16(listBytes, pos + 4);
                    // A too-short or overrunning length ends the walk, so a corrupt entry cannot
                    // loop or read past the buffer.
                    if (len < 26 || pos + len > listBytes.Length) break;

                    byte nameLength = listBytes[pos + 6];
                    ulong refValue = BitConverter.ToUInt64(listBytes, pos + 16);
                    // The low 48 bits of a file reference are the record number; the upper 16 bits
                    // are dropped here.
                    long refRecord = (long)(refValue & 0x0000FFFFFFFFFFFF);

                    // Entries pointing at the base record are skipped because its own runs were
                    // parsed already, and each extension record is read only once.
                    if (type == FileRecordParser.AttributeData && nameLength == 0 && refRecord != info.RecordNumber
                        && !extensionIds.Contains(refRecord))
                        extensionIds.Add(refRecord);

                    pos += len;
                }

                // Extensions are merged in list order; the sort after the loop fixes the run
                // order.
                foreach (long extensionId in extensionIds)
                {
                    FileRecordInfo extension = ReadRecord(extensionId, true);
                    // An extension that is unreadable or names another base record stops the merge
                    // and leaves AttributeListResolved false.
                    if (extension == null || extension.IsBaseRecord || extension.BaseRecordNumber != info.RecordNumber)
                        return;

                    if (!info.HasData && extension.HasData)
                        info.HasData = true;
                    // Only the extent starting at VCN 0 carries the stream's size and flags, so
                    // those are taken from whichever record holds it.
                    if (extension.HasFirstDataExtent)
                    {
                        info.DataSize = extension.DataSize;
                        info.IsCompressed = extension.IsCompressed;
                        info.IsEncrypted = extension.IsEncrypted;
                        info.HasFirstDataExtent = true;
                    }
                    info.HasSparseRuns |= extension.HasSparseRuns;
                    info.DataRuns.AddRange(extension.DataRuns);
                }

                // Sorting by StartVcn lets the gap check below walk the merged list as one
                // sequence.
                info.DataRuns.Sort(delegate(DataRun a, DataRun b) { return a.StartVcn.CompareTo(b.StartVcn); });

                // Runs must cover the stream from VCN 0 without gaps, e.g. 0-99 then 100-149; a
                // missing extent returns with the list unresolved.
                long expectedVcn = 0;
                foreach (DataRun run in info.DataRuns)
                {
                    if (run.StartVcn != expectedVcn) return;
                    expectedVcn += run.Clusters;
                }

                // A non-resident stream counts as resolved only if its first extent, and with it
                // the size, was found.
                info.AttributeListResolved = info.IsResidentData || info.HasFirstDataExtent || info.DataRuns.Count == 0;
            }
            catch
            {
                info.AttributeListResolved = false;
            }
        }

        /// <summary>
        /// Record N is read at byte N * FileRecordSize of the MFT stream, so this needs the MftRuns
        /// set by Read.
        /// </summary>
        private FileRecordInfo ReadRecord(long recordNumber, bool forceData)
        {
            var record = new byte[FileRecordSize];
            ReadFromRuns(MftRuns, recordNumber * FileRecordSize, record, 0, record.Length);
            return FileRecordParser.Parse(record, recordNumber, forceData);
        }

        /// <summary>Reads a contiguous range of a (possibly fragmented) non-resident attribute.</summary>
        private void ReadFromRuns(List<DataRun> runs, long fileOffset, byte[] destination, int destinationOffset, int count)
        {
            // Each pass copies as much as the current run covers. With 4096-byte clusters, offset
            // 10000 is VCN 2 plus 1808 bytes. For a run with StartVcn 0, Lcn 1000 and 5 clusters,
            // that reads from 1002 * 4096 + 1808, up to 3 * 4096 - 1808 = 10480 bytes.
            int copied = 0;
            while (copied < count)
            {
                long position = fileOffset + copied;
                long vcn = position / ClusterSize;
                long offsetInCluster = position % ClusterSize;

                DataRun run = FindRun(runs, vcn);
                if (run == null || run.Sparse)
                {
                    // Sparse or out-of-range: the attribute reads as zeros.
                    int chunk = (int)Math.Min(ClusterSize - offsetInCluster, count - copied);
                    Array.Clear(destination, destinationOffset + copied, chunk);
                    copied += chunk;
                    continue;
                }

                long runVcn = vcn - run.StartVcn;
                long diskOffset = (run.Lcn + runVcn) * ClusterSize + offsetInCluster;
                long bytesLeftInRun = (run.Clusters - runVcn) * ClusterSize - offsetInCluster;
                int request = (int)Math.Min(bytesLeftInRun, count - copied);

                volume.ReadAtExact(diskOffset, destination, destinationOffset + copied, request);
                copied += request;
            }
        }

        /// <summary>
        /// A linear scan returns the first run that covers the VCN, or null when none does, so the
        /// runs need not be sorted.
        /// </summary>
        private static DataRun FindRun(List<DataRun> runs, long virtualCluster)
        {
            for (int i = 0; i < runs.Count; i++)
            {
                DataRun run = runs[i];
                if (virtualCluster >= run.StartVcn && virtualCluster < run.StartVcn + run.Clusters)
                    return run;
            }
            return null;
        }
    }

    /// <summary>$Bitmap content: one bit per cluster, least significant bit first.</summary>
    internal sealed class ClusterBitmap
    {
        /// <summary>
        /// Bit n of byte k marks cluster k * 8 + n.
        /// </summary>
        private readonly byte[] bits;

        public ClusterBitmap(byte[] bits)
        {
            this.bits = bits;
        }

        /// <summary>True when cluster is in use by new data or system metadata.</summary>
        public bool IsAllocated(long cluster)
        {
            long byteIndex = cluster >> 3;
            // Clusters beyond the bitmap count as allocated, so Assess leans toward reporting
            // overwrites.
            if (byteIndex < 0 || byteIndex >= bits.Length) return true;
            return (bits[byteIndex] & (1 << (int)(cluster & 7))) != 0;
        }

        /// <summary>Good, Partly overwritten or Overwritten based on how many clusters were reused.</summary>
        public string Assess(List<DataRun> runs, long dataSize, int clusterSize)
        {
            // Only the clusters that hold file bytes are checked, rounded up: 10000 bytes in
            // 4096-byte clusters needs 3.
            long neededClusters = (dataSize + clusterSize - 1) / clusterSize;
            long checkedClusters = 0;
            long allocated = 0;

            // Example: runs at LCN 100 (2 clusters) and LCN 500 (5 clusters) check clusters 100,
            // 101 and 500; if only 101 is allocated the result is Partly overwritten.
            for (int i = 0; i < runs.Count && checkedClusters < neededClusters; i++)
            {
                DataRun run = runs[i];
                long take = Math.Min(run.Clusters, neededClusters - checkedClusters);
                // Sparse clusters count as checked but never as allocated.
                if (!run.Sparse)
                {
                    for (long j = 0; j < take; j++)
                    {
                        if (IsAllocated(run.Lcn + j))
                            allocated++;
                    }
                }
                checkedClusters += take;
            }

            // A zero size or runs that are all sparse leave allocated at 0 and give Good.
            if (allocated == 0)
                return "Good";
            if (allocated < checkedClusters)
                return "Partly overwritten";
            return "Overwritten";
        }
    }
}
