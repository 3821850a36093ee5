/*
 * Deep scan: carving a real volume by content and recovering the hits, and the rules the carver
 * rests on, on small volumes made here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace NtfsRecovery.Tests
{
    /// <summary>
    /// The tests build small volumes as byte arrays with Put and Le32, open them through
    /// Volumes.OpenBytes, and either run the whole carve or call FileCarver.Identify and Measure on
    /// a single start. Carve fills the list it is handed. Each hit is named "$Carved
    /// Files\ext\ext-NNNNNNNNNN.ext", where the number is the start offset counted in 512-byte
    /// sectors. Measure is given a VolumeReader over the same bytes, so its reads pass through the
    /// 64 KiB block cache; one test relies on that by placing a marker across a block edge.
    /// </summary>
    public class CarverTests
    {
        private static List<RecoveryCandidate> Carve(RawVolume volume, IFreeSpaceMap freeSpace)
        {
            List<RecoveryCandidate> found = new List<RecoveryCandidate>();
            // An empty HashSet<long>, null callbacks and CancellationToken.None; the carve fills
            // the list that this helper creates and returns.
            FileCarver.Carve(volume, volume.GetLength(), freeSpace, new HashSet<long>(), @"\\.\T:", "/", found, null, null, CancellationToken.None);
            return found;
        }

        private static void Put(byte[] volume, int at, params byte[] bytes)
        {
            bytes.CopyTo(volume, at);
        }

        private static byte[] Le32(long value)
        {
            // Four bytes taken from the low 32 bits in the machine's byte order, which is
            // little-endian where these tests run. The uint cast lets values such as 0xFFFFFFFF
            // fit.
            return BitConverter.GetBytes((uint)value);
        }

        /// <summary>A PNG of one IHDR chunk and the IEND chunk: 45 bytes.</summary>
        private static readonly byte[] Png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 }
            .Concat(Encoding.ASCII.GetBytes("IHDR")).Concat(new byte[17])
            .Concat(new byte[] { 0, 0, 0, 0 }).Concat(Encoding.ASCII.GetBytes("IEND")).Concat(new byte[4]).ToArray();

        /// <summary>A FLAC start with its last metadata block: only an estimate can be given.</summary>
        private static readonly byte[] Flac = new byte[] { 0x66, 0x4C, 0x61, 0x43, 0x80, 0, 0, 34 };

        [Fact]
        public void DeletedPicturesAndAudioAreCarvedFromFreeSpaceAndRecovered()
        {
            // The NTFS sample image is mapped as drive N, and its cluster bitmap becomes the
            // free-space map the carver consults.
            string device = Volumes.Map('N', Volumes.Image("ntfs"));
            List<RecoveryCandidate> found = new List<RecoveryCandidate>();
            using (RawVolume volume = RawVolume.Open(device))
            {
                NtfsVolume ntfs = NtfsVolume.Read(volume, null);
                IFreeSpaceMap freeSpace = new NtfsFreeSpace(ntfs.ReadClusterBitmap(null), ntfs.ClusterSize);
                FileCarver.Carve(volume, volume.GetLength(), freeSpace, new HashSet<long>(), device, "/", found, null, null, CancellationToken.None);
            }
            string output = Volumes.NewFolder();
            RecoverySummary summary = NtfsRecoveryEngine.Recover(found, output, null, null);
            // Recovered has to equal the hit count, so no carved hit may come out partial, skipped
            // or failed.
            Assert.Equal(found.Count, summary.Recovered);

            // The pictures ending in g and all audio from the deleted folders, eight files in all,
            // are what the carve must find.
            string[] originals = Directory.GetFiles(Path.Combine(Volumes.Originals, "pic2"), "*.*g")
                .Concat(Directory.GetFiles(Path.Combine(Volumes.Originals, "audio2"))).ToArray();
            Assert.Equal(8, originals.Length);
            foreach (string original in originals)
            {
                byte[] expected = File.ReadAllBytes(original);
                string extension = Path.GetExtension(original).Substring(1);
                // Carved hits have no original names, so each original is matched by its size, and
                // exactly one hit may have that size.
                RecoveryCandidate hit = Assert.Single(found, candidate => candidate.Size == expected.Length);
                Assert.StartsWith(@"$Carved Files\" + extension + @"\", hit.RelativePath);
                byte[] recovered = File.ReadAllBytes(Path.Combine(output, hit.RelativePath));
                // Volumes.Resaved is written with backslashes, so they are turned into slashes
                // before it is compared with the Linux path. That file skips the byte comparison.
                bool resaved = original.EndsWith(Volumes.Resaved.Replace('\\', '/'));
                Assert.True(resaved || expected.AsSpan().SequenceEqual(recovered), original);
            }
        }

        [Fact]
        public void EstimatesAreTrimmedByTheNextHitAndHitsPastTheEndAreDropped()
        {
            byte[] content = new byte[64 * 1024];
            // The layout is FLAC at 0, a bitmap header at 4096, PNG at 8192 and FLAC at 16384 in a
            // 64 KiB volume.
            Put(content, 0, Flac);
            // A bitmap that states 1 MiB: more than the volume holds after it.
            Put(content, 4096, 0x42, 0x4D);
            // The size field claims 1 MiB, far past the 64 KiB volume, so this hit is dropped.
            Put(content, 4098, Le32(1 << 20));
            // A data offset of 54, a 40-byte info header and a width of 10 make the header look
            // valid apart from its size.
            Put(content, 4106, Le32(54));
            Put(content, 4110, Le32(40));
            Put(content, 4114, Le32(10));
            Put(content, 8192, Png);
            Put(content, 16384, Flac);
            List<RecoveryCandidate> found;
            using (RawVolume volume = Volumes.OpenBytes(content))
                found = Carve(volume, null);

            // The numbers in the names are sectors: 8192 / 512 = 16 and 16384 / 512 = 32, written
            // with ten digits.
            Assert.Equal(new[] { @"$Carved Files\flac\flac-0000000000.flac", @"$Carved Files\png\png-0000000016.png", @"$Carved Files\flac\flac-0000000032.flac" },
                found.Select(candidate => candidate.RelativePath));
            // The dropped bitmap does not end the first estimate; the PNG does.
            Assert.Equal(new long[] { 8192, Png.Length, 64 * 1024 - 16384 }, found.Select(candidate => candidate.Size));
            // The last FLAC has no later hit, so its estimate runs to the end of the volume: 65536
            // - 16384 = 49152 bytes. The PNG's exact length reads as Good.
            Assert.Equal(new[] { "Estimated", "Good", "Estimated" }, found.Select(candidate => candidate.Condition));
        }

        /// <summary>A free-space map in which only the listed 512-byte sectors are free.</summary>
        private class FreeSectors : IFreeSpaceMap
        {
            private readonly long[] sectors;

            public FreeSectors(params long[] sectors)
            {
                this.sectors = sectors;
            }

            public bool IsFree(long byteOffset)
            {
                // The offset is divided by 512 to get its sector number, which is then looked up
                // in the list by a linear search.
                return Array.IndexOf(sectors, byteOffset / 512) >= 0;
            }
        }

        [Fact]
        public void AFreeClusterBetweenFourKilobyteStepsIsSearched()
        {
            // One-sector clusters, as on a FAT12 floppy: only sector 17 is free.
            byte[] content = new byte[64 * 1024];
            // 17 * 512 = 8704 is not a multiple of 4096. A carver that probed only every 4 KiB
            // would land on the used sectors 16 (8192) and 24 (12288) and miss the PNG.
            Put(content, 17 * 512, Png);
            List<RecoveryCandidate> found;
            using (RawVolume volume = Volumes.OpenBytes(content))
                found = Carve(volume, new FreeSectors(17));
            // Single also shows that nothing was carved from the used sectors.
            Assert.Equal(Png.Length, Assert.Single(found).Size);
        }

        [Fact]
        public void PdfEndMarkerAcrossAReadBlockEdgeIsFound()
        {
            byte[] content = new byte[128 * 1024];
            Put(content, 0, Encoding.ASCII.GetBytes("%PDF-1.7"));
            // The marker starts at 65533, so "%%E" ends the first 64 KiB block and "OF\n" begins
            // the second. The expected length 65539 = 65533 + 6 ends just after the newline.
            Put(content, 65533, Encoding.ASCII.GetBytes("%%EOF\n"));
            using (RawVolume volume = Volumes.OpenBytes(content))
            {
                // Measure is called directly with a format name and start offset 0, without the
                // carve loop.
                CarveResult result = FileCarver.Measure("pdf", new VolumeReader(volume, content.Length), 0);
                Assert.True(result.Exact);
                Assert.Equal(65539, result.Length);
            }
        }

        [Fact]
        public void CoreHeaderBitmapIsMeasured()
        {
            byte[] content = new byte[4096];
            Put(content, 0, 0x42, 0x4D);
            // The size field is 50 = 26 + 24, and the pixel data starts at 26, right after the
            // 14-byte file header and the 12-byte core header given at offset 14.
            Put(content, 2, Le32(26 + 24));
            Put(content, 10, Le32(26));
            Put(content, 14, Le32(12));
            // 16-bit width 4 and height 2.
            Put(content, 18, 4, 0, 2, 0);
            using (RawVolume volume = Volumes.OpenBytes(content))
            {
                // Identify names the format from the bytes at offset 0, and Measure checks the
                // size that the header states.
                CarveResult result = FileCarver.Measure(FileCarver.Identify(content, 0), new VolumeReader(volume, content.Length), 0);
                Assert.Equal("bmp", result.Extension);
                // The length is the stated 50 bytes, not the 4096-byte volume.
                Assert.Equal(50, result.Length);
            }
        }

        [Fact]
        public void Zip64ArchiveWithADirectorySignatureIsMeasured()
        {
            byte[] content = new byte[4096];
            // Local header with the 5-byte name a.txt and 3 stored bytes: 38 bytes.
            Put(content, 0, Le32(0x04034B50));
            // Compressed size 3 at offset 18 and name length 5 at offset 26 give 30 + 5 + 3 = 38.
            // The central entry is 46 + 5 = 51 bytes and ends at 89, and the signature of 4 + 2 +
            // 2 bytes ends at 97.
            Put(content, 18, Le32(3));
            Put(content, 26, 5, 0);
            Put(content, 30, Encoding.ASCII.GetBytes("a.txtabc"));
            // Central directory entry: 51 bytes.
            Put(content, 38, Le32(0x02014B50));
            Put(content, 38 + 28, 5, 0);
            Put(content, 38 + 46, Encoding.ASCII.GetBytes("a.txt"));
            // Digital signature with 2 bytes of data: 8 bytes.
            Put(content, 89, Le32(0x05054B50));
            Put(content, 93, 2, 0);
            // ZIP64 end record (12 + 44 bytes) and its locator (20 bytes).
            Put(content, 97, Le32(0x06064B50));
            // The ZIP64 record's size counts the 44 bytes after its first 12, so it ends at 97 +
            // 56 = 153, where the locator begins. The locator ends at 173.
            Put(content, 101, BitConverter.GetBytes(44L));
            Put(content, 153, Le32(0x07064B50));
            // End record whose directory fields are left to the ZIP64 record: 22 bytes.
            Put(content, 173, Le32(0x06054B50));
            // In the end record, offsets 12 and 16 (the directory's size and offset) are set to
            // 0xFFFFFFFF, which sends readers to the ZIP64 record.
            Put(content, 185, Le32(0xFFFFFFFF));
            Put(content, 189, Le32(0xFFFFFFFF));
            using (RawVolume volume = Volumes.OpenBytes(content))
            {
                CarveResult result = FileCarver.Measure(FileCarver.Identify(content, 0), new VolumeReader(volume, content.Length), 0);
                Assert.Equal("zip", result.Extension);
                // 195 = 173 + 22, the end of the end record, which is a structure of known size,
                // so the length is exact.
                Assert.Equal(195, result.Length);
                Assert.True(result.Exact);
            }
        }
    }
}
