/*
 * The scan jobs on real volumes: each file-system walker lists the files of the deleted folders of
 * the Debian forensics samples, and Recover brings them back byte-identical to the originals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace NtfsRecovery.Tests
{
    /// <summary>
    /// Each walker test maps a sample image as a drive letter, opens it with RawVolume and checks
    /// DetectFileSystem on the first 512 bytes. It then runs that file system's scan into a
    /// candidate list and hands the list to AssertRecoversOriginals. The engine's private ScanNtfs
    /// and AddRecycleBinCandidates are reached by reflection through Call. Other tests cover the
    /// refusal of bad sources, cancellation in each pass, and two NTFS record cases built by
    /// patching bytes of the sample image or of its first MFT record.
    /// </summary>
    public class ScanTests
    {
        /// <summary>Relative paths of every file in the folders that were deleted on each sample volume.</summary>
        private static readonly string[] DeletedFiles = Directory.GetDirectories(Volumes.Originals, "*2")
            .SelectMany(folder => Directory.GetFiles(folder))
            .Select(file => Path.GetRelativePath(Volumes.Originals, file).Replace('/', '\\'))
            .OrderBy(file => file, StringComparer.Ordinal).ToArray();

        private static object Call(string name, params object[] arguments)
        {
            // Only non-public static methods are searched. Exceptions thrown by the method arrive
            // wrapped in a TargetInvocationException.
            return typeof(NtfsRecoveryEngine).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        private static byte[] Boot(RawVolume volume)
        {
            // The first 512 bytes hold the boot sector, which is passed to DetectFileSystem and to
            // the FAT and exFAT readers.
            byte[] boot = new byte[512];
            volume.ReadAtExact(0, boot, 0, boot.Length);
            return boot;
        }

        private static HashSet<string> Keys()
        {
            // A fresh case-insensitive set for each scan call.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recovers what the scan listed as recoverable, checks that those are the expected files
        /// and compares each with its original.
        /// </summary>
        private static void AssertRecoversOriginals(List<RecoveryCandidate> found, IEnumerable<string> expected)
        {
            List<RecoveryCandidate> recoverable = found.Where(candidate => candidate.CanRecover).ToList();
            // Only recoverable candidates are compared. Their leading backslash is trimmed and
            // they are sorted ordinally, as DeletedFiles is, so the two lists line up.
            Assert.Equal(expected, recoverable.Select(candidate => candidate.RelativePath.TrimStart('\\')).OrderBy(path => path, StringComparer.Ordinal));
            string output = Volumes.NewFolder();
            RecoverySummary summary = NtfsRecoveryEngine.Recover(recoverable, output, null, null);
            Assert.Equal(recoverable.Count, summary.Recovered);
            foreach (RecoveryCandidate candidate in recoverable)
            {
                string relative = candidate.RelativePath.TrimStart('\\');
                byte[] original = File.ReadAllBytes(Path.Combine(Volumes.Originals, relative.Replace('\\', '/')));
                byte[] recovered = File.ReadAllBytes(Path.Combine(output, relative));
                // The resaved file only has to match in length; every other file must match byte
                // for byte.
                Assert.True(relative == Volumes.Resaved ? original.Length == recovered.Length : original.AsSpan().SequenceEqual(recovered), relative);
            }
        }

        [Fact]
        public void NtfsListsDeletedFoldersAndRecoversResidentAndClusterFiles()
        {
            string device = Volumes.Map('N', Volumes.Image("ntfs"));
            List<RecoveryCandidate> found = new List<RecoveryCandidate>();
            using (RawVolume volume = RawVolume.Open(device))
            {
                Assert.Equal("NTFS", NtfsRecoveryEngine.DetectFileSystem(Boot(volume)));
                NtfsVolume ntfs = NtfsVolume.Read(volume, null);
                ClusterBitmap bitmap = ntfs.ReadClusterBitmap(null);
                Assert.NotNull(bitmap);
                // ScanNtfs runs while the volume is open, before the using block disposes of it.
                Call("ScanNtfs", ntfs, bitmap, "/", "/", false, device, found, Keys(), null, null, CancellationToken.None);
            }
            Assert.Equal("Resident", found.Single(candidate => candidate.RelativePath == @"text2\test.sh").Storage);
            // The script's data is held in its file record (Resident) and the photo's is held in
            // clusters (Non-resident), so both ways of copying are covered.
            Assert.Equal("Non-resident", found.Single(candidate => candidate.RelativePath == @"pic2\IMG_20191224_234846.jpg").Storage);
            AssertRecoversOriginals(found, DeletedFiles);
        }

        [Fact]
        public void Fat32ListsDeletedFoldersAndRecoversThem()
        {
            string device = Volumes.Map('F', Volumes.Image("vfat"));
            List<RecoveryCandidate> found = new List<RecoveryCandidate>();
            using (RawVolume volume = RawVolume.Open(device))
            {
                byte[] boot = Boot(volume);
                Assert.Equal("FAT32", NtfsRecoveryEngine.DetectFileSystem(boot));
                // FatVolume.Read takes the boot sector that was already read.
                FatVolume.Read(volume, boot, null).Scan("/", "/", device, found, Keys(), null, CancellationToken.None);
            }
            // The deleted pic2 folder grew into a second cluster away from its first one, and a
            // deleted folder is read as consecutive clusters, so its last two entries are not seen.
            AssertRecoversOriginals(found, DeletedFiles.Except(new[] { @"pic2\d-debian.ppm", @"pic2\d-debian.xcf" }));
        }

        [Fact]
        public void ExFatListsDeletedFoldersAndRecoversThem()
        {
            string device = Volumes.Map('X', Volumes.Image("exfat"));
            List<RecoveryCandidate> found = new List<RecoveryCandidate>();
            using (RawVolume volume = RawVolume.Open(device))
            {
                byte[] boot = Boot(volume);
                Assert.Equal("exFAT", NtfsRecoveryEngine.DetectFileSystem(boot));
                ExFatVolume.Read(volume, boot, null).Scan("/", "/", device, found, Keys(), null, CancellationToken.None);
            }
            // Unlike FAT32, exFAT gives back every deleted file.
            AssertRecoversOriginals(found, DeletedFiles);
        }

        [Fact]
        public void RecycleBinItemIsListedWithItsOriginalPathAndCopied()
        {
            string root = Volumes.NewFolder();
            string bin = Path.Combine(root, "$Recycle.Bin", "S-1-5-21-1001");
            Directory.CreateDirectory(bin);
            string original = @"C:\Users\Ann\notes.txt";
            // Version 2 layout: version, size, deletion time, then the name's length in characters
            // with its NUL and the name itself.
            using (BinaryWriter info = new BinaryWriter(File.Create(Path.Combine(bin, "$IK3J9QZ.txt"))))
            {
                info.Write(2L);
                // A size of 11 matches the length of "hello again".
                info.Write(11L);
                info.Write(DateTime.UtcNow.ToFileTimeUtc());
                info.Write(original.Length + 1);
                // Encoding.Unicode is UTF-16 little-endian, two bytes per character, including the
                // trailing NUL.
                info.Write(Encoding.Unicode.GetBytes(original + "\0"));
            }
            File.WriteAllText(Path.Combine(bin, "$RK3J9QZ.txt"), "hello again");

            List<RecoveryCandidate> found = new List<RecoveryCandidate>();
            // The private method returns how many items it added.
            Assert.Equal(1, Call("AddRecycleBinCandidates", root, "/", @"\\.\C:", found, Keys(), null, CancellationToken.None));
            RecoveryCandidate item = Assert.Single(found);
            // Off Windows the full-path step puts the working folder in front of the drive letter.
            Assert.EndsWith(original, item.OriginalPath);
            // Source marks the item as coming from the Recycle Bin rather than from a file-system
            // walk.
            Assert.Equal("Recycle Bin", item.Source);

            string output = Volumes.NewFolder();
            Assert.Equal(1, NtfsRecoveryEngine.Recover(found, output, null, null).Recovered);
            // Whatever name the copy is given, it holds the content of the $R file.
            Assert.Equal("hello again", File.ReadAllText(Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories))));
        }

        [Fact]
        public void CancelledScanStopsInEveryPass()
        {
            // The token starts out cancelled, so each pass must throw OperationCanceledException
            // rather than return.
            CancellationToken cancelled = new CancellationToken(true);
            using (RawVolume volume = RawVolume.Open(Volumes.Map('N', Volumes.Image("ntfs"))))
            {
                Assert.Throws<OperationCanceledException>(() => NtfsVolume.Read(volume, null).ReadFileRecords(null, null, cancelled));
                Assert.Throws<OperationCanceledException>(() => FileCarver.Carve(volume, volume.GetLength(), null, new HashSet<long>(), @"\\.\N:", "/", new List<RecoveryCandidate>(), null, null, cancelled));
            }
            using (RawVolume volume = RawVolume.Open(Volumes.Map('X', Volumes.Image("exfat"))))
            {
                Assert.Throws<OperationCanceledException>(() => ExFatVolume.Read(volume, Boot(volume), null).Scan("/", "/", @"\\.\X:", new List<RecoveryCandidate>(), Keys(), null, cancelled));
            }
        }

        [Fact]
        public void ScanRefusesBlankSourceAndPathWithoutDriveLetter()
        {
            Assert.Throws<ArgumentException>(() => NtfsRecoveryEngine.Scan(" ", null, null));
            // The five-argument overload with DeepScan set refuses a path that has no drive
            // letter.
            Assert.Throws<NotSupportedException>(() => NtfsRecoveryEngine.Scan("/srv/share", new ScanOptions { DeepScan = true }, null, null, CancellationToken.None));
        }

        [Fact]
        public void MftExtensionRecordIsNotTakenForABaseRecord()
        {
            byte[] record;
            using (RawVolume volume = RawVolume.Open(Volumes.Map('N', Volumes.Image("ntfs"))))
            {
                NtfsVolume ntfs = NtfsVolume.Read(volume, null);
                record = new byte[ntfs.FileRecordSize];
                // Record 0 ($MFT) lies at MftLogicalCluster * ClusterSize bytes.
                volume.ReadAtExact(ntfs.MftLogicalCluster * ntfs.ClusterSize, record, 0, record.Length);
            }
            // Unchanged, record 0 has a zero base reference at 0x20 and parses as a base record.
            Assert.True(FileRecordParser.Parse(record, 0, true).IsBaseRecord);
            // Base reference: record 0 ($MFT) with sequence number 1 in the top 16 bits.
            BitConverter.GetBytes(1UL << 48).CopyTo(record, 0x20);
            // Parsed as record 40, it now points to record 0 and so counts as an extension. Its
            // base number is 0 once the sequence bits are dropped.
            FileRecordInfo extension = FileRecordParser.Parse(record, 40, true);
            Assert.False(extension.IsBaseRecord);
            Assert.Equal(0, extension.BaseRecordNumber);
        }

        [Fact]
        public void ClusterBitmapHeldWhollyInAnExtensionRecordIsRead()
        {
            NtfsVolume ntfs;
            ClusterBitmap expected;
            using (RawVolume volume = RawVolume.Open(Volumes.Map('N', Volumes.Image("ntfs"))))
            {
                ntfs = NtfsVolume.Read(volume, null);
                expected = ntfs.ReadClusterBitmap(null);
            }
            byte[] content = File.ReadAllBytes(Volumes.Image("ntfs"));
            // Record 6 ($Bitmap) lies 6 record sizes past the MFT start, and record 12 lies 6
            // further on.
            int bitmapRecord = (int)(ntfs.MftLogicalCluster * ntfs.ClusterSize) + 6 * ntfs.FileRecordSize;
            int extensionRecord = bitmapRecord + 6 * ntfs.FileRecordSize;
            // Reserved record 12 becomes an extension of record 6 ($Bitmap) that holds its $DATA.
            Array.Copy(content, bitmapRecord, content, extensionRecord, ntfs.FileRecordSize);
            // Setting the base reference at 0x20 to 6 makes the copy an extension of record 6.
            BitConverter.GetBytes(6UL).CopyTo(content, extensionRecord + 0x20);
            // In record 6 the 72-byte $DATA attribute at 256 becomes a resident $ATTRIBUTE_LIST
            // whose one entry sends $DATA from VCN 0 to record 12.
            byte[] list = new byte[72];
            // This is a resident attribute header of type 0x20 ($ATTRIBUTE_LIST). Its length, 72,
            // equals that of the $DATA attribute it replaces, so the attributes after it keep
            // their offsets.
            BitConverter.GetBytes(0x20).CopyTo(list, 0);
            BitConverter.GetBytes(72).CopyTo(list, 4);
            // Name offset 24 and attribute id 1.
            list[10] = 24;
            list[14] = 1;
            // A value of 32 bytes at offset 24, holding one list entry.
            list[16] = 32;
            list[20] = 24;
            // The entry is of type 0x80 ($DATA), 32 bytes long, with name offset 26 and starting
            // VCN 0.
            BitConverter.GetBytes(0x80).CopyTo(list, 24);
            list[28] = 32;
            list[31] = 26;
            // The file reference is record 12 with sequence 0, and the entry names attribute id 1.
            list[40] = 12;
            list[48] = 1;
            list.CopyTo(content, bitmapRecord + 256);

            using (RawVolume volume = Volumes.OpenBytes(content))
            {
                // The patched bytes are opened from memory, so the sample image file itself stays
                // unchanged.
                ClusterBitmap bitmap = NtfsVolume.Read(volume, null).ReadClusterBitmap(null);
                Assert.NotNull(bitmap);
                // Every cluster's bit must match the bitmap read from the unpatched image, which
                // shows that $DATA was followed into record 12.
                for (long cluster = 0; cluster < ntfs.TotalClusters; cluster++)
                    Assert.Equal(expected.IsAllocated(cluster), bitmap.IsAllocated(cluster));
            }
        }
    }
}
