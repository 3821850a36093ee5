/*
 * Decodes raw MFT file records into FileRecordInfo objects. Parse copies the record, checks the
 * FILE signature, applies the update-sequence fixups and reads the header. It then walks the
 * attribute chain, handing names, timestamps, attribute lists and the unnamed data stream to the
 * helpers. Data attributes are decoded only for deleted base files or when the caller forces it,
 * which keeps the full MFT scan light. ParseRunList turns the packed run list into absolute
 * DataRun entries that NtfsVolume uses for reading and for overwrite checks.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NtfsRecovery
{
    internal static class FileRecordParser
    {
        public const int AttributeStandardInformation = 0x10;
        public const int AttributeList = 0x20;
        public const int AttributeFileName = 0x30;
        public const int AttributeData = 0x80;
        private const int AttributeEnd = unchecked((int)0xFFFFFFFF);
        /// <summary>
        /// Fixup entries restore the last two bytes of every 512-byte stride of a record.
        /// </summary>
        private const int FixupStride = 512;

        /// <summary>Cheap pre-check so parsing can skip records without a "FILE" header or that are neither directories nor deleted.</summary>
        public static bool IsInteresting(byte[] bytes, int offset)
        {
            // Reads the raw buffer in place without fixups; the signature and the flags at 0x16
            // lie outside the bytes that fixups restore.
            if (bytes[offset + 0] != (byte)'F' || bytes[offset + 1] != (byte)'I'
                || bytes[offset + 2] != (byte)'L' || bytes[offset + 3] != (byte)'E')
                return false;

            // Worth keeping: directories (to build paths) or deleted/free records (candidates to recover).
            ushort flags = BitConverter.ToUInt16(bytes, offset + 0x16);
            bool inUse = (flags & 0x0001) != 0;
            bool isDirectory = (flags & 0x0002) != 0;
            return isDirectory || !inUse;
        }

        public static FileRecordInfo Parse(byte[] originalBytes, long recordNumber, bool forceData)
        {
            if (originalBytes == null)
                return null;
            return Parse(originalBytes, 0, originalBytes.Length, recordNumber, forceData);
        }

        /// <summary>Parses one record starting at sourceOffset; returns null if the bytes are not a valid FILE record.</summary>
        public static FileRecordInfo Parse(byte[] source, int sourceOffset, int length, long recordNumber, bool forceData)
        {
            if (source == null || length < 64 || sourceOffset + length > source.Length)
                return null;

            // The copy lets fixups patch bytes without touching the caller's chunk buffer, which
            // NtfsVolume reuses for the following records.
            var bytes = new byte[length];
            Buffer.BlockCopy(source, sourceOffset, bytes, 0, length);

            if (bytes[0] != (byte)'F' || bytes[1] != (byte)'I' || bytes[2] != (byte)'L' || bytes[3] != (byte)'E')
                return null;
            if (!ApplyFixup(bytes))
                return null;

            // Header fields: sequence number at 0x10, offset of the first attribute at 0x14, flags
            // at 0x16 and the base record reference at 0x20.
            ushort sequence = BitConverter.ToUInt16(bytes, 0x10);
            ushort attributeOffset = BitConverter.ToUInt16(bytes, 0x14);
            ushort flags = BitConverter.ToUInt16(bytes, 0x16);
            ulong baseRecordReference = BitConverter.ToUInt64(bytes, 0x20);
            long baseRecordNumber = (long)(baseRecordReference & 0x0000FFFFFFFFFFFF);

            var info = new FileRecordInfo();
            info.RecordNumber = recordNumber;
            info.Sequence = sequence;
            info.IsDeleted = (flags & 0x0001) == 0;
            info.IsDirectory = (flags & 0x0002) != 0;
            // A zero base reference marks a base record; an extension record points back at its
            // base.
            info.IsBaseRecord = baseRecordReference == 0;
            info.BaseRecordNumber = baseRecordNumber;

            // Data is decoded only for deleted files that own their data, or when forced, as for
            // $MFT and $Bitmap.
            bool wantData = forceData || (info.IsDeleted && !info.IsDirectory && info.IsBaseRecord);
            int current = attributeOffset;

            // Each attribute begins with its type and total length; the loop stops at the end
            // marker, at a non-positive length or at a length running past the record.
            while (current > 0 && current + 16 <= bytes.Length)
            {
                int type = BitConverter.ToInt32(bytes, current + 0x00);
                if (type == AttributeEnd)
                    break;
                int recordLength = BitConverter.ToInt32(bytes, current + 0x04);
                if (recordLength <= 0 || current + recordLength > bytes.Length)
                    break;

                byte nonResident = bytes[current + 0x08];
                byte nameLength = bytes[current + 0x09];
                ushort attributeFlags = BitConverter.ToUInt16(bytes, current + 0x0C);

                // Names are read for every record, including directories; non-resident FILE_NAME
                // attributes are skipped.
                if (type == AttributeFileName && nonResident == 0)
                    ParseFileName(bytes, current, recordLength, info);
                else if (type == AttributeStandardInformation && nonResident == 0 && wantData)
                    ParseStandardInformation(bytes, current, recordLength, info);
                else if (type == AttributeList)
                {
                    // The flag is set for every record, but the list contents are kept only when
                    // data is wanted.
                    info.HasAttributeList = true;
                    if (wantData)
                        ParseAttributeList(bytes, current, recordLength, nonResident != 0, info);
                }
                else if (type == AttributeData)
                {
                    // Only parse the unnamed data stream; named ADS streams are not recoverable here.
                    if (wantData && nameLength == 0)
                        ParseDataAttribute(bytes, current, recordLength, nonResident != 0, attributeFlags, info);
                }

                current += recordLength;
            }

            return info;
        }

        private static bool ApplyFixup(byte[] bytes)
        {
            // Offset and entry count of the update sequence array; entry 0 is the sequence value,
            // and entries from 1 on hold the original bytes for each stride.
            ushort updateSequenceOffset = BitConverter.ToUInt16(bytes, 0x04);
            ushort updateSequenceCount = BitConverter.ToUInt16(bytes, 0x06);
            if (updateSequenceOffset == 0 || updateSequenceCount < 2)
                return false;
            // Both the array and every patched stride must fit inside the record.
            if (updateSequenceOffset + updateSequenceCount * 2 > bytes.Length)
                return false;
            if ((updateSequenceCount - 1) * FixupStride > bytes.Length)
                return false;

            for (int i = 1; i < updateSequenceCount; i++)
            {
                // Example for a 1024-byte record with count 3: bytes 510-511 and 1022-1023 receive
                // entries 1 and 2.
                int sectorEnd = i * FixupStride - 2;
                bytes[sectorEnd + 0] = bytes[updateSequenceOffset + i * 2 + 0];
                bytes[sectorEnd + 1] = bytes[updateSequenceOffset + i * 2 + 1];
            }
            return true;
        }

        private static void ParseStandardInformation(byte[] bytes, int attributeOffset, int attributeLength, FileRecordInfo info)
        {
            // Resident value length is at 0x10 and its offset at 0x14 of the attribute header; the
            // modification time is the 8-byte value at 0x08 of the value.
            int valueLength = BitConverter.ToInt32(bytes, attributeOffset + 0x10);
            ushort valueOffsetInAttribute = BitConverter.ToUInt16(bytes, attributeOffset + 0x14);
            int valueOffset = attributeOffset + valueOffsetInAttribute;
            if (valueLength < 0x10 || valueOffset + 0x10 > attributeOffset + attributeLength)
                return;
            info.Modified = FromFileTime(BitConverter.ToInt64(bytes, valueOffset + 0x08));
        }

        private static DateTime FromFileTime(long value)
        {
            // Values that are non-positive or past DateTime's range map to DateTime.MinValue
            // instead of throwing.
            if (value <= 0 || value > DateTime.MaxValue.ToFileTimeUtc())
                return DateTime.MinValue;
            try
            {
                // DateTime.FromFileTime converts the value to local time.
                return DateTime.FromFileTime(value);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private static void ParseAttributeList(byte[] bytes, int attributeOffset, int attributeLength, bool nonResident, FileRecordInfo info)
        {
            // A resident list is copied out whole, and ResolveAttributeList later reads it from
            // AttributeListData.
            if (!nonResident)
            {
                int valueLength = BitConverter.ToInt32(bytes, attributeOffset + 0x10);
                ushort valueOffsetInAttribute = BitConverter.ToUInt16(bytes, attributeOffset + 0x14);
                int valueOffset = attributeOffset + valueOffsetInAttribute;
                if (valueLength <= 0 || valueOffset + valueLength > attributeOffset + attributeLength)
                    return;
                info.AttributeListData = new byte[valueLength];
                Buffer.BlockCopy(bytes, valueOffset, info.AttributeListData, 0, valueLength);
                return;
            }

            if (attributeOffset + 64 > bytes.Length)
                return;

            // For non-resident attributes the run list offset sits at 0x20 and the real stream
            // size at 0x30 of the header.
            ushort runOffsetInAttribute = BitConverter.ToUInt16(bytes, attributeOffset + 0x20);
            int runOffset = attributeOffset + runOffsetInAttribute;
            if (runOffset <= attributeOffset || runOffset >= attributeOffset + attributeLength)
                return;

            info.AttributeListSize = BitConverter.ToInt64(bytes, attributeOffset + 0x30);

            bool hasSparse;
            // The list stream is decoded from VCN 0, and its sparse flag is discarded.
            info.AttributeListRuns = ParseRunList(bytes, runOffset, attributeOffset + attributeLength, 0, out hasSparse);
        }

        private static void ParseFileName(byte[] bytes, int attributeOffset, int attributeLength, FileRecordInfo info)
        {
            if (attributeOffset + 24 > bytes.Length)
                return;

            int valueLength = BitConverter.ToInt32(bytes, attributeOffset + 0x10);
            ushort valueOffsetInAttribute = BitConverter.ToUInt16(bytes, attributeOffset + 0x14);
            int valueOffset = attributeOffset + valueOffsetInAttribute;
            // 0x42 bytes is the fixed part of the value that comes before the name.
            if (valueLength < 0x42 || valueOffset < 0 || valueOffset + valueLength > attributeOffset + attributeLength
                || valueOffset + valueLength > bytes.Length)
                return;

            // The parent reference splits into a 48-bit record index and a 16-bit sequence number.
            ulong parentReference = BitConverter.ToUInt64(bytes, valueOffset + 0x00);
            long parentIndex = (long)(parentReference & 0x0000FFFFFFFFFFFF);
            ushort parentSequence = (ushort)(parentReference >> 48);

            // The namespace byte at 0x41 decides how GetDisplayNames ranks this name.
            byte nameNamespace = bytes[valueOffset + 0x41];

            // The length at 0x40 counts UTF-16 characters, so the name takes twice as many bytes
            // starting at 0x42.
            byte fileNameLength = bytes[valueOffset + 0x40];
            int nameBytes = fileNameLength * 2;
            if (fileNameLength == 0 || valueOffset + 0x42 + nameBytes > valueOffset + valueLength)
                return;

            string name = Encoding.Unicode.GetString(bytes, valueOffset + 0x42, nameBytes);
            if (string.IsNullOrEmpty(name))
                return;

            info.Names.Add(new FileNameEntry
            {
                Name = name,
                Namespace = nameNamespace,
                ParentIndex = parentIndex,
                ParentSequence = parentSequence,
            });
        }

        private static void ParseDataAttribute(byte[] bytes, int attributeOffset, int attributeLength, bool nonResident, ushort attributeFlags, FileRecordInfo info)
        {
            // HasData is set before the checks, so even a malformed data attribute marks the file
            // as having data.
            info.HasData = true;

            if (!nonResident)
            {
                if (attributeOffset + 24 > bytes.Length)
                    return;

                int valueLength = BitConverter.ToInt32(bytes, attributeOffset + 0x10);
                ushort valueOffsetInAttribute = BitConverter.ToUInt16(bytes, attributeOffset + 0x14);
                int valueOffset = attributeOffset + valueOffsetInAttribute;
                if (valueLength < 0 || valueOffset < 0 || valueOffset + valueLength > attributeOffset + attributeLength
                    || valueOffset + valueLength > bytes.Length)
                    return;

                // In the attribute header, flag 0x0001 marks compression and 0x4000 encryption.
                info.IsCompressed = (attributeFlags & 0x0001) != 0;
                info.IsEncrypted = (attributeFlags & 0x4000) != 0;
                // Resident data lives inside the record, so it has no runs and is copied out
                // directly.
                info.IsResidentData = true;
                info.HasFirstDataExtent = true;
                info.DataSize = valueLength;
                info.ResidentData = new byte[valueLength];
                Buffer.BlockCopy(bytes, valueOffset, info.ResidentData, 0, valueLength);
                return;
            }

            if (attributeOffset + 64 > bytes.Length)
                return;

            // StartVcn at 0x10 tells which part of the stream this extent maps; extents held in
            // extension records start later.
            long startVcn = BitConverter.ToInt64(bytes, attributeOffset + 0x10);
            ushort runOffsetInAttribute = BitConverter.ToUInt16(bytes, attributeOffset + 0x20);
            int runOffset = attributeOffset + runOffsetInAttribute;
            if (startVcn < 0 || runOffset <= attributeOffset || runOffset >= attributeOffset + attributeLength)
                return;

            // Only the first extent supplies the data size and flags; later extents add runs only.
            if (startVcn == 0)
            {
                long dataSize = BitConverter.ToInt64(bytes, attributeOffset + 0x30);
                if (dataSize < 0)
                    return;
                info.DataSize = dataSize;
                info.IsCompressed = (attributeFlags & 0x0001) != 0;
                info.IsEncrypted = (attributeFlags & 0x4000) != 0;
                info.HasFirstDataExtent = true;
            }

            info.IsResidentData = false;
            bool hasSparse;
            // Runs are appended, so extents from several attributes accumulate in one list.
            info.DataRuns.AddRange(ParseRunList(bytes, runOffset, attributeOffset + attributeLength, startVcn, out hasSparse));
            info.HasSparseRuns |= hasSparse;
        }

        private static List<DataRun> ParseRunList(byte[] bytes, int offset, int endOffset, long startVcn, out bool hasSparseRuns)
        {
            var runs = new List<DataRun>();
            hasSparseRuns = false;
            // LCNs are stored as signed deltas from the previous non-sparse run, so currentLcn
            // carries across entries.
            long currentLcn = 0;
            long currentVcn = startVcn;

            int pos = offset;
            while (pos < endOffset)
            {
                byte header = bytes[pos++];
                if (header == 0)
                    break;

                // The low nibble gives the length field's byte count and the high nibble the
                // offset field's. Header 0x31 followed by 20 00 10 00 gives 32 clusters at LCN
                // 4096. A following 0x21 10 00 FF adds 16 clusters at 4096 - 256 = 3840.
                int lengthByteCount = header & 0x0F;
                int offsetByteCount = (header & 0xF0) >> 4;
                // A zero length field, a field over 8 bytes or fields running past the end stop
                // decoding and keep the runs read so far.
                if (lengthByteCount == 0 || lengthByteCount > 8 || offsetByteCount > 8
                    || pos + lengthByteCount + offsetByteCount > endOffset)
                    break;

                ulong clusterCount = ReadUnsigned(bytes, pos, lengthByteCount);
                pos += lengthByteCount;

                // No offset bytes means a sparse run, with Lcn -1 and currentLcn unchanged.
                bool sparse = (offsetByteCount == 0);
                long absoluteLcn = -1;
                if (!sparse)
                {
                    long delta = ReadSigned(bytes, pos, offsetByteCount);
                    currentLcn += delta;
                    absoluteLcn = currentLcn;
                }
                else
                {
                    hasSparseRuns = true;
                }
                pos += offsetByteCount;

                // A zero count, or one that turns negative when cast to long, ends the list.
                if ((long)clusterCount <= 0)
                    break;

                runs.Add(new DataRun
                {
                    StartVcn = currentVcn,
                    Lcn = absoluteLcn,
                    Clusters = (long)clusterCount,
                    Sparse = sparse,
                });
                currentVcn += (long)clusterCount;
            }

            return runs;
        }

        private static ulong ReadUnsigned(byte[] bytes, int offset, int count)
        {
            // Little-endian: byte i goes into bits 8i to 8i+7.
            ulong value = 0;
            for (int i = 0; i < count; i++)
                value |= (ulong)bytes[offset + i] << (8 * i);
            return value;
        }

        private static long ReadSigned(byte[] bytes, int offset, int count)
        {
            // Example: bytes 00 FF with count 2 assemble to 0xFF00, which sign-extends to -256.
            long value = 0;
            for (int i = 0; i < count; i++)
                value |= (long)bytes[offset + i] << (8 * i);

            // Sign-extend if the high bit of the last byte is set.
            if (count > 0 && count < 8 && (bytes[offset + count - 1] & 0x80) != 0)
                value |= unchecked(-1L << (count * 8));

            return value;
        }
    }

    /// <summary>
    /// One FILE_NAME attribute: the name, its namespace byte, and the parent directory's record
    /// index and sequence.
    /// </summary>
    internal sealed class FileNameEntry
    {
        public string Name;
        public byte Namespace;
        public long ParentIndex;
        public ushort ParentSequence;
    }

    /// <summary>
    /// Maps Clusters virtual clusters starting at StartVcn onto consecutive volume clusters
    /// starting at Lcn.
    /// </summary>
    internal sealed class DataRun
    {
        public long StartVcn;
        public long Lcn;      // -1 when Sparse
        public long Clusters;
        public bool Sparse;
    }

    internal sealed class RecycleBinEntry
    {
        public string OriginalPath;
        public string RecycledPath;
    }
}
