/*
 * Holds what Parse extracts from one MFT record and picks the names to show for it.
 * NtfsVolume.ResolveAttributeList later merges runs, size and flags from extension records into
 * the same object, setting AttributeListResolved once the runs form one gap-free sequence.
 * GetDisplayNames ranks the stored FILE_NAME entries by namespace and drops duplicates.
 */
using System;
using System.Collections.Generic;

namespace NtfsRecovery
{
    /// <summary>What a parsed MFT record tells us about the file it describes.</summary>
    internal sealed class FileRecordInfo
    {
        public long RecordNumber;
        public ushort Sequence;
        public bool IsDeleted;
        public bool IsDirectory;

        /// <summary>Base records own a file's names, attributes and data-runs. Other records are extensions.</summary>
        public bool IsBaseRecord;
        public long BaseRecordNumber;

        public bool HasAttributeList;
        public bool AttributeListResolved;
        public byte[] AttributeListData;
        public List<DataRun> AttributeListRuns;
        public long AttributeListSize;

        public bool HasData;
        /// <summary>
        /// True once the extent at VCN 0 has been seen, which is the source of DataSize and the
        /// compression and encryption flags.
        /// </summary>
        public bool HasFirstDataExtent;
        public bool IsResidentData;
        public bool IsCompressed;
        public bool IsEncrypted;
        public bool HasSparseRuns;
        public long DataSize;
        public DateTime Modified;
        /// <summary>
        /// Runs of the unnamed data stream; they are in VCN order within one record and are sorted
        /// after ResolveAttributeList merges extensions.
        /// </summary>
        public List<DataRun> DataRuns = new List<DataRun>();
        public List<FileNameEntry> Names = new List<FileNameEntry>(1);
        public byte[] ResidentData;

        /// <summary>Preferred file name: Win32/Win32AndDos entries first, then POSIX, then DOS-only names.</summary>
        public FileNameEntry GetBestName()
        {
            var displayNames = GetDisplayNames();
            if (displayNames.Count == 0)
                return null;
            return displayNames[0];
        }

        /// <summary>NTFS can store several names for one file. These are the names explorers usually expose.</summary>
        public List<FileNameEntry> GetDisplayNames()
        {
            var result = new List<FileNameEntry>();
            // Each of the three passes takes one namespace rank, and the first pass that finds any
            // name wins, so DOS-only names appear only when nothing else exists.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < Names.Count; i++)
                {
                    FileNameEntry entry = Names[i];
                    if (pass == 0)
                    {
                        if (entry.Namespace == 1 || entry.Namespace == 3)
                            AddUnique(result, entry);
                    }
                    else if (pass == 1 && entry.Namespace == 0)
                    {
                        AddUnique(result, entry);
                    }
                    else if (pass == 2 && entry.Namespace == 2)
                    {
                        AddUnique(result, entry);
                    }
                }

                if (result.Count > 0)
                    break;
            }
            return result;
        }

        private static void AddUnique(List<FileNameEntry> entries, FileNameEntry entry)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                // The same name, ignoring case, under the same parent is a duplicate; the same
                // name under different parents is kept as a separate entry.
                if (string.Equals(entries[i].Name, entry.Name, StringComparison.OrdinalIgnoreCase)
                    && entries[i].ParentIndex == entry.ParentIndex)
                    return;
            }
            entries.Add(entry);
        }
    }
}
