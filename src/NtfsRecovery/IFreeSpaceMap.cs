/*
 * The allocation view that a file-system walker hands to the carver. NtfsFreeSpace answers from
 * the NTFS cluster bitmap, and FatVolume and ExFatVolume answer from their own tables.
 */
namespace NtfsRecovery
{
    internal interface IFreeSpaceMap
    {
        /// <summary>True when the byte at this volume offset lies in space no live file uses.</summary>
        bool IsFree(long byteOffset);
    }
}
