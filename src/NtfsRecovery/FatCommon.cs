/*
 * Finds deleted files inside a chosen folder on FAT12, FAT16, FAT32 and exFAT volumes by walking
 * directory entries read straight from the raw volume. FatVolume and ExFatVolume each parse their
 * boot sector and load the allocation table (and, for exFAT, the allocation bitmap) once in Read.
 * Scan then walks the directory tree depth-first from a stack and turns each deleted file under
 * the scope into a RecoveryCandidate. Each candidate gets byte ranges built with FatCommon.AddRun
 * and a condition from FatCommon.Assess. The seenKeys set is owned by the caller and shared across
 * calls, so an entry already reported is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;

namespace NtfsRecovery
{
    // Shared helpers for building recovery candidates from FAT and exFAT deleted entries.
    internal static class FatCommon
    {
        /// <summary>
        /// Every candidate measures its runs in this 512-byte unit rather than the real cluster
        /// size, so a run's Lcn and Clusters count 512-byte blocks from the start of the volume.
        /// </summary>
        public const int Unit = 512;

        /// <summary>
        /// Fills the fields common to FAT and exFAT candidates; the caller must still set Status,
        /// CanRecover and usually Condition, and then add runs to DataRuns.
        /// </summary>
        public static RecoveryCandidate NewCandidate(string fullPath, string relativePath, string volumePath,
            long size, DateTime modified, string storage)
        {
            return new RecoveryCandidate()
            {
                RecordNumber = 0, OriginalPath = fullPath, RelativePath = relativePath, Size = size,
                SizeText = NtfsRecoveryEngine.FormatBytes(size), DataSize = size,
                VolumePath = volumePath, ClusterSize = Unit, Modified = modified,
                Storage = storage, Source = "Deleted entry", Condition = "Unknown",
                DataRuns = new List<DataRun>()
            };
        }

        /// <summary>
        /// Appends a byte range to a run list as whole 512-byte units, merging it into the last run
        /// when the two touch. Example: offset 1,048,576 and length 4096 give lcn 2048 and 8 units;
        /// a following call at offset 1,052,672 gives lcn 2056 = 2048 + 8, so the last run grows to
        /// 16 units instead of adding a new one.
        /// </summary>
        public static void AddRun(List<DataRun> runs, long byteOffset, long byteLength)
        {
            // Rounds up, so a 1-byte tail still takes a full unit; the offset is assumed to be a
            // multiple of 512, since any remainder is dropped by the division below.
            long clusters = (byteLength + Unit - 1) / Unit;
            long lcn = byteOffset / Unit;
            if (runs.Count > 0 && !runs[runs.Count - 1].Sparse
                && runs[runs.Count - 1].Lcn + runs[runs.Count - 1].Clusters == lcn)
            {
                runs[runs.Count - 1].Clusters += clusters;
                return;
            }
            // A new run starts at the virtual unit right after the previous run, so the runs
            // always map the file contiguously from unit 0.
            runs.Add(new DataRun()
            {
                StartVcn = runs.Count == 0 ? 0 : runs[runs.Count - 1].StartVcn + runs[runs.Count - 1].Clusters,
                Lcn = lcn, Clusters = clusters
            });
        }

        /// <summary>
        /// Rates reuse of a file's clusters. For example, 1 of 3 clusters still allocated gives
        /// "Partly overwritten", 3 of 3 gives "Overwritten", and 0 gives "Good".
        /// </summary>
        public static string Assess(long reused, long total)
        {
            if (total == 0 || reused == 0) return "Good";
            return reused < total ? "Partly overwritten" : "Overwritten";
        }

        // Descend into the scope and its ancestors, recover deleted files inside scope.
        public static bool ShouldDescend(string directoryPath, string scope, string root)
        {
            // The first two tests keep the root itself and every folder when the scope is the
            // whole drive; the last test lets the walk pass through folders above the scope so it
            // can reach it.
            return string.Equals(directoryPath, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || string.Equals(scope, root, StringComparison.OrdinalIgnoreCase)
                || string.Equals(directoryPath, scope, StringComparison.OrdinalIgnoreCase)
                || NtfsRecoveryEngine.IsUnderDirectory(directoryPath, scope)
                || NtfsRecoveryEngine.IsUnderDirectory(scope, directoryPath);
        }

        /// <summary>
        /// Adds a separator only when the parent lacks one, so a root such as "X:\" does not end up
        /// with a doubled backslash.
        /// </summary>
        public static string Join(string parent, string name)
        {
            return parent.EndsWith("\\") ? parent + name : parent + "\\" + name;
        }

        // FAT timestamps are local time with 2-second resolution.
        public static DateTime FromDos(int date, int time)
        {
            // Any field combination that DateTime rejects, including those the checks below miss,
            // yields DateTime.MinValue instead of an exception.
            try
            {
                // Bits 9-15 hold years since 1980, bits 5-8 the month and bits 0-4 the day.
                int year = 1980 + ((date >> 9) & 0x7F);
                int month = (date >> 5) & 0x0F, day = date & 0x1F;
                // Seconds are stored halved, so a seconds field of 29 becomes 58.
                int hour = (time >> 11) & 0x1F, minute = (time >> 5) & 0x3F, second = (time & 0x1F) * 2;
                if (month < 1 || month > 12 || day < 1 || hour > 23 || minute > 59 || second > 59) return DateTime.MinValue;
                // The day is clamped to the month's length, so a day 31 in a 30-day month becomes
                // 30 rather than failing.
                return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)), hour, minute, second);
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Cuts a name at the first NUL and replaces both slash kinds with '_', so a name read from
        /// disk can never add path levels when joined to its parent.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c == '\0') break;
                sb.Append(c == '\\' || c == '/' ? '_' : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Reads a FAT12/16/32 volume and answers free-space questions from its first FAT copy, which
    /// is loaded whole into memory.
    /// </summary>
    internal sealed class FatVolume : IFreeSpaceMap
    {
        /// <summary>
        /// Limits how many clusters one directory may span when following its chain.
        /// </summary>
        private const int MaxDirectoryClusters = 65536;
        private readonly RawVolume volume;
        /// <summary>
        /// fatBits is 12, 16 or 32 and selects how Next decodes table entries.
        /// </summary>
        private int bytesPerSector, sectorsPerCluster, fatBits;
        /// <summary>
        /// rootDirOffset and rootDirBytes locate the fixed root area of FAT12/16; dataStart is the
        /// byte offset of cluster 2.
        /// </summary>
        private long clusterCount, rootDirOffset, rootDirBytes, dataStart;
        /// <summary>
        /// Zero on FAT12/16, where the root is not in a cluster chain.
        /// </summary>
        private uint rootCluster;
        /// <summary>
        /// Raw copy of the first allocation table; an entry of 0 means the cluster is free.
        /// </summary>
        private byte[] fat;
        private Encoding oemEncoding;
        public long ClusterBytes, VolumeBytes;
        public string TypeName;

        private FatVolume(RawVolume volume) { this.volume = volume; }

        /// <summary>
        /// Returns "FAT12", "FAT16" or "FAT32" for a plausible boot sector, else null. The type is
        /// chosen only by the count of data clusters, as FAT requires; for example 100,000 clusters
        /// gives FAT32 and 3,000 gives FAT12.
        /// </summary>
        public static string DetectType(byte[] boot)
        {
            // A boot sector needs the 0x55 0xAA signature at its end and a jump instruction in its
            // first byte.
            if (boot.Length < 512 || boot[510] != 0x55 || boot[511] != 0xAA) return null;
            if (boot[0] != 0xEB && boot[0] != 0xE9) return null;
            int bytesPerSector = BitConverter.ToUInt16(boot, 11), sectorsPerCluster = boot[13];
            int reserved = BitConverter.ToUInt16(boot, 14), fats = boot[16];
            if (bytesPerSector != 512 && bytesPerSector != 1024 && bytesPerSector != 2048 && bytesPerSector != 4096)
                return null;
            // Sectors per cluster must be a nonzero power of two; x & (x - 1) is zero only for
            // powers of two.
            if (sectorsPerCluster == 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0
                || reserved == 0 || fats == 0 || fats > 4) return null;
            int rootEntries = BitConverter.ToUInt16(boot, 17);
            // The 16-bit total and FAT sizes are zero on larger volumes, in which case the 32-bit
            // fields are used.
            long total = BitConverter.ToUInt16(boot, 19);
            if (total == 0) total = BitConverter.ToUInt32(boot, 32);
            long fatSize = BitConverter.ToUInt16(boot, 22);
            if (fatSize == 0) fatSize = BitConverter.ToUInt32(boot, 36);
            if (total == 0 || fatSize == 0) return null;
            // The fixed root area is rootEntries 32-byte slots rounded up to whole sectors; on
            // FAT32 rootEntries is 0, so it is empty.
            long rootSectors = (rootEntries * 32L + bytesPerSector - 1) / bytesPerSector;
            long dataSectors = total - (reserved + (long)fats * fatSize + rootSectors);
            if (dataSectors <= 0) return null;
            long clusters = dataSectors / sectorsPerCluster;
            if (clusters < 4085) return "FAT12";
            if (clusters >= 65525) return "FAT32";
            return "FAT16";
        }

        /// <summary>
        /// Lays out the volume from the boot sector and reads the first FAT; throws
        /// InvalidDataException if DetectType rejects the sector or the table is too big.
        /// </summary>
        public static FatVolume Read(RawVolume volume, byte[] boot, Action<string> log)
        {
            var fat = new FatVolume(volume);
            fat.TypeName = DetectType(boot);
            if (fat.TypeName == null) throw new InvalidDataException("Invalid FAT boot sector.");
            fat.fatBits = fat.TypeName == "FAT12" ? 12 : fat.TypeName == "FAT16" ? 16 : 32;

            fat.bytesPerSector = BitConverter.ToUInt16(boot, 11);
            fat.sectorsPerCluster = boot[13];
            int reserved = BitConverter.ToUInt16(boot, 14), numFats = boot[16];
            int rootEntries = BitConverter.ToUInt16(boot, 17);
            long total = BitConverter.ToUInt16(boot, 19);
            if (total == 0) total = BitConverter.ToUInt32(boot, 32);
            long fatSize = BitConverter.ToUInt16(boot, 22);
            if (fatSize == 0) fatSize = BitConverter.ToUInt32(boot, 36);
            long bps = fat.bytesPerSector;
            long rootSectors = (rootEntries * 32L + bps - 1) / bps;
            fat.ClusterBytes = bps * fat.sectorsPerCluster;
            fat.VolumeBytes = total * bps;
            // The fixed root directory follows the reserved sectors and all FAT copies, and the
            // data area follows the root.
            fat.rootDirOffset = (reserved + numFats * fatSize) * bps;
            fat.rootDirBytes = rootSectors * bps;
            fat.dataStart = (reserved + numFats * fatSize + rootSectors) * bps;
            fat.clusterCount = (total - reserved - numFats * fatSize - rootSectors) / fat.sectorsPerCluster;
            // On FAT32 the root directory starts at the cluster given in the boot sector;
            // elsewhere 0 marks the fixed root.
            fat.rootCluster = fat.fatBits == 32 ? BitConverter.ToUInt32(boot, 44) : 0;

            long fatBytes = fatSize * bps;
            // The table must fit one byte array indexed by int, so tables above 512 MiB are
            // refused.
            if (fatBytes > 0x20000000) throw new InvalidDataException("FAT table is too large.");
            fat.fat = new byte[fatBytes];
            // Only the first FAT copy is read; it starts right after the reserved sectors.
            volume.ReadAtExact(reserved * bps, fat.fat, 0, (int)fatBytes);
            // Short names are decoded with the system's OEM code page, falling back to ASCII if
            // that page is not available.
            try { fat.oemEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { fat.oemEncoding = Encoding.ASCII; }

            NtfsRecoveryEngine.SafeLog(log, string.Format("{0}: cluster {1} bytes, {2:N0} clusters.",
                fat.TypeName, fat.ClusterBytes, fat.clusterCount));
            return fat;
        }

        /// <summary>
        /// Returns the table entry for a cluster: 0 for free, otherwise the next cluster or an end
        /// or bad marker. Indexes past the table return an end marker, so chain walks stop there.
        /// </summary>
        private uint Next(uint cluster)
        {
            if (fatBits == 32)
            {
                long off = (long)cluster * 4;
                if (off + 4 > fat.Length) return 0x0FFFFFFF;
                // The top four bits of a FAT32 entry are not part of the cluster number, so they
                // are masked off.
                return BitConverter.ToUInt32(fat, (int)off) & 0x0FFFFFFF;
            }
            if (fatBits == 16)
            {
                long off = (long)cluster * 2;
                if (off + 2 > fat.Length) return 0xFFFF;
                return BitConverter.ToUInt16(fat, (int)off);
            }
            // FAT12 packs two 12-bit entries into three bytes. Cluster 2 reads bytes 3-4 and keeps
            // the low 12 bits; cluster 3 reads bytes 4-5 and keeps the high 12 bits.
            long off12 = cluster + cluster / 2;
            if (off12 + 2 > fat.Length) return 0x0FFF;
            int value = BitConverter.ToUInt16(fat, (int)off12);
            return (cluster & 1) == 0 ? (uint)(value & 0x0FFF) : (uint)(value >> 4);
        }

        /// <summary>
        /// Data cluster numbers run from 2 to clusterCount + 1.
        /// </summary>
        private bool IsValidCluster(uint cluster) { return cluster >= 2 && (long)cluster < clusterCount + 2; }

        /// <summary>
        /// Cluster 2 begins at dataStart, so cluster n lies (n - 2) clusters further on.
        /// </summary>
        private long ClusterOffset(uint cluster) { return dataStart + (cluster - 2L) * ClusterBytes; }

        /// <summary>
        /// Reports whether the byte lies in a cluster marked free; the boot area, FATs and fixed
        /// root always count as in use.
        /// </summary>
        public bool IsFree(long byteOffset)
        {
            if (byteOffset < dataStart) return false;
            long cluster = (byteOffset - dataStart) / ClusterBytes + 2;
            return cluster < clusterCount + 2 && Next((uint)cluster) == 0;
        }

        /// <summary>
        /// Walks directories depth-first from root and adds a candidate for each deleted file under
        /// scope; returns how many were added. An unreadable folder is logged and skipped, while
        /// cancellation throws.
        /// </summary>
        public int Scan(string root, string scope, string volumePath, List<RecoveryCandidate> candidates,
            HashSet<string> seenKeys, Action<string> log, CancellationToken cancel)
        {
            int found = 0;
            // Shared by every ReadDirectory call in the scan, so a cluster is read only once even
            // if several entries or loops point to it.
            var visited = new HashSet<uint>();
            var pending = new Stack<PendingDirectory>();
            pending.Push(new PendingDirectory()
            {
                Path = root.TrimEnd('\\'), Cluster = rootCluster, IsFixedRoot = fatBits != 32
            });
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                PendingDirectory dir = pending.Pop();
                byte[] data;
                try { data = ReadDirectory(dir, visited); }
                catch (IOException ex)
                {
                    NtfsRecoveryEngine.SafeLog(log, "Could not read folder " + dir.Path + ": " + ex.Message);
                    continue;
                }
                if (data == null) continue;
                foreach (var entry in ParseEntries(data))
                {
                    string fullPath = FatCommon.Join(dir.Path, entry.Name);
                    // Every entry inside a deleted folder is treated as deleted, even if its own
                    // marker was never cleared.
                    bool deleted = entry.IsDeleted || dir.IsDeleted;
                    if (entry.IsDirectory)
                    {
                        // A deleted folder is entered only while its first cluster is still free;
                        // once that cluster is reused its contents are no longer that folder.
                        if (IsValidCluster(entry.StartCluster) && FatCommon.ShouldDescend(fullPath, scope, root)
                            && (!deleted || Next(entry.StartCluster) == 0))
                            pending.Push(new PendingDirectory()
                            {
                                Path = fullPath, Cluster = entry.StartCluster, IsDeleted = deleted
                            });
                        continue;
                    }
                    // Live files are never candidates; only deleted ones inside the scope are.
                    if (!deleted || !NtfsRecoveryEngine.IsUnderDirectory(fullPath, scope)) continue;
                    string relative = NtfsRecoveryEngine.MakeRelativePath(scope, fullPath);
                    if (string.IsNullOrEmpty(relative)) continue;
                    // The key pairs path with start cluster and size, so the same entry found
                    // twice is listed once while different files with the same path are kept.
                    string key = relative + "|fat|" + entry.StartCluster + "|" + entry.Size;
                    if (!seenKeys.Add(key)) continue;
                    candidates.Add(BuildCandidate(entry, fullPath, relative, volumePath));
                    found++;
                }
            }
            return found;
        }

        /// <summary>
        /// Maps a deleted FAT file as one contiguous run from its start cluster, because the chain
        /// of a deleted file is cleared. Example: 10,000 bytes on 4096-byte clusters needs 3
        /// clusters; if 1 of them is in use again the condition becomes "Partly overwritten".
        /// </summary>
        private RecoveryCandidate BuildCandidate(FatEntry entry, string fullPath, string relativePath, string volumePath)
        {
            var candidate = FatCommon.NewCandidate(fullPath, relativePath, volumePath,
                entry.Size, entry.Modified, TypeName);
            if (entry.Size == 0)
            {
                candidate.Status = "Recoverable empty file";
                candidate.Condition = "Good";
                candidate.CanRecover = true;
                return candidate;
            }
            // A start cluster of 0 or beyond the volume leaves nothing to read.
            if (!IsValidCluster(entry.StartCluster))
            {
                candidate.Status = "Start cluster lost";
                candidate.CanRecover = false;
                return candidate;
            }
            long clusters = (entry.Size + ClusterBytes - 1) / ClusterBytes;
            // Clusters left from the start cluster to the end of the data area, which can cut a
            // file short.
            long available = clusterCount + 2 - entry.StartCluster;
            long read = Math.Min(clusters, available), stillAllocated = 0;
            // Any nonzero table entry means another file now owns that cluster.
            for (long i = 0; i < read; i++)
                if (Next((uint)(entry.StartCluster + i)) != 0) stillAllocated++;
            FatCommon.AddRun(candidate.DataRuns, ClusterOffset(entry.StartCluster), read * ClusterBytes);
            candidate.Condition = FatCommon.Assess(stillAllocated, read);
            candidate.Status = read < clusters ? "Partial: file runs past end of drive"
                : "Recoverable (assumes contiguous clusters)";
            candidate.CanRecover = true;
            return candidate;
        }

        /// <summary>
        /// Returns a directory's raw bytes: the fixed root area, a followed cluster chain for live
        /// folders, or consecutive clusters for deleted ones. Returns null when no cluster could be
        /// read.
        /// </summary>
        private byte[] ReadDirectory(PendingDirectory dir, HashSet<uint> visited)
        {
            if (dir.IsFixedRoot)
            {
                byte[] data = new byte[rootDirBytes];
                volume.ReadAtExact(rootDirOffset, data, 0, data.Length);
                return data;
            }
            var stream = new MemoryStream();
            var buffer = new byte[ClusterBytes];
            uint cluster = dir.Cluster;
            for (int count = 0; count < MaxDirectoryClusters && IsValidCluster(cluster); count++)
            {
                // Stops at a cluster already read anywhere in this scan, which also breaks loops
                // in the chain.
                if (!visited.Add(cluster)) break;
                volume.ReadAtExact(ClusterOffset(cluster), buffer, 0, buffer.Length);
                stream.Write(buffer, 0, buffer.Length);
                // A deleted folder's chain is gone, so its clusters are assumed to lie one after
                // another.
                if (dir.IsDeleted)
                {
                    // An unused last entry marks the end of the directory.
                    if (buffer[buffer.Length - 32] == 0 || count >= 63) break;
                    cluster++;
                    // Stops at the first following cluster that is in use, as that belongs to
                    // something else.
                    if (!IsValidCluster(cluster) || Next(cluster) != 0) break;
                }
                else cluster = Next(cluster);
            }
            return stream.Length == 0 ? null : stream.ToArray();
        }

        /// <summary>
        /// Turns 32-byte directory slots into entries, joining long-name pieces with the short
        /// entry they precede. Skips volume labels, the dot entries, and entries with empty names.
        /// </summary>
        private List<FatEntry> ParseEntries(byte[] data)
        {
            var entries = new List<FatEntry>();
            var parts = new List<string>();
            // Checksum of the long-name set being collected, or -1 when none is open.
            int lfnChecksum = -1;
            bool lfnValid = true;
            for (int off = 0; off + 32 <= data.Length; off += 32)
            {
                byte first = data[off];
                // A first byte of 0 marks the end of the used entries.
                if (first == 0) break;
                byte attributes = data[off + 11];
                if (attributes == 0x0F) // LFN entry
                {
                    // A live piece with bit 0x40 set starts a new long name. Deleted pieces have
                    // lost that byte, so a new set is begun whenever none is open.
                    if (first != 0xE5 && (first & 0x40) != 0) { parts.Clear(); lfnValid = true; lfnChecksum = data[off + 13]; }
                    else if (parts.Count == 0) { lfnValid = true; lfnChecksum = data[off + 13]; }
                    // Pieces that disagree on the checksum invalidate the whole name, and the
                    // short name is used instead.
                    if (data[off + 13] != lfnChecksum) lfnValid = false;
                    parts.Add(ReadLfnPart(data, off));
                    continue;
                }
                string longName = null;
                if (parts.Count > 0)
                {
                    if (lfnValid && LfnMatches(data, off, lfnChecksum))
                    {
                        StringBuilder sb = new StringBuilder();
                        // Pieces are stored last part first, so they are joined in reverse order
                        // of reading.
                        for (int i = parts.Count - 1; i >= 0; i--) sb.Append(parts[i]);
                        longName = sb.ToString();
                    }
                }
                parts.Clear();
                lfnChecksum = -1;
                if ((attributes & 0x08) != 0 || first == 0x2E) continue; // volume label / dot entries
                // 0xE5 as the first byte marks a deleted entry.
                bool deleted = first == 0xE5;
                var entry = new FatEntry
                {
                    IsDeleted = deleted,
                    IsDirectory = (attributes & 0x10) != 0,
                    Name = FatCommon.CleanName(longName ?? ShortName(data, off, deleted))
                };
                if (string.IsNullOrEmpty(entry.Name)) continue;
                // Only FAT32 keeps the high 16 bits of the start cluster; on FAT12/16 that field
                // is not used for them.
                uint high = fatBits == 32 ? BitConverter.ToUInt16(data, off + 20) : 0u;
                entry.StartCluster = (high << 16) | BitConverter.ToUInt16(data, off + 26);
                entry.Size = BitConverter.ToUInt32(data, off + 28);
                // The modified date is at offset 24 and the time at 22.
                entry.Modified = FatCommon.FromDos(BitConverter.ToUInt16(data, off + 24), BitConverter.ToUInt16(data, off + 22));
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Collects up to 13 UTF-16 characters of one long-name piece from its three scattered
        /// fields, stopping at NUL or 0xFFFF padding.
        /// </summary>
        private static string ReadLfnPart(byte[] data, int offset)
        {
            var sb = new StringBuilder(13);
            foreach (int index in new[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 })
            {
                char c = (char)BitConverter.ToUInt16(data, offset + index);
                if (c == '\0' || c == '\uFFFF') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks that a long name belongs to this short entry by its checksum. A deleted entry's
        /// first byte was replaced with 0xE5, so every first byte from 0x20 to 0xFF is tried and
        /// any match is accepted.
        /// </summary>
        private static bool LfnMatches(byte[] data, int offset, int checksum)
        {
            if (checksum < 0) return false;
            if (data[offset] != 0xE5) return ShortNameChecksum(data, offset, data[offset]) == checksum;
            for (int first = 0x20; first <= 0xFF; first++)
                if (ShortNameChecksum(data, offset, (byte)first) == checksum) return true;
            return false;
        }

        /// <summary>
        /// Rotates the 8-bit sum right by one and adds each of the 11 name bytes, with the first
        /// byte supplied by the caller.
        /// </summary>
        private static int ShortNameChecksum(byte[] data, int offset, byte firstByte)
        {
            int sum = 0;
            for (int i = 0; i < 11; i++)
            {
                byte b = i == 0 ? firstByte : data[offset + i];
                sum = (((sum & 1) << 7) + (sum >> 1) + b) & 0xFF;
            }
            return sum;
        }

        /// <summary>
        /// Builds an "8.3" name from the padded 11-byte field.
        /// </summary>
        private string ShortName(byte[] data, int offset, bool deleted)
        {
            var name = new byte[11];
            Buffer.BlockCopy(data, offset, name, 0, 11);
            // A stored 0x05 stands for a real first byte of 0xE5, which would otherwise read as
            // the deleted marker.
            if (name[0] == 0x05) name[0] = 0xE5;
            byte lowercase = data[offset + 12];
            string baseName = oemEncoding.GetString(name, 0, 8).TrimEnd(' ');
            string extension = oemEncoding.GetString(name, 8, 3).TrimEnd(' ');
            // A deleted entry's first character was overwritten, so it is shown as '_'.
            if (deleted && baseName.Length > 0) baseName = "_" + baseName.Substring(1);
            // Byte 12 flags a lowercase base name (0x08) and a lowercase extension (0x10).
            if ((lowercase & 0x08) != 0) baseName = baseName.ToLowerInvariant();
            if ((lowercase & 0x10) != 0) extension = extension.ToLowerInvariant();
            return extension.Length > 0 ? baseName + "." + extension : baseName;
        }

        /// <summary>
        /// One folder waiting on the scan stack; IsDeleted is passed down so children of a deleted
        /// folder count as deleted.
        /// </summary>
        private sealed class PendingDirectory { public string Path; public uint Cluster; public bool IsFixedRoot, IsDeleted; }
        private sealed class FatEntry
        {
            public string Name;
            public bool IsDeleted, IsDirectory;
            public uint StartCluster;
            public long Size;
            public DateTime Modified;
        }
    }

    /// <summary>
    /// Reads an exFAT volume, using the FAT for chains and the allocation bitmap to tell free
    /// clusters from used ones.
    /// </summary>
    internal sealed class ExFatVolume : IFreeSpaceMap
    {
        /// <summary>
        /// Caps any chain read through ReadChain at 64 MiB.
        /// </summary>
        private const long MaxDirectoryBytes = 64L * 1024 * 1024;
        private readonly RawVolume volume;
        private int bytesPerSectorShift, sectorsPerClusterShift;
        private long heapOffset, clusterCount;
        private uint rootCluster;
        /// <summary>
        /// bitmap stays null if it could not be loaded; IsAllocated then reports every cluster free
        /// and conditions stay "Unknown".
        /// </summary>
        private byte[] fat, bitmap;
        public long ClusterBytes, VolumeBytes;

        private ExFatVolume(RawVolume volume) { this.volume = volume; }

        /// <summary>
        /// Lays out the volume from the boot sector fields, loads the FAT, and then tries to load
        /// the bitmap from the root directory.
        /// </summary>
        public static ExFatVolume Read(RawVolume volume, byte[] boot, Action<string> log)
        {
            var exfat = new ExFatVolume(volume);
            exfat.bytesPerSectorShift = boot[108];
            exfat.sectorsPerClusterShift = boot[109];
            // Sectors must be 512 to 4096 bytes and clusters at most 32 MiB. For example, shifts 9
            // and 3 give 512-byte sectors and 4096-byte clusters.
            if (exfat.bytesPerSectorShift < 9 || exfat.bytesPerSectorShift > 12
                || exfat.sectorsPerClusterShift > 25 - exfat.bytesPerSectorShift)
                throw new InvalidDataException("Invalid exFAT boot sector.");

            long bytesPerSector = 1L << exfat.bytesPerSectorShift;
            long fatOffset = BitConverter.ToUInt32(boot, 80) * bytesPerSector;
            long fatLength = BitConverter.ToUInt32(boot, 84) * bytesPerSector;
            exfat.heapOffset = BitConverter.ToUInt32(boot, 88) * bytesPerSector;
            exfat.clusterCount = BitConverter.ToUInt32(boot, 92);
            exfat.rootCluster = BitConverter.ToUInt32(boot, 96);
            exfat.VolumeBytes = (long)BitConverter.ToUInt64(boot, 72) * bytesPerSector;
            exfat.ClusterBytes = bytesPerSector << exfat.sectorsPerClusterShift;

            // Only the entries for clusters 0 to clusterCount + 1 are read, at 4 bytes each, even
            // if the table area is larger.
            long readable = Math.Min(fatLength, (exfat.clusterCount + 2) * 4);
            if (readable <= 0 || readable > 0x20000000) throw new InvalidDataException("exFAT FAT table is too large.");
            exfat.fat = new byte[readable];
            volume.ReadAtExact(fatOffset, exfat.fat, 0, exfat.fat.Length);
            exfat.LoadBitmap(log);

            NtfsRecoveryEngine.SafeLog(log, string.Format("exFAT: cluster {0} bytes, {1:N0} clusters.",
                exfat.ClusterBytes, exfat.clusterCount));
            return exfat;
        }

        /// <summary>
        /// Finds the first root directory entry of type 0x81 and reads the bitmap that entry points
        /// to. Errors are logged, leaving bitmap null.
        /// </summary>
        private void LoadBitmap(Action<string> log)
        {
            try
            {
                // The root is read by following its FAT chain with no length limit beyond
                // ReadChain's cap.
                byte[] rootBytes = ReadChain(rootCluster, false, 0, false);
                for (int off = 0; rootBytes != null && off + 32 <= rootBytes.Length; off += 32)
                {
                    byte type = rootBytes[off];
                    if (type == 0) break;
                    if (type != 0x81) continue;
                    uint cluster = BitConverter.ToUInt32(rootBytes, off + 20);
                    long length = (long)BitConverter.ToUInt64(rootBytes, off + 24);
                    if (length <= 0 || length > 0x20000000) break;
                    byte[] data = ReadChain(cluster, false, length, false);
                    // The bitmap is kept only if the whole stated length was read; otherwise it
                    // stays null.
                    if (data != null && data.Length >= length) bitmap = data;
                    break;
                }
            }
            catch (Exception ex) { NtfsRecoveryEngine.SafeLog(log, "Could not read exFAT allocation bitmap: " + ex.Message); }
        }

        private bool IsValidCluster(uint cluster) { return cluster >= 2 && cluster < clusterCount + 2; }

        /// <summary>
        /// Returns the raw FAT entry, or an end marker past the table so chain walks stop.
        /// </summary>
        private uint Next(uint cluster)
        {
            long off = (long)cluster * 4;
            return off + 4 > fat.Length ? 0xFFFFFFFF : BitConverter.ToUInt32(fat, (int)off);
        }

        /// <summary>
        /// Bit n of the bitmap covers cluster n + 2. Clusters below 2 or past the bitmap count as
        /// allocated, and with no bitmap every cluster counts as free.
        /// </summary>
        private bool IsAllocated(long cluster)
        {
            if (bitmap == null) return false;
            long bit = cluster - 2;
            if (bit < 0 || (bit >> 3) >= bitmap.Length) return true;
            return (bitmap[bit >> 3] & (1 << (int)(bit & 7))) != 0;
        }

        private long ClusterOffset(long cluster) { return heapOffset + (cluster - 2) * ClusterBytes; }

        public bool IsFree(long byteOffset)
        {
            // Without a bitmap, any byte in the cluster heap is reported free and any byte before
            // it in use.
            if (byteOffset < heapOffset || bitmap == null) return byteOffset >= heapOffset;
            return !IsAllocated((byteOffset - heapOffset) / ClusterBytes + 2);
        }

        /// <summary>
        /// Reads the clusters of a chain into one array of whole clusters, capped at 64 MiB;
        /// returns null for an invalid first cluster. A known length also caps the cluster count.
        /// </summary>
        private byte[] ReadChain(uint first, bool contiguous, long length, bool deleted)
        {
            if (!IsValidCluster(first)) return null;
            List<long> chain = ChainClusters(first, contiguous, length, deleted);
            // The cap keeps a long or looping chain from producing a huge array.
            long readBytes = Math.Min(chain.Count * ClusterBytes, MaxDirectoryBytes);
            byte[] data = new byte[readBytes];
            int filled = 0;
            foreach (long cluster in chain)
            {
                if (filled >= readBytes) break;
                int count = (int)Math.Min(ClusterBytes, readBytes - filled);
                volume.ReadAtExact(ClusterOffset(cluster), data, filled, count);
                filled += count;
            }
            return data;
        }

        /// <summary>
        /// Lists the clusters to read, in order. FAT chains are followed when present; a deleted
        /// entry whose chain breaks early falls back to consecutive clusters.
        /// </summary>
        private List<long> ChainClusters(uint first, bool contiguous, long length, bool deleted)
        {
            // With a length the count is that many clusters rounded up, else unbounded, and it is
            // always limited by the 64 MiB cap.
            long maximum = length > 0 ? (length + ClusterBytes - 1) / ClusterBytes : long.MaxValue;
            maximum = Math.Min(maximum, Math.Max(1, MaxDirectoryBytes / ClusterBytes));
            var values = new List<long>();
            if (!contiguous)
            {
                var visited = new HashSet<uint>();
                for (uint c = first; values.Count < maximum && IsValidCluster(c) && visited.Add(c); c = Next(c))
                    values.Add(c);
                // With a length the chain is complete only if it reached the needed count; without
                // one any cluster counts.
                bool complete = length <= 0 ? values.Count > 0 : values.Count >= maximum;
                if (complete || !deleted) return values;
                values.Clear();
            }
            // Consecutive clusters from the first one, stopping at the end of the heap.
            for (long i = 0; i < maximum && first + i < clusterCount + 2; i++)
                values.Add(first + i);
            return values;
        }

        /// <summary>
        /// Walks directories depth-first like the FAT scan, but follows each folder's chain or
        /// contiguous run as its stream entry says. Returns how many candidates were added.
        /// </summary>
        public int Scan(string root, string scope, string volumePath, List<RecoveryCandidate> candidates,
            HashSet<string> seenKeys, Action<string> log, CancellationToken cancel)
        {
            int found = 0;
            var visited = new HashSet<uint>();
            var pending = new Stack<PendingDirectory>();
            pending.Push(new PendingDirectory() { Path = root.TrimEnd('\\'), FirstCluster = rootCluster });
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                PendingDirectory dir = pending.Pop();
                // Each folder is read at most once per scan, keyed by its first cluster, which
                // also breaks loops.
                if (!visited.Add(dir.FirstCluster)) continue;
                byte[] data;
                try { data = ReadChain(dir.FirstCluster, dir.NoFatChain, dir.Length, dir.IsDeleted); }
                catch (IOException ex)
                {
                    NtfsRecoveryEngine.SafeLog(log, "Could not read folder " + dir.Path + ": " + ex.Message);
                    continue;
                }
                if (data == null) continue;
                foreach (var entry in ParseEntries(data))
                {
                    string fullPath = FatCommon.Join(dir.Path, entry.Name);
                    bool deleted = entry.IsDeleted || dir.IsDeleted;
                    if (entry.IsDirectory)
                    {
                        // A deleted folder is entered only while its first cluster is free in the
                        // bitmap; with no bitmap every cluster looks free.
                        if (IsValidCluster(entry.FirstCluster) && FatCommon.ShouldDescend(fullPath, scope, root)
                            && (!deleted || !IsAllocated(entry.FirstCluster)))
                            pending.Push(new PendingDirectory()
                            {
                                Path = fullPath, FirstCluster = entry.FirstCluster,
                                NoFatChain = entry.NoFatChain, Length = entry.Size, IsDeleted = deleted
                            });
                        continue;
                    }
                    if (!deleted || !NtfsRecoveryEngine.IsUnderDirectory(fullPath, scope)) continue;
                    string relative = NtfsRecoveryEngine.MakeRelativePath(scope, fullPath);
                    if (string.IsNullOrEmpty(relative)) continue;
                    // Same de-duplication as in the FAT scan, with "exfat" in the key.
                    string key = relative + "|exfat|" + entry.FirstCluster + "|" + entry.Size;
                    if (!seenKeys.Add(key)) continue;
                    candidates.Add(BuildCandidate(entry, fullPath, relative, volumePath));
                    found++;
                }
            }
            return found;
        }

        /// <summary>
        /// Maps a deleted exFAT file cluster by cluster. It uses the FAT chain while it stays on
        /// free clusters, or else assumes consecutive clusters from the first. Example: 10,000
        /// bytes on 4096-byte clusters needs 3.
        /// </summary>
        private RecoveryCandidate BuildCandidate(ExFatEntry entry, string fullPath, string relativePath, string volumePath)
        {
            var candidate = FatCommon.NewCandidate(fullPath, relativePath, volumePath,
                entry.Size, entry.Modified, "exFAT");
            if (entry.Size == 0)
            {
                candidate.Status = "Recoverable empty file";
                candidate.Condition = "Good";
                candidate.CanRecover = true;
                return candidate;
            }
            if (!IsValidCluster(entry.FirstCluster))
            {
                candidate.Status = "Start cluster lost";
                candidate.CanRecover = false;
                return candidate;
            }
            // Clusters needed, rounded up; AddRun later joins neighbours into longer runs.
            long needed = (entry.Size + ClusterBytes - 1) / ClusterBytes;
            var chain = new List<long>();
            string status;
            // A file flagged as contiguous has no FAT chain, so its clusters are taken in order
            // from the first.
            if (entry.NoFatChain) status = "Recoverable (contiguous file)";
            else
            {
                var visited = new HashSet<uint>();
                // The chain is followed only across free clusters, since an allocated one now
                // belongs to another file.
                for (uint c = entry.FirstCluster; chain.Count < needed && IsValidCluster(c) && visited.Add(c) && !IsAllocated(c); c = Next(c))
                    chain.Add(c);
                status = chain.Count >= needed ? "Recoverable (FAT chain intact)" : "Recoverable (assumes contiguous clusters)";
                // A short chain is dropped so the contiguous guess below replaces it.
                if (chain.Count < needed) chain.Clear();
            }
            if (chain.Count == 0)
                for (long i = 0; i < needed && entry.FirstCluster + i < clusterCount + 2; i++) chain.Add(entry.FirstCluster + i);
            long stillAllocated = 0;
            foreach (long cluster in chain)
            {
                if (IsAllocated(cluster)) stillAllocated++;
                FatCommon.AddRun(candidate.DataRuns, ClusterOffset(cluster), ClusterBytes);
            }
            // Without a bitmap reuse cannot be judged.
            candidate.Condition = bitmap == null ? "Unknown" : FatCommon.Assess(stillAllocated, chain.Count);
            candidate.Status = chain.Count < needed ? "Partial: file runs past end of drive" : status;
            // Recoverable only if at least one cluster lies within the volume.
            candidate.CanRecover = chain.Count > 0;
            return candidate;
        }

        /// <summary>
        /// Reads entry sets: a file entry, its stream extension, then name entries of 15 UTF-16
        /// characters each. Sets that do not fit are skipped one slot at a time.
        /// </summary>
        private static List<ExFatEntry> ParseEntries(byte[] data)
        {
            var entries = new List<ExFatEntry>();
            int offset = 0;
            while (offset + 32 <= data.Length)
            {
                byte type = data[offset];
                if (type == 0) break;
                // Only file entries (type 0x85 live, 0x05 deleted) start a set; other slots are
                // skipped.
                if ((type & 0x7F) != 0x05) { offset += 32; continue; }
                // A clear high bit means the entry is no longer in use.
                bool deleted = (type & 0x80) == 0;
                int secondary = data[offset + 1];
                // A set needs the stream entry plus at least one name entry, and at most 17 name
                // entries for 255 characters; it must also fit in the data.
                if (secondary < 2 || secondary > 18 || offset + (secondary + 1) * 32 > data.Length)
                { offset += 32; continue; }
                int stream = offset + 32;
                // The next slot must be a stream extension in the same deleted-or-live state as
                // the file entry.
                if ((data[stream] & 0x7F) != 0x40 || ((data[stream] & 0x80) == 0) != deleted) { offset += 32; continue; }
                ExFatEntry entry = new ExFatEntry();
                entry.IsDeleted = deleted;
                // Attribute bit 0x10 marks a directory.
                entry.IsDirectory = (BitConverter.ToUInt16(data, offset + 4) & 0x10) != 0;
                // The modified timestamp holds the date in its high 16 bits and the time in its
                // low 16, in the same layout FromDos decodes.
                uint ts = BitConverter.ToUInt32(data, offset + 12);
                entry.Modified = FatCommon.FromDos((int)(ts >> 16), (int)(ts & 0xFFFF));
                // Flag bit 0x02 in the stream entry means the clusters are contiguous and not
                // listed in the FAT.
                entry.NoFatChain = (data[stream + 1] & 0x02) != 0;
                int nameLength = data[stream + 3];
                entry.FirstCluster = BitConverter.ToUInt32(data, stream + 20);
                entry.Size = (long)BitConverter.ToUInt64(data, stream + 24);
                var name = new StringBuilder(nameLength);
                // Name slots start two entries after the file entry; reading stops at the first
                // slot that is not a name entry.
                for (int n = 2; n <= secondary && name.Length < nameLength; n++)
                {
                    int slot = offset + n * 32;
                    if ((data[slot] & 0x7F) != 0x41) break;
                    for (int j = 0; j < 15 && name.Length < nameLength; j++)
                        name.Append((char)BitConverter.ToUInt16(data, slot + 2 + j * 2));
                }
                entry.Name = FatCommon.CleanName(name.ToString());
                // Sizes at or above 2^63 turn negative in the cast to long and are dropped.
                if (!string.IsNullOrEmpty(entry.Name) && entry.Size >= 0) entries.Add(entry);
                // Jumps past the whole set, including its secondary entries.
                offset += (secondary + 1) * 32;
            }
            return entries;
        }

        /// <summary>
        /// One exFAT folder waiting on the scan stack, with the chain mode and length from its
        /// stream entry.
        /// </summary>
        private sealed class PendingDirectory
        {
            public string Path; public uint FirstCluster;
            public bool NoFatChain, IsDeleted; public long Length;
        }
        private sealed class ExFatEntry
        {
            public string Name;
            public bool IsDeleted, IsDirectory, NoFatChain;
            public uint FirstCluster;
            public long Size;
            public DateTime Modified;
        }
    }
}
