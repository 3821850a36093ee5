/*
 * Test helper: unpacks the Debian forensics sample images into a temporary folder and points the
 * device stand-in (stubs/kernel32.c) at them, so RawVolume.Open(@"\\.\N:") reads the NTFS volume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NtfsRecovery.Tests
{
    internal static class Volumes
    {
        public const string Originals = "/usr/share/forensics-samples/original-files";
        /// <summary>
        /// The package's copy of this file was saved again after the images were made: only the
        /// time stamp chunk differs from the bytes on the volumes.
        /// </summary>
        public const string Resaved = @"pic2\d-debian.png";
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "tea-disk-tests-" + Environment.ProcessId);
        private static readonly Dictionary<string, string> Unpacked = new Dictionary<string, string>();

        static Volumes()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.ProcessExit += delegate { Directory.Delete(Folder, true); };
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>A new empty folder under the temporary folder.</summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Makes the file the volume behind \\.\letter: and returns that device path.</summary>
        public static string Map(char letter, string imagePath)
        {
            Assert.Equal(0, setenv("TEADISK_VOLUME_" + letter, imagePath, 1));
            return @"\\.\" + letter + ":";
        }

        /// <summary>Makes these bytes the volume behind \\.\T: and returns that device path.</summary>
        public static string MapBytes(byte[] content)
        {
            string path = Path.Combine(NewFolder(), "bytes.vol");
            File.WriteAllBytes(path, content);
            return Map('T', path);
        }

        public static RawVolume OpenBytes(byte[] content)
        {
            return RawVolume.Open(MapBytes(content));
        }

        /// <summary>
        /// Unpacks fs.name.xz once and keeps its first partition alone, as a volume device shows it.
        /// </summary>
        public static string Image(string name)
        {
            string path;
            if (Unpacked.TryGetValue(name, out path))
                return path;
            path = Path.Combine(Folder, name + ".vol");
            ProcessStartInfo start = new ProcessStartInfo("xz", "-dc /usr/share/forensics-samples/fs." + name + ".xz");
            start.RedirectStandardOutput = true;
            using (Process xz = Process.Start(start))
            using (MemoryStream disk = new MemoryStream())
            {
                xz.StandardOutput.BaseStream.CopyTo(disk);
                xz.WaitForExit();
                byte[] bytes = disk.GetBuffer();
                // The first MBR partition entry holds its start sector and sector count.
                long first = BitConverter.ToUInt32(bytes, 0x1C6) * 512L;
                long count = BitConverter.ToUInt32(bytes, 0x1CA) * 512L;
                using (FileStream volume = File.Create(path))
                    volume.Write(bytes, (int)first, (int)count);
            }
            Unpacked[name] = path;
            return path;
        }
    }
}
