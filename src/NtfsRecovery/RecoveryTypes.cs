/*
 * Defines the data passed between scanning, recovery and the UI. RecoveryCandidate pairs display
 * properties with internal fields that recovery needs to read a file's content, either resident
 * bytes or data runs on a volume, or a live source path. NtfsFreeSpace answers free-space queries
 * by converting byte offsets into cluster indexes. RecoverySummary tallies the outcomes of a
 * recovery run and renders them as one line.
 */
using System;
using System.Collections.Generic;

namespace NtfsRecovery {
    public sealed class RecoveryCandidate {
        public ulong RecordNumber { get; set; }
        public string OriginalPath { get; set; }
        public string RelativePath { get; set; }
        public long Size { get; set; }
        public string SizeText { get; set; }
        public DateTime Modified { get; set; }
        public string Storage { get; set; }
        public string Status { get; set; }
        public string Condition { get; set; }
        public string Source { get; set; }
        public bool CanRecover { get; set; }

        /// <summary>
        /// These internal fields hold where and how to read the content back and are not shown to
        /// the UI.
        /// </summary>
        internal string VolumePath;
        internal int ClusterSize;
        internal long DataSize;
        internal bool IsResident;
        internal byte[] ResidentData;
        internal List<DataRun> DataRuns;
        internal string LiveSourcePath;
    }

    public sealed class ScanOptions {
        public bool WholeDrive { get; set; }
        public bool DeepScan { get; set; }
    }

    internal sealed class NtfsFreeSpace : IFreeSpaceMap {
        private readonly ClusterBitmap bitmap;
        private readonly int clusterSize;
        public NtfsFreeSpace(ClusterBitmap bitmap, int clusterSize) {
            this.bitmap = bitmap;
            this.clusterSize = clusterSize;
        }
        /// <summary>
        /// Integer division maps the offset to its cluster; with 4096-byte clusters, offset 8200 is
        /// cluster 2. The cluster size must be non-zero.
        /// </summary>
        public bool IsFree(long byteOffset) { return !bitmap.IsAllocated(byteOffset / clusterSize); }
    }

    public sealed class RecoverySummary {
        public int Recovered { get; set; }
        public int Partial { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public long BytesWritten { get; set; }
        public bool Cancelled { get; set; }
        public string ToDisplayString() {
            string s = string.Format("Recovered: {0}, Partial: {1}, Skipped: {2}, Failed: {3}, Bytes written: {4}",
                Recovered, Partial, Skipped, Failed, NtfsRecoveryEngine.FormatBytes(BytesWritten));
            // For example, 3 recovered and 1 failed gives "Recovered: 3, Partial: 0, Skipped: 0,
            // Failed: 1, Bytes written: …", with " (cancelled)" added when the run was cancelled.
            return Cancelled ? s + " (cancelled)" : s;
        }
    }
}
