/*
 * Scans a drive-letter volume for deleted files and copies the chosen ones out. Scan opens the raw
 * volume read-only, first gathers items still held in the Recycle Bin, then reads the boot sector
 * to pick an NTFS, exFAT or FAT walker, and optionally runs a content carver that skips starts
 * already claimed by listed files. All sources share one key set, so a repeated key is listed
 * once. Recover later copies each candidate either from its live recycled file or by reading its
 * clusters off the raw volume, writing zeros for sparse, unreadable or unmapped bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace NtfsRecovery
{
    /// <summary>
    /// All members are static and keep no state between calls; each Scan and Recover opens and
    /// disposes its own volume handles.
    /// </summary>
    public static class NtfsRecoveryEngine
    {
        /// <summary>
        /// Upper bound for a recovery target path; longer paths are redirected by BuildOutputPath
        /// into a hashed _long-paths folder. It stays below the classic 260-character Windows path
        /// limit.
        /// </summary>
        private const int MaxOutputPathLength = 240;

        // Orphaned deleted items (parent folder can no longer be resolved) go here.
        internal const string OrphanFolderName = "$Orphan Files";

        /// <summary>
        /// Scans only the given folder, with no deep scan and no cancellation.
        /// </summary>
        public static List<RecoveryCandidate> Scan(string sourcePath, Action<string> log, Action<int, int> progress)
        {
            return Scan(sourcePath, false, log, progress, CancellationToken.None);
        }

        /// <summary>
        /// Same as above, but lets the caller widen the scope to every deleted item on the drive.
        /// </summary>
        public static List<RecoveryCandidate> Scan(string sourcePath, bool includeAllDeletedOnDrive, Action<string> log, Action<int, int> progress)
        {
            return Scan(sourcePath, includeAllDeletedOnDrive, log, progress, CancellationToken.None);
        }

        /// <summary>
        /// Recovers without a cancellation token; see the full overload for the rules.
        /// </summary>
        public static RecoverySummary Recover(List<RecoveryCandidate> candidates, string destinationRoot, Action<string> log, Action<int, int> progress)
        {
            return Recover(candidates, destinationRoot, log, progress, CancellationToken.None);
        }

        /// <summary>
        /// Maps the whole-drive flag onto ScanOptions and leaves DeepScan off.
        /// </summary>
        public static List<RecoveryCandidate> Scan(string sourcePath, bool includeAllDeletedOnDrive, Action<string> log, Action<int, int> progress, CancellationToken cancel)
        {
            return Scan(sourcePath, new ScanOptions { WholeDrive = includeAllDeletedOnDrive }, log, progress, cancel);
        }

        /// <summary>
        /// Returns the candidates sorted by relative path. Throws ArgumentException for a blank
        /// path and NotSupportedException for anything not rooted at a drive letter. Cancellation
        /// surfaces as OperationCanceledException from the scanning helpers.
        /// </summary>
        public static List<RecoveryCandidate> Scan(string sourcePath, ScanOptions options, Action<string> log, Action<int, int> progress, CancellationToken cancel)
        {
            if (string.IsNullOrWhiteSpace(sourcePath)) throw new ArgumentException("Source path is required.");
            // A null options object means the defaults: folder scope and no deep scan.
            if (options == null) options = new ScanOptions();

            // Normalizing strips trailing separators so the scope tests in IsUnderDirectory and
            // MakeRelativePath line up; for example E:\Docs\ becomes E:\Docs.
            string sourceDirectory = NormalizeDirectory(sourcePath);
            string driveRoot = Path.GetPathRoot(sourceDirectory);
            // A drive-letter root has at least three characters with a colon second, such as E:\;
            // a UNC root such as \\server\share fails the colon test.
            if (string.IsNullOrEmpty(driveRoot) || driveRoot.Length < 3 || driveRoot[1] != ':')
                throw new NotSupportedException("Only drive-letter paths are supported, for example E:\\ or C:\\Users\\Name.");

            // Builds the device path of the volume, so E:\ becomes \\.\E:, which RawVolume opens
            // for raw reads.
            string volumePath = @"\\.\" + char.ToUpperInvariant(driveRoot[0]) + ":";
            SafeLog(log, "Opening " + volumePath + " read-only.");

            // Every candidate's path must fall under this folder, and relative paths are made
            // against it.
            string scanScope = options.WholeDrive ? driveRoot : sourceDirectory;
            using (RawVolume volume = RawVolume.Open(volumePath))
            {
                // The first 512 bytes are the boot sector; DetectFileSystem and the FAT and exFAT
                // readers index into this buffer.
                byte[] boot = new byte[512];
                volume.ReadAtExact(0L, boot, 0, boot.Length);

                List<RecoveryCandidate> candidates = new List<RecoveryCandidate>();
                // Each source builds its own key shape, either path plus record number or path
                // plus recycled file, and this set drops repeats within one scan; comparison
                // ignores case.
                HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Recycle Bin items come first; they are live files and are later copied with
                // normal file I/O.
                int recycleBinCount = AddRecycleBinCandidates(driveRoot, scanScope, volumePath, candidates, seenKeys, log, cancel);

                // Stays null unless a file-system walker supplies an allocation view; the carver
                // receives it as is.
                IFreeSpaceMap freeSpace = null;
                // A non-positive length from the device is replaced below by the size the file
                // system reports. If it is still zero or less, the deep scan is skipped.
                long volumeBytes = volume.GetLength();
                bool typedScan = true;
                string fileSystem = DetectFileSystem(boot);
                SafeLog(log, "File system: " + fileSystem + ".");

                // With deep scan on, the record pass reports into the first half of a 0 to 1000
                // scale and carving into the second half; for example record 30 of 60 reports 250
                // of 1000.
                Action<int, int> mftProgress = progress;
                if (options.DeepScan)
                    mftProgress = delegate(int current, int total)
                    {
                        SafeProgress(progress, total > 0 ? (int)(current * 500L / total) : 0, 1000);
                    };

                if (fileSystem == "NTFS")
                {
                    NtfsVolume ntfs = NtfsVolume.Read(volume, log);
                    // A null bitmap is tolerated: there is then no free-space map, and cluster
                    // conditions stay Unknown.
                    ClusterBitmap bitmap = ntfs.ReadClusterBitmap(log);
                    if (bitmap != null) freeSpace = new NtfsFreeSpace(bitmap, ntfs.ClusterSize);
                    // Fallback size is total clusters times cluster size, for example 262144
                    // clusters of 4096 bytes gives 1 GB.
                    if (volumeBytes <= 0L) volumeBytes = ntfs.TotalClusters * ntfs.ClusterSize;
                    ScanNtfs(ntfs, bitmap, driveRoot, scanScope, options.WholeDrive, volumePath, candidates, seenKeys, log, mftProgress, cancel);
                }
                else if (fileSystem == "exFAT")
                {
                    ExFatVolume exfat = ExFatVolume.Read(volume, boot, log);
                    // The exFAT volume object serves as its own free-space map for the carver.
                    freeSpace = exfat;
                    if (volumeBytes <= 0L) volumeBytes = exfat.VolumeBytes;
                    int count = exfat.Scan(driveRoot, scanScope, volumePath, candidates, seenKeys, log, cancel);
                    SafeLog(log, string.Format("exFAT deleted entries in scope: {0}.", count));
                }
                else if (fileSystem.StartsWith("FAT", StringComparison.Ordinal))
                {
                    FatVolume fat = FatVolume.Read(volume, boot, log);
                    freeSpace = fat;
                    if (volumeBytes <= 0L) volumeBytes = fat.VolumeBytes;
                    int count = fat.Scan(driveRoot, scanScope, volumePath, candidates, seenKeys, log, cancel);
                    SafeLog(log, string.Format("{0} deleted entries in scope: {1}.", fat.TypeName, count));
                }
                else
                {
                    // Unrecognized file systems, ReFS included, still get a carving pass even when
                    // DeepScan is off.
                    typedScan = false;
                    SafeLog(log, "File system is not recognized (RAW, formatted or damaged). Running deep scan on the whole drive.");
                }

                if (options.DeepScan || !typedScan)
                {
                    if (volumeBytes <= 0L)
                    {
                        SafeLog(log, "Deep scan skipped: could not determine the drive size.");
                    }
                    else
                    {
                        // Collects the byte offset of each listed file's first run when that run
                        // is not sparse. The carver uses this to skip starts already covered; for
                        // example Lcn 1000 with 4096-byte clusters gives offset 4096000. Recycle
                        // Bin candidates have no runs and add nothing.
                        HashSet<long> alreadyPlaced = new HashSet<long>();
                        foreach (RecoveryCandidate candidate in candidates)
                            if (candidate.DataRuns != null && candidate.DataRuns.Count > 0 && !candidate.DataRuns[0].Sparse)
                                alreadyPlaced.Add(candidate.DataRuns[0].Lcn * candidate.ClusterSize);

                        Action<int, int> carveProgress = progress;
                        // When carving runs alone on an unrecognized drive, it reports its own
                        // progress unscaled. After a typed scan it maps into 500 to 1000, so 10 of
                        // 40 gives 625.
                        if (typedScan)
                            carveProgress = delegate(int current, int total)
                            {
                                SafeProgress(progress, 500 + (total > 0 ? (int)(current * 500L / total) : 0), 1000);
                            };

                        int carved = FileCarver.Carve(volume, volumeBytes, freeSpace, alreadyPlaced, volumePath, driveRoot, candidates, log, carveProgress, cancel);
                        SafeLog(log, string.Format("Deep scan found {0} file(s) by content.", carved));
                    }
                }

                // Case-insensitive path order groups equal names together; among them the most
                // recently modified comes first because right is compared with left.
                candidates.Sort(delegate(RecoveryCandidate left, RecoveryCandidate right)
                {
                    int pathOrder = string.Compare(left.RelativePath, right.RelativePath, StringComparison.OrdinalIgnoreCase);
                    if (pathOrder != 0) return pathOrder;
                    return right.Modified.CompareTo(left.Modified);
                });

                SafeLog(log, options.WholeDrive
                    ? "Scope: whole " + driveRoot + " drive."
                    : "Scope: " + sourceDirectory);
                SafeLog(log, string.Format("Recycle Bin matches: {0}.", recycleBinCount));
                SafeLog(log, string.Format("Found {0} recoverable/listable item(s).", candidates.Count));
                // The tips are logged only when nothing at all was found, and each one only when
                // its option is off.
                if (candidates.Count == 0)
                {
                    SafeLog(log, "Tip: normal Delete moves files to Recycle Bin first. If Recycle Bin was emptied, records may already be reused or their parent path may no longer resolve under this folder.");
                    if (!options.WholeDrive)
                    {
                        SafeLog(log, "Tip: check 'Show all deleted on drive' and scan again to see deleted records elsewhere on the drive, including orphans.");
                    }
                    if (!options.DeepScan)
                    {
                        SafeLog(log, "Tip: enable 'Deep scan' to search the drive by file content (works after format too).");
                    }
                }

                // Signals completion as 1 of 1, whichever scale was used before.
                SafeProgress(progress, 1, 1);
                return candidates;
            }
        }

        // Signature-based file-system identification from the boot sector.
        internal static string DetectFileSystem(byte[] boot)
        {
            // Bytes 3 to 10 hold the eight-character OEM name, padded with spaces, so the
            // comparisons include the trailing spaces. FAT detection is handed to
            // FatVolume.DetectType, and its name, which starts with FAT, is passed through. ReFS
            // is only labeled, which sends Scan to the carving path.
            string nameField = Encoding.ASCII.GetString(boot, 3, 8);
            if (nameField == "NTFS    ") return "NTFS";
            if (nameField == "EXFAT   ") return "exFAT";
            string fatType = FatVolume.DetectType(boot);
            if (fatType != null) return fatType;
            if (boot[3] == 'R' && boot[4] == 'e' && boot[5] == 'F' && boot[6] == 'S') return "ReFS (not supported, deep scan only)";
            return "Unknown";
        }

        /// <summary>
        /// Walks every base record that is deleted, is not a directory and has a name. Each display
        /// name whose parent chain resolves inside the scope becomes a candidate, so one record can
        /// yield several candidates with different relative paths. The four counters only feed the
        /// summary log line.
        /// </summary>
        private static void ScanNtfs(NtfsVolume ntfs, ClusterBitmap bitmap, string root, string scanScope, bool includeAllDeletedOnDrive, string volumePath, List<RecoveryCandidate> candidates, HashSet<string> seenKeys, Action<string> log, Action<int, int> progress, CancellationToken cancel)
        {
            Dictionary<long, FileRecordInfo> records = ntfs.ReadFileRecords(log, progress, cancel);
            int deletedFileRecords = 0;
            int pathResolvedNames = 0;
            int matchedNamesInScope = 0;
            int orphanCount = 0;
            foreach (FileRecordInfo info in records.Values)
            {
                // Directories and extension records are skipped here; directories serve only as
                // parents inside BuildPath.
                if (!info.IsDeleted || info.IsDirectory || !info.IsBaseRecord || info.Names.Count == 0)
                    continue;
                cancel.ThrowIfCancellationRequested();

                deletedFileRecords++;
                bool resolved = false;
                List<FileNameEntry> displayNames = info.GetDisplayNames();
                bool anyPathResolved = false;
                for (int i = 0; i < displayNames.Count; i++)
                {
                    FileNameEntry leafName = displayNames[i];
                    // BuildPath returns null when any ancestor is missing, reused or cyclic, and
                    // such a name does not count as path-resolved.
                    string fullPath = BuildPath(root, leafName, records);
                    if (string.IsNullOrEmpty(fullPath))
                        continue;

                    anyPathResolved = true;
                    pathResolvedNames++;
                    if (!IsUnderDirectory(fullPath, scanScope))
                        continue;

                    matchedNamesInScope++;
                    string relativePath = MakeRelativePath(scanScope, fullPath);
                    if (string.IsNullOrEmpty(relativePath))
                        continue;

                    // Keying by path and record number lets two records with the same path both
                    // appear, while the same name repeated within one record is added once.
                    string key = relativePath + "|" + info.RecordNumber;
                    if (!seenKeys.Add(key))
                        continue;
                    // The attribute list is resolved lazily, at most once per record, and only
                    // when a candidate is about to be built, because BuildCandidate checks
                    // AttributeListResolved.
                    if (!resolved)
                    {
                        ntfs.ResolveAttributeList(info);
                        resolved = true;
                    }
                    candidates.Add(BuildCandidate(info, fullPath, relativePath, volumePath, ntfs, bitmap, "Deleted record"));
                }

                // Parent folder cannot be resolved (parent record reused or damaged):
                // list the item under the orphan folder.
                if (!anyPathResolved && includeAllDeletedOnDrive && displayNames.Count > 0)
                {
                    // Only the first display name is used for an orphan, and only in whole-drive
                    // mode, because an unresolved path cannot be tested against a folder scope.
                    // For example report.docx on root E:\ becomes $Orphan Files\report.docx with
                    // full path E:\$Orphan Files\report.docx.
                    string orphanPath = OrphanFolderName + "\\" + displayNames[0].Name;
                    string orphanKey = orphanPath + "|" + info.RecordNumber;
                    // A repeated orphan key moves straight on to the next record.
                    if (!seenKeys.Add(orphanKey))
                        continue;
                    if (!resolved)
                        ntfs.ResolveAttributeList(info);
                    candidates.Add(BuildCandidate(info, root + orphanPath, orphanPath, volumePath, ntfs, bitmap, "Orphan (folder unknown)"));
                    orphanCount++;
                }
            }
            SafeLog(log, string.Format("MFT deleted records: {0} file record(s), {1} path-resolved name(s), {2} matched scope, {3} orphan(s).", deletedFileRecords, pathResolvedNames, matchedNamesInScope, orphanCount));
        }

        /// <summary>
        /// Processes candidates in order and does not stop on a single file's failure: the failure
        /// is counted and logged and the loop goes on. Raw volumes are opened on first use for each
        /// volume path and cached, so one handle serves every candidate from the same drive. The
        /// finally block disposes all of them. Cancellation stops the loop and sets Cancelled.
        /// </summary>
        public static RecoverySummary Recover(List<RecoveryCandidate> candidates, string destinationRoot, Action<string> log, Action<int, int> progress, CancellationToken cancel)
        {
            if (candidates == null) throw new ArgumentNullException("candidates");
            if (string.IsNullOrWhiteSpace(destinationRoot)) throw new ArgumentException("Destination folder is required.");

            string destination = NormalizeDirectory(destinationRoot);
            // Creates the destination tree first, so an unusable destination throws before any
            // candidate is touched.
            Directory.CreateDirectory(destination);
            RecoverySummary summary = new RecoverySummary();
            Dictionary<string, RawVolume> openedVolumes = new Dictionary<string, RawVolume>(StringComparer.OrdinalIgnoreCase);

            try
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    // Checked between files; during a copy, cancellation arrives as
                    // OperationCanceledException in the catch below.
                    if (cancel.IsCancellationRequested)
                    {
                        summary.Cancelled = true;
                        SafeLog(log, "Recovery cancelled.");
                        break;
                    }

                    RecoveryCandidate candidate = candidates[i];
                    // Progress is reported before each item, so inside the loop the last report is
                    // count minus one of count; the call after the loop completes it.
                    SafeProgress(progress, i, candidates.Count);

                    // Null entries and those the scan marked unrecoverable count as skipped, not
                    // as failed.
                    if (candidate == null || !candidate.CanRecover)
                    {
                        summary.Skipped++;
                        continue;
                    }

                    string targetPath = null;
                    try
                    {
                        // The target comes from the cleaned relative path and is then made unique
                        // with the record number in the suffix; Recycle Bin items carry record
                        // number zero.
                        targetPath = GetUniquePath(BuildOutputPath(destination, candidate.RelativePath), candidate.RecordNumber);
                        string directory = Path.GetDirectoryName(targetPath);
                        Directory.CreateDirectory(directory);

                        long written;
                        long missing = 0;
                        // Recycle Bin items still exist as files and are copied through the file
                        // system; everything else is read from the raw volume.
                        if (!string.IsNullOrEmpty(candidate.LiveSourcePath))
                        {
                            written = CopyLiveFile(candidate.LiveSourcePath, targetPath, cancel);
                        }
                        else
                        {
                            RawVolume volume;
                            if (!openedVolumes.TryGetValue(candidate.VolumePath, out volume))
                            {
                                volume = RawVolume.Open(candidate.VolumePath);
                                openedVolumes[candidate.VolumePath] = volume;
                            }

                            written = WriteCandidate(volume, candidate, targetPath, cancel, out missing);
                        }
                        // Restores the recorded modification time; errors are ignored, so they
                        // never turn a copied file into a failure.
                        TrySetModified(targetPath, candidate.Modified);

                        summary.BytesWritten += written;
                        // Any zero-filled byte makes the file Partial rather than Recovered, yet
                        // its bytes still count towards BytesWritten.
                        if (missing > 0)
                        {
                            summary.Partial++;
                            SafeLog(log, string.Format("Partial: {0} ({1} unreadable, zero-filled)", candidate.RelativePath, FormatBytes(missing)));
                        }
                        else
                        {
                            summary.Recovered++;
                            SafeLog(log, "Recovered: " + candidate.RelativePath);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Removes the half-written target so a cancelled copy does not look
                        // finished. targetPath is still null when cancellation comes before a
                        // target is chosen, and TryDelete ignores null.
                        TryDelete(targetPath);
                        summary.Cancelled = true;
                        SafeLog(log, "Recovery cancelled.");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error, such as an I/O failure or an existing file at
                        // CreateNew, is counted, and the loop moves on to the next candidate.
                        summary.Failed++;
                        SafeLog(log, "Failed: " + candidate.RelativePath + " - " + ex.Message);
                    }
                }

                SafeProgress(progress, candidates.Count, candidates.Count);
                return summary;
            }
            finally
            {
                // Every cached raw volume handle is disposed, even after an exception or a
                // cancelled loop.
                foreach (RawVolume volume in openedVolumes.Values)
                    volume.Dispose();
            }
        }

        /// <summary>
        /// Returns an empty string when either path is blank or the two are on different drives;
        /// otherwise it returns a warning. The nested-folder case is tested first because it is
        /// also a same-drive case.
        /// </summary>
        public static string SourceWarning(string sourcePath, string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(destinationPath)) return string.Empty;
            string sourceDirectory = NormalizeDirectory(sourcePath);
            string destinationDirectory = NormalizeDirectory(destinationPath);
            string sourceRoot = Path.GetPathRoot(sourceDirectory);
            string destinationRoot = Path.GetPathRoot(destinationDirectory);

            if (string.Equals(sourceDirectory, destinationDirectory, StringComparison.OrdinalIgnoreCase) ||
                IsUnderDirectory(destinationDirectory, sourceDirectory))
                return "Warning: recovery output is inside the source folder. Choose another folder or drive to avoid overwriting recoverable data.";

            if (string.Equals(sourceRoot, destinationRoot, StringComparison.OrdinalIgnoreCase))
                return "Warning: destination is on the same drive. Writing there can overwrite deleted data before recovery finishes.";

            return string.Empty;
        }

        /// <summary>
        /// Compares the two path roots ignoring case; any path error yields false instead of an
        /// exception.
        /// </summary>
        public static bool IsSameDrive(string sourcePath, string destinationPath)
        {
            try
            {
                return string.Equals(Path.GetPathRoot(Path.GetFullPath(sourcePath)), Path.GetPathRoot(Path.GetFullPath(destinationPath)), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static int AddRecycleBinCandidates(string driveRoot, string scanScope, string volumePath, List<RecoveryCandidate> candidates, HashSet<string> seenKeys, Action<string> log, CancellationToken cancel)
        {
            int found = 0;
            string recycleBin = Path.Combine(driveRoot, "$Recycle.Bin");
            if (!Directory.Exists(recycleBin))
                return found;

            SafeLog(log, "Checking active Recycle Bin entries.");
            string[] userFolders;
            try
            {
                userFolders = Directory.GetDirectories(recycleBin);
            }
            catch (Exception ex)
            {
                SafeLog(log, "Could not read Recycle Bin: " + ex.Message);
                return found;
            }

            foreach (string userFolder in userFolders)
            {
                cancel.ThrowIfCancellationRequested();
                string[] infoFiles;
                try
                {
                    infoFiles = Directory.GetFiles(userFolder, "$I*");
                }
                catch (Exception ex)
                {
                    SafeLog(log, "Skipped Recycle Bin folder " + Path.GetFileName(userFolder) + ": " + ex.Message);
                    continue;
                }

                foreach (string infoPath in infoFiles)
                {
                    RecycleBinEntry entry;
                    if (!TryReadRecycleBinEntry(infoPath, out entry))
                        continue;

                    // A recycled entry may be a single file or a whole folder; an entry whose $R
                    // item is gone adds nothing.
                    if (File.Exists(entry.RecycledPath))
                    {
                        if (AddRecycledFile(entry.RecycledPath, entry.OriginalPath, scanScope, volumePath, candidates, seenKeys))
                            found++;
                    }
                    else if (Directory.Exists(entry.RecycledPath))
                    {
                        found += AddRecycledFolder(entry, scanScope, volumePath, candidates, seenKeys, log, cancel);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Walks a recycled folder depth-first with an explicit stack and maps each file back to
        /// its original location by swapping the recycled folder prefix for the original folder
        /// path. For example $Rabc\sub\a.txt with original E:\Work becomes E:\Work\sub\a.txt. A
        /// folder whose listing fails is logged, and the walk goes on with the rest of the stack.
        /// </summary>
        private static int AddRecycledFolder(RecycleBinEntry entry, string scanScope, string volumePath, List<RecoveryCandidate> candidates, HashSet<string> seenKeys, Action<string> log, CancellationToken cancel)
        {
            int found = 0;
            Stack<string> pending = new Stack<string>();
            pending.Push(entry.RecycledPath);

            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                string current = pending.Pop();
                try
                {
                    foreach (string directory in Directory.GetDirectories(current))
                        pending.Push(directory);

                    foreach (string file in Directory.GetFiles(current))
                    {
                        // Strips the recycled folder prefix and the separator after it to get the
                        // file's path within the folder.
                        string childRelative = file.Substring(entry.RecycledPath.Length).TrimStart('\\');
                        string originalPath = entry.OriginalPath + "\\" + childRelative;
                        if (AddRecycledFile(file, originalPath, scanScope, volumePath, candidates, seenKeys))
                            found++;
                    }
                }
                catch (Exception ex)
                {
                    SafeLog(log, "Could not read recycled folder " + current + ": " + ex.Message);
                }
            }

            return found;
        }

        /// <summary>
        /// Returns true only when the original path is under the scope and the key is new. The key
        /// combines the relative path with the recycled path, so two recycled copies of the same
        /// original both appear. Size and time fall back to zero and MinValue when the file cannot
        /// be queried, and MinValue keeps TrySetModified from changing the output.
        /// </summary>
        private static bool AddRecycledFile(string recycledPath, string originalPath, string scanScope, string volumePath, List<RecoveryCandidate> candidates, HashSet<string> seenKeys)
        {
            if (!IsUnderDirectory(originalPath, scanScope))
                return false;

            string relativePath = MakeRelativePath(scanScope, originalPath);
            if (string.IsNullOrEmpty(relativePath) || !seenKeys.Add(relativePath + "|bin|" + recycledPath))
                return false;

            long size = 0;
            DateTime modified = DateTime.MinValue;
            try
            {
                FileInfo info = new FileInfo(recycledPath);
                size = info.Length;
                modified = info.LastWriteTime;
            }
            catch
            {
            }

            // A set LiveSourcePath tells Recover to copy through the file system; no data runs or
            // cluster size are set.
            candidates.Add(new RecoveryCandidate
            {
                RecordNumber = 0,
                OriginalPath = originalPath,
                RelativePath = relativePath,
                Size = size,
                SizeText = FormatBytes(size),
                Storage = "Recycle Bin",
                Source = "Recycle Bin",
                Status = "Recoverable from Recycle Bin",
                Condition = "Intact",
                Modified = modified,
                CanRecover = true,
                VolumePath = volumePath,
                LiveSourcePath = recycledPath
            });

            return true;
        }

        private static bool TryReadRecycleBinEntry(string infoPath, out RecycleBinEntry entry)
        {
            entry = null;
            string fileName = Path.GetFileName(infoPath);
            if (string.IsNullOrEmpty(fileName) || !fileName.StartsWith("$I", StringComparison.OrdinalIgnoreCase))
                return false;

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(infoPath);
            }
            catch
            {
                return false;
            }

            // Both layouts tried by ExtractRecycleOriginalPath start their path data at offset 24
            // or later, so shorter content holds no path.
            if (bytes.Length < 24)
                return false;

            string originalPath = ExtractRecycleOriginalPath(bytes);
            if (string.IsNullOrEmpty(originalPath))
                return false;

            try
            {
                // NormalizeDirectory trims a trailing separator here, which keeps the
                // concatenation in AddRecycledFolder to a single backslash.
                entry = new RecycleBinEntry
                {
                    OriginalPath = NormalizeDirectory(originalPath),
                    RecycledPath = Path.Combine(Path.GetDirectoryName(infoPath), "$R" + fileName.Substring(2))
                };
                return true;
            }
            catch
            {
                entry = null;
                return false;
            }
        }

        /// <summary>
        /// Tries two layouts. First, a 32-bit character count at offset 24 followed by that many
        /// UTF-16 code units at offset 28, accepted only if it fits the buffer and looks absolute;
        /// for example count 12 needs at least 28 + 24 = 52 bytes. Otherwise it reads UTF-16 from
        /// offset 24 up to the first aligned pair of zero bytes.
        /// </summary>
        private static string ExtractRecycleOriginalPath(byte[] bytes)
        {
            if (bytes.Length >= 30)
            {
                int charCount = BitConverter.ToInt32(bytes, 24);
                // The upper bound and the long arithmetic keep a corrupt count from overflowing or
                // reading past the end of the buffer.
                if (charCount > 0 && charCount < 32768 && 28L + charCount * 2L <= bytes.Length)
                {
                    string path = Encoding.Unicode.GetString(bytes, 28, charCount * 2).TrimEnd('\0');
                    if (LooksLikeAbsolutePath(path))
                        return path;
                }
            }

            int end = 24;
            // Steps two bytes at a time so the terminator search stays aligned to UTF-16 code
            // units; with no terminator, end stops at the last whole code unit.
            while (end + 1 < bytes.Length)
            {
                if (bytes[end] == 0 && bytes[end + 1] == 0)
                    break;
                end += 2;
            }

            if (end > 24)
            {
                string path = Encoding.Unicode.GetString(bytes, 24, end - 24).TrimEnd('\0');
                if (LooksLikeAbsolutePath(path))
                    return path;
            }

            return null;
        }

        private static bool LooksLikeAbsolutePath(string path)
        {
            // Accepts drive-letter paths with either separator, such as C:\x or C:/x, and
            // UNC-style paths that begin with two backslashes.
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
                return true;
            return path.StartsWith("\\\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the record's data description into a candidate, then decides recoverability in a
        /// fixed priority order: no data, compressed or encrypted, lost attribute list, resident,
        /// no runs, invalid runs, and finally usable runs. The first matching case sets Storage,
        /// Status and CanRecover. Condition stays Unknown except for resident data, empty files
        /// and, when a bitmap exists, the bitmap's assessment.
        /// </summary>
        private static RecoveryCandidate BuildCandidate(FileRecordInfo info, string fullPath, string relativePath, string volumePath, NtfsVolume ntfs, ClusterBitmap bitmap, string source)
        {
            RecoveryCandidate candidate = new RecoveryCandidate();
            candidate.RecordNumber = (ulong)info.RecordNumber;
            candidate.OriginalPath = fullPath;
            candidate.RelativePath = relativePath;
            candidate.Size = info.DataSize;
            candidate.SizeText = FormatBytes(info.DataSize);
            candidate.VolumePath = volumePath;
            candidate.ClusterSize = ntfs.ClusterSize;
            candidate.DataSize = info.DataSize;
            candidate.IsResident = info.IsResidentData;
            candidate.ResidentData = info.ResidentData;
            candidate.DataRuns = info.DataRuns;
            candidate.Modified = info.Modified;
            candidate.Source = source;
            candidate.Condition = "Unknown";

            if (!info.HasData)
            {
                candidate.Storage = "None";
                candidate.Status = "No unnamed data stream";
                candidate.CanRecover = false;
            }
            else if (info.IsCompressed || info.IsEncrypted)
            {
                candidate.Storage = info.IsResidentData ? "Resident" : "Non-resident";
                candidate.Status = info.IsEncrypted ? "Unsupported encrypted (EFS) file" : "Unsupported NTFS-compressed file";
                candidate.CanRecover = false;
            }
            else if (info.HasAttributeList && !info.AttributeListResolved)
            {
                candidate.Storage = "Non-resident";
                candidate.Status = "Extension records reused; data map lost";
                candidate.CanRecover = false;
            }
            else if (info.IsResidentData)
            {
                candidate.Storage = "Resident";
                candidate.Status = "Recoverable";
                candidate.Condition = "Good";
                candidate.CanRecover = true;
            }
            else if (info.DataRuns == null || info.DataRuns.Count == 0)
            {
                candidate.Storage = "Non-resident";
                // An empty non-resident stream has no runs and is recoverable as a zero-byte file;
                // a non-empty one without runs is not.
                candidate.Status = info.DataSize == 0 ? "Recoverable empty file" : "No data runs";
                candidate.Condition = info.DataSize == 0 ? "Good" : "Unknown";
                candidate.CanRecover = info.DataSize == 0;
            }
            else if (!ntfs.RunsAreValid(info.DataRuns))
            {
                candidate.Storage = "Non-resident";
                candidate.Status = "Invalid data runs (record damaged)";
                candidate.CanRecover = false;
            }
            else
            {
                candidate.Storage = info.HasSparseRuns ? "Non-resident sparse" : "Non-resident";
                candidate.Status = info.HasSparseRuns ? "Recoverable with zero-filled sparse runs" : "Recoverable";
                candidate.CanRecover = true;
                // Condition comes from the bitmap's Assess of the runs against the data size;
                // without a bitmap it stays Unknown.
                candidate.Condition = bitmap == null ? "Unknown" : bitmap.Assess(info.DataRuns, info.DataSize, ntfs.ClusterSize);
            }

            return candidate;
        }

        /// <summary>
        /// Writes a raw-volume candidate to a new file and returns the number of bytes written.
        /// missing receives how many of those are zeros written in place of unreadable or unmapped
        /// data. Resident data is written directly, an empty stream yields an empty file, and
        /// otherwise runs are copied in order until DataSize bytes exist.
        /// </summary>
        private static long WriteCandidate(RawVolume volume, RecoveryCandidate candidate, string targetPath, CancellationToken cancel, out long missing)
        {
            missing = 0;
            if (candidate.IsResident)
            {
                byte[] bytes = candidate.ResidentData ?? new byte[0];
                // Writes the smaller of the declared size and the available bytes, so a short
                // resident buffer writes only what exists, without padding.
                int count = (int)Math.Min(candidate.DataSize, bytes.Length);
                // CreateNew makes an existing file an error; GetUniquePath chose a free name just
                // before.
                using (FileStream output = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (count > 0) output.Write(bytes, 0, count);
                }
                return count;
            }

            if (candidate.DataSize == 0)
            {
                using (new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                return 0;
            }

            if (candidate.DataRuns == null || candidate.DataRuns.Count == 0)
                throw new InvalidOperationException("No data runs are available.");

            const int bufferSize = 1024 * 1024;
            byte[] buffer = new byte[bufferSize];
            // This buffer is never written into, so it stays all zeros and is reused for every
            // sparse or unreadable stretch.
            byte[] zeroBuffer = new byte[bufferSize];
            long remaining = candidate.DataSize;
            long written = 0;

            using (FileStream output = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize))
            {
                for (int index = 0; index < candidate.DataRuns.Count && remaining > 0; index++)
                {
                    cancel.ThrowIfCancellationRequested();
                    DataRun run = candidate.DataRuns[index];
                    long runLength = run.Clusters * candidate.ClusterSize;
                    // The last run usually extends past the end of the file, and the cap on
                    // remaining trims that slack. For example, DataSize 10000 with 4096-byte
                    // clusters and one 3-cluster run copies 10000 of 12288 bytes.
                    long bytesToCopy = Math.Min(runLength, remaining);

                    // Sparse runs are holes in the file: they are written as zeros but not counted
                    // as missing.
                    if (run.Sparse)
                    {
                        WriteZeros(output, zeroBuffer, bytesToCopy);
                        remaining -= bytesToCopy;
                        written += bytesToCopy;
                        continue;
                    }

                    if (run.Lcn < 0)
                        throw new InvalidOperationException("Invalid logical cluster number in data run.");

                    // Logical cluster number times cluster size gives the run's byte offset on the
                    // volume; for example Lcn 2000 with 4096-byte clusters starts at 8192000.
                    long offset = run.Lcn * candidate.ClusterSize;
                    long runMissing;
                    long copied = CopyFromVolume(volume, offset, output, buffer, zeroBuffer, bytesToCopy, cancel, out runMissing);
                    missing += runMissing;
                    remaining -= copied;
                    written += copied;
                }

                // Runs that end short of DataSize leave a tail. The tail is padded with zeros and
                // counted as missing, so the output keeps its declared size.
                if (remaining > 0)
                {
                    WriteZeros(output, zeroBuffer, remaining);
                    missing += remaining;
                    written += remaining;
                }
            }

            return written;
        }

        /// <summary>
        /// Copies a recycled file with normal file I/O and returns the output length. The sharing
        /// flags allow the open while other handles have the file open for reading, writing or
        /// deletion.
        /// </summary>
        private static long CopyLiveFile(string sourcePath, string targetPath, CancellationToken cancel)
        {
            using (FileStream input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream output = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[1024 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                }
                return output.Length;
            }
        }

        /// <summary>
        /// Copies bytesToCopy bytes from a volume offset in chunks the size of the buffer, always
        /// producing exactly that many bytes of output. A chunk whose read throws is retried in 4
        /// KB pieces. A read of zero or less ends the copy and pads the remainder with zeros, and
        /// unreadable counts every zero-filled byte.
        /// </summary>
        private static long CopyFromVolume(RawVolume volume, long offset, FileStream output, byte[] buffer, byte[] zeroBuffer, long bytesToCopy, CancellationToken cancel, out long unreadable)
        {
            unreadable = 0;
            long copied = 0;
            while (copied < bytesToCopy)
            {
                cancel.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min(buffer.Length, bytesToCopy - copied);
                int read;
                try
                {
                    // ReadAt may return fewer bytes than requested; only those bytes are written,
                    // and the next pass continues from there.
                    read = volume.ReadAt(offset + copied, buffer, 0, chunk);
                }
                catch (IOException)
                {
                    // One unreadable sector shall not discard the whole file: read the rest block by block.
                    read = ReadBlockTolerant(volume, offset + copied, buffer, chunk, ref unreadable);
                }
                if (read <= 0)
                {
                    // Nothing more can be read: pad the rest and stop.
                    WriteZeros(output, zeroBuffer, bytesToCopy - copied);
                    unreadable += bytesToCopy - copied;
                    return bytesToCopy;
                }
                output.Write(buffer, 0, read);
                copied += read;
            }
            return copied;
        }

        // Reads a block in 4 KB sub-blocks; unreadable sub-blocks are returned as zeros.
        private static int ReadBlockTolerant(RawVolume volume, long offset, byte[] buffer, int count, ref long unreadable)
        {
            // Failing sub-blocks are cleared because the buffer may still hold data from an
            // earlier chunk. Every byte of count ends up either read or counted as unreadable, so
            // the full count is returned. For example, a 1 MB chunk with one bad sub-block returns
            // 1048576 with 4096 counted unreadable.
            const int subBlock = 4096;
            int copied = 0;
            while (copied < count)
            {
                int chunk = Math.Min(subBlock, count - copied);
                try
                {
                    volume.ReadAtExact(offset + copied, buffer, copied, chunk);
                }
                catch (IOException)
                {
                    Array.Clear(buffer, copied, chunk);
                    unreadable += chunk;
                }
                copied += chunk;
            }
            return count;
        }

        private static void WriteZeros(FileStream output, byte[] zeroBuffer, long bytesToWrite)
        {
            // Writes in pieces no larger than the zero buffer; a count of zero or less writes
            // nothing.
            long remaining = bytesToWrite;
            while (remaining > 0)
            {
                int chunk = (int)Math.Min(zeroBuffer.Length, remaining);
                output.Write(zeroBuffer, 0, chunk);
                remaining -= chunk;
            }
        }

        /// <summary>
        /// Rebuilds a full path by climbing parent references from the name up to record 5, the
        /// NTFS root directory, and then reversing the collected names. It returns null when a
        /// parent is missing, not a directory, reused, or unnamed, or when the chain loops or goes
        /// deeper than 512 levels. For example, report.docx under Docs, with root E:\, yields
        /// E:\Docs\report.docx.
        /// </summary>
        private static string BuildPath(string root, FileNameEntry leafName, Dictionary<long, FileRecordInfo> records)
        {
            List<string> parts = new List<string>();
            parts.Add(leafName.Name);
            long parentIndex = leafName.ParentIndex;
            ushort parentSequence = leafName.ParentSequence;
            HashSet<long> visited = new HashSet<long>();

            while (parentIndex != 5)
            {
                // visited catches loops in damaged records, and the count limit bounds very deep
                // chains; a parent index of zero or less means no valid reference.
                if (parentIndex <= 0 || visited.Count >= 512 || !visited.Add(parentIndex))
                    return null;

                FileRecordInfo parent;
                if (!records.TryGetValue(parentIndex, out parent) || !parent.IsDirectory)
                    return null;
                // The parent record may have been reused by another file: accept the
                // recorded sequence or one where deleted folders keep old-sequence references.
                if (!SequenceMatches(parent, parentSequence))
                    return null;

                // Only the parent's best name is followed, so each folder adds one name even if it
                // has several.
                FileNameEntry parentName = parent.GetBestName();
                if (parentName == null || string.IsNullOrEmpty(parentName.Name) || parentName.Name == ".")
                    return null;

                parts.Add(parentName.Name);
                parentIndex = parentName.ParentIndex;
                parentSequence = parentName.ParentSequence;
            }

            parts.Reverse();
            return root + string.Join("\\", parts.ToArray());
        }

        // NTFS marks a deleted record's sequence field with sequence+1, so a stale
        // folder reference looks like "sequence minus one" as well as "sequence".
        private static bool SequenceMatches(FileRecordInfo parent, ushort expected)
        {
            // Zero means the reference carries no sequence and is accepted. For example, expected
            // 7 matches a parent with sequence 7, or a deleted parent with sequence 8, while a
            // deleted parent at 9 is treated as reused. The ushort cast wraps, so 65535 pairs with
            // 0.
            if (expected == 0 || parent.Sequence == expected)
                return true;
            return parent.IsDeleted && parent.Sequence == (ushort)(expected + 1);
        }

        /// <summary>
        /// Trims spaces, expands to a full path and strips trailing backslashes, but never below
        /// the root, so E:\Docs\ becomes E:\Docs while E:\ stays E:\.
        /// </summary>
        internal static string NormalizeDirectory(string path)
        {
            string normalized = Path.GetFullPath(path.Trim());
            while (normalized.EndsWith("\\", StringComparison.Ordinal))
            {
                string root = Path.GetPathRoot(normalized);
                if (normalized.Length <= root.Length)
                    break;
                normalized = normalized.Substring(0, normalized.Length - 1);
            }
            return normalized;
        }

        /// <summary>
        /// Expects normalized paths. When the scope is a drive root, any path on that drive
        /// matches. Otherwise the path must continue past the folder with a backslash, so scope
        /// E:\Doc does not match E:\Docs\x, and the folder is not counted as under itself.
        /// </summary>
        internal static bool IsUnderDirectory(string fullPath, string sourceDirectory)
        {
            string root = Path.GetPathRoot(sourceDirectory);
            if (string.Equals(sourceDirectory, root, StringComparison.OrdinalIgnoreCase))
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            return fullPath.StartsWith(sourceDirectory + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Relies on IsUnderDirectory having held and cuts the scope and its separator off the
        /// front. For example, scope E:\Docs and path E:\Docs\a\b.txt give a\b.txt, while scope E:\
        /// gives Docs\a\b.txt. A path equal to a root scope yields an empty string, which callers
        /// skip.
        /// </summary>
        internal static string MakeRelativePath(string sourceDirectory, string fullPath)
        {
            string root = Path.GetPathRoot(sourceDirectory);
            if (string.Equals(sourceDirectory, root, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(root.Length);
            return fullPath.Substring(sourceDirectory.Length + 1);
        }

        /// <summary>
        /// Maps a relative path into the destination and replaces invalid file-name characters with
        /// underscores. Each segment stays a plain name. If the joined path exceeds
        /// MaxOutputPathLength, the file goes to _long-paths plus a hash folder instead, its folder
        /// structure is dropped, and its stem is shortened to fit.
        /// </summary>
        private static string BuildOutputPath(string destination, string relativePath)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string[] parts = relativePath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> safeParts = new List<string>();

            for (int index = 0; index < parts.Length; index++)
            {
                StringBuilder builder = new StringBuilder(parts[index].Length);
                foreach (char c in parts[index])
                    builder.Append(Array.IndexOf(invalidChars, c) >= 0 ? '_' : c);

                // Trailing spaces and dots are trimmed because Windows drops them from names; a
                // segment made only of dots, such as .., trims to empty and becomes _.
                string part = builder.ToString().TrimEnd(' ', '.');
                if (part.Length == 0 || part == "..")
                    part = "_";
                safeParts.Add(part);
            }

            // A relative path with no usable segments still gets a file name.
            if (safeParts.Count == 0)
                safeParts.Add("recovered.bin");

            string fullPath = Path.Combine(destination, string.Join("\\", safeParts.ToArray()));
            if (fullPath.Length <= MaxOutputPathLength)
                return fullPath;

            string leaf = safeParts[safeParts.Count - 1];
            string extension = Path.GetExtension(leaf);
            string stem = Path.GetFileNameWithoutExtension(leaf);
            // Eight hex digits of the lowercased relative path's hash code name the folder, for
            // example _long-paths\1a2b3c4d, so differing long paths are usually kept apart.
            string prefix = "_long-paths\\" + ((uint)relativePath.ToLowerInvariant().GetHashCode()).ToString("x8");
            // Keeps 40 characters in reserve, with a floor of eight stem characters. For example,
            // a 50-character destination, the 20-character prefix and .pdf give 240 - 50 - 20 - 4
            // - 40 = 126.
            int maxStem = MaxOutputPathLength - destination.Length - prefix.Length - extension.Length - 40;
            if (maxStem < 8)
                maxStem = 8;
            if (stem.Length > maxStem)
                stem = stem.Substring(0, maxStem);

            return Path.Combine(destination, prefix + "\\" + stem + extension);
        }

        /// <summary>
        /// Returns the path unchanged when nothing exists there. Otherwise it tries
        /// stem.recovered-record-n.ext for n from 1 to 9999; for example a.txt from record 42
        /// becomes a.recovered-42-1.txt, then a.recovered-42-2.txt. Directories are checked too, so
        /// the file never takes the name of an existing folder. It throws IOException when every
        /// name is taken.
        /// </summary>
        private static string GetUniquePath(string path, ulong recordNumber)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return path;

            string directory = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int index = 1; index < 10000; index++)
            {
                string candidate = Path.Combine(directory, string.Format("{0}.recovered-{1}-{2}{3}", stem, recordNumber, index, extension));
                if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    return candidate;
            }

            throw new IOException("Could not create a unique output path for " + path);
        }

        private static void TrySetModified(string path, DateTime modified)
        {
            // Skips unknown times, which arrive as MinValue, and any year before 1980.
            if (modified <= DateTime.MinValue || modified.Year < 1980)
                return;
            try
            {
                File.SetLastWriteTime(path, modified);
            }
            catch
            {
            }
        }

        private static void TryDelete(string path)
        {
            // Accepts null and ignores delete errors, so cleanup after cancellation cannot raise a
            // second exception.
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        internal static string FormatBytes(long bytes)
        {
            // Divides by 1024 until the value is below 1024 or the unit is TB, and prints up to
            // two decimals; plain bytes print as an integer. For example 1536 gives 1.5 KB, and
            // 1023 gives 1023 B.
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unitIndex = 0;
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value = value / 1024.0;
                unitIndex++;
            }

            if (unitIndex == 0)
                return bytes.ToString() + " B";

            return value.ToString("0.##") + " " + units[unitIndex];
        }

        internal static void SafeLog(Action<string> log, string message)
        {
            // Lets every caller pass a null log delegate.
            if (log != null)
                log(message);
        }

        internal static void SafeProgress(Action<int, int> progress, int current, int total)
        {
            // Lets every caller pass a null progress delegate.
            if (progress != null)
                progress(current, total);
        }
    }
}
