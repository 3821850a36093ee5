/*
 * Opens a volume device for reading through CreateFile and serves byte-range reads on it. ReadAt
 * turns any offset and count into 4096-byte aligned device reads, using a shared bounce buffer for
 * unaligned ranges. ReadAtExact repeats ReadAt until the range is full or the volume ends. A lock
 * on the stream keeps the seek, read and buffer use together when several threads share one
 * instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NtfsRecovery
{
    /// <summary>Read-only raw disk access.</summary>
    internal sealed class RawVolume : IDisposable
    {
        private const uint GenericRead = 0x80000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint FileShareDelete = 0x00000004;
        private const uint OpenExisting = 3;
        private const uint FileAttributeNormal = 0x00000080;
        /// <summary>
        /// 4096 is a multiple of the common 512-byte and 4096-byte sector sizes, so aligned reads
        /// suit both.
        /// </summary>
        private const int Alignment = 4096;

        private const uint IoctlDiskGetLengthInfo = 0x0007405C;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            int nInBufferSize,
            out long lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        private readonly SafeFileHandle handle;
        private readonly FileStream stream;
        /// <summary>
        /// The bounce buffer grows to the largest unaligned span seen and is reused under the lock.
        /// </summary>
        private byte[] bounce = new byte[0];

        private RawVolume(SafeFileHandle handle)
        {
            this.handle = handle;
            // A buffer size of 1 turns off FileStream's own buffering, so each Read reaches the
            // device at the aligned offset.
            this.stream = new FileStream(handle, FileAccess.Read, 1, false);
        }

        public static RawVolume Open(string volumePath)
        {
            // Sharing read, write and delete lets the open succeed while the volume stays mounted
            // and in use.
            SafeFileHandle handle = CreateFile(
                volumePath,
                GenericRead,
                FileShareRead | FileShareWrite | FileShareDelete,
                IntPtr.Zero,
                OpenExisting,
                FileAttributeNormal,
                IntPtr.Zero);

            // Every open failure is reported as UnauthorizedAccessException, with the Win32 error
            // code in the message.
            if (handle == null || handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                throw new UnauthorizedAccessException(string.Format(
                    "Could not open {0}. Run this app as Administrator. Win32 error: {1}",
                    volumePath,
                    error));
            }

            return new RawVolume(handle);
        }

        /// <summary>Volumes need sector-aligned reads, so unaligned requests are bounced through a scratch buffer.</summary>
        public int ReadAt(long offset, byte[] buffer, int bufferOffset, int count)
        {
            if (count <= 0)
                return 0;

            lock (stream)
            {
                // Example: offset 5000 with count 100 rounds to 4096..8192, reads 4096 bytes and
                // copies 100 of them starting at position 904.
                long alignedStart = offset & ~(long)(Alignment - 1);
                long alignedEnd = (offset + count + Alignment - 1) & ~(long)(Alignment - 1);

                // Ranges that are already aligned are read straight into the caller's buffer.
                if (alignedStart == offset && alignedEnd == offset + count)
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    return stream.Read(buffer, bufferOffset, count);
                }

                int span = (int)(alignedEnd - alignedStart);
                if (bounce.Length < span)
                    bounce = new byte[span];

                stream.Seek(alignedStart, SeekOrigin.Begin);
                int read = stream.Read(bounce, 0, span);

                int leading = (int)(offset - alignedStart);
                // A short read near the end of the volume can return fewer bytes than asked, and
                // zero means nothing lies past the offset.
                int available = read - leading;
                if (available <= 0)
                    return 0;

                int toCopy = Math.Min(available, count);
                Buffer.BlockCopy(bounce, leading, buffer, bufferOffset, toCopy);
                return toCopy;
            }
        }

        public void ReadAtExact(long offset, byte[] buffer, int bufferOffset, int count)
        {
            int copied = 0;
            while (copied < count)
            {
                int read = ReadAt(offset + copied, buffer, bufferOffset + copied, count - copied);
                // No progress ends the loop with EndOfStreamException, an IOException subtype, so
                // NtfsVolume's IOException handlers treat it like a bad read.
                if (read <= 0)
                    throw new EndOfStreamException("Unexpected end of volume.");
                copied += read;
            }
        }

        /// <summary>Total volume size in bytes, or 0 when the IOCTL is refused.</summary>
        public long GetLength()
        {
            long length;
            int returned;
            // The IOCTL writes the length as a single 8-byte value into length.
            if (DeviceIoControl(handle, IoctlDiskGetLengthInfo, IntPtr.Zero, 0, out length, 8, out returned, IntPtr.Zero))
                return length;
            return 0;
        }

        public void Dispose()
        {
            stream.Dispose();
            handle.Dispose();
        }
    }
}
