/*
 * The rules Recover rests on: unique names for existing targets, cleanup on cancel, zero-filled
 * unreadable clusters, the summary line and the output-folder warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NtfsRecovery.Tests
{
    /// <summary>
    /// Each test builds RecoveryCandidate values by hand, either with resident bytes or with data
    /// runs of 512-byte clusters on a small mapped byte volume. It passes them to
    /// NtfsRecoveryEngine.Recover and then checks the RecoverySummary counts and the files left in
    /// a new output folder. The last two tests call the engine's text helpers directly: the summary
    /// line and the output-folder warnings.
    /// </summary>
    public class RecoveryRuleTests
    {
        /// <summary>A file whose content is stored on the volume in these runs of 512-byte clusters.</summary>
        private static RecoveryCandidate OnVolume(string device, long size, params DataRun[] runs)
        {
            // Record number 42 is what the recovered-name suffixes use. With ClusterSize 512, each
            // run's Lcn and Clusters count 512-byte units.
            return new RecoveryCandidate
            {
                RecordNumber = 42, RelativePath = @"docs\report.bin", CanRecover = true, VolumePath = device,
                ClusterSize = 512, DataSize = size, DataRuns = runs.ToList()
            };
        }

        [Fact]
        public void ExistingTargetGetsARecoveredName()
        {
            // The data is resident in the candidate, so the blank 4 KiB volume only supplies a
            // device for it to name.
            string device = Volumes.MapBytes(new byte[4096]);
            RecoveryCandidate candidate = new RecoveryCandidate
            {
                RecordNumber = 42, RelativePath = @"docs\notes.txt", CanRecover = true, VolumePath = device,
                IsResident = true, ResidentData = new byte[] { 1, 2, 3 }, DataSize = 3
            };
            string output = Volumes.NewFolder();
            // The same candidate three times targets one path. The second and third copies get
            // ".recovered-42-n" before the extension, with n counting from 1.
            List<RecoveryCandidate> threeTimes = new List<RecoveryCandidate> { candidate, candidate, candidate };
            Assert.Equal(3, NtfsRecoveryEngine.Recover(threeTimes, output, null, null).Recovered);
            Assert.True(File.Exists(Path.Combine(output, @"docs\notes.txt")));
            Assert.True(File.Exists(Path.Combine(output, @"docs\notes.recovered-42-1.txt")));
            Assert.True(File.Exists(Path.Combine(output, @"docs\notes.recovered-42-2.txt")));
        }

        [Fact]
        public void CancelledRecoveryRemovesItsHalfWrittenFile()
        {
            string device = Volumes.MapBytes(new byte[8192]);
            CancellationTokenSource cancel = new CancellationTokenSource();
            string output = Volumes.NewFolder();
            // Progress is reported just before each file, so this cancels inside the first copy.
            RecoverySummary summary = NtfsRecoveryEngine.Recover(
                new List<RecoveryCandidate> { OnVolume(device, 4096, new DataRun { Lcn = 0, Clusters = 8 }) },
                output, null, delegate { cancel.Cancel(); }, cancel.Token);
            Assert.True(summary.Cancelled);
            Assert.Equal(0, summary.Recovered);
            // With no file left anywhere under the output folder, the half-written copy must have
            // been deleted.
            Assert.Empty(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void UnreadableClustersAreZeroFilledAndCountedPartial()
        {
            // The first run's 2 clusters (1024 bytes) read as 0xAB. Cluster 100 starts at byte
            // 51200, past the 4096-byte volume, so the second run's bytes come out as zeros.
            byte[] content = Enumerable.Repeat((byte)0xAB, 4096).ToArray();
            string device = Volumes.MapBytes(content);
            string output = Volumes.NewFolder();
            // The second run lies past the end of the 4 KiB volume.
            RecoverySummary summary = NtfsRecoveryEngine.Recover(new List<RecoveryCandidate>
            {
                OnVolume(device, 2000, new DataRun { Lcn = 0, Clusters = 2 }, new DataRun { StartVcn = 2, Lcn = 100, Clusters = 2 })
            }, output, null, null);
            // One unreadable run is enough to make the file Partial rather than Recovered.
            Assert.Equal(1, summary.Partial);
            Assert.Equal(0, summary.Recovered);
            // The output stops at DataSize, 2000 bytes: 1024 bytes read plus 976 zeros, although
            // the runs cover 2048.
            Assert.Equal(2000, summary.BytesWritten);
            byte[] written = File.ReadAllBytes(Path.Combine(output, @"docs\report.bin"));
            Assert.Equal(content.Take(1024).Concat(new byte[976]), written);
        }

        [Fact]
        public void SummaryReadsAsOneLine()
        {
            // The invariant culture fixes the decimal point in "1.5 KB", which is 1536 / 1024.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            RecoverySummary summary = new RecoverySummary { Recovered = 3, Partial = 1, Skipped = 2, Failed = 1, BytesWritten = 1536 };
            Assert.Equal("Recovered: 3, Partial: 1, Skipped: 2, Failed: 1, Bytes written: 1.5 KB", summary.ToDisplayString());
            // Cancelled only appends " (cancelled)"; the counts stay the same.
            summary.Cancelled = true;
            Assert.Equal("Recovered: 3, Partial: 1, Skipped: 2, Failed: 1, Bytes written: 1.5 KB (cancelled)", summary.ToDisplayString());
        }

        [Fact]
        public void OutputInsideTheSourceOrOnItsDriveIsWarnedAbout()
        {
            // The engine joins folders with backslashes, as on Windows; on Linux they stay in the name.
            Assert.StartsWith("Warning: recovery output is inside the source folder", NtfsRecoveryEngine.SourceWarning(@"/data\lost", @"/data\lost\out"));
            // Two different folders under "/" share the root drive, so the same-drive warning is
            // given.
            Assert.StartsWith("Warning: destination is on the same drive", NtfsRecoveryEngine.SourceWarning("/data/lost", "/backup"));
            // A blank output path gives no warning at all, only the empty string.
            Assert.Equal(string.Empty, NtfsRecoveryEngine.SourceWarning("/data/lost", " "));
            Assert.True(NtfsRecoveryEngine.IsSameDrive("/data/lost", "/backup"));
            // A path containing a NUL character is answered with false rather than an exception.
            Assert.False(NtfsRecoveryEngine.IsSameDrive("/data/lost", "bad\0path"));
        }
    }
}
