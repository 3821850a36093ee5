/*
 * What a FileCarver format routine measured at a start: the extension to name the file with, its
 * length in bytes from the start, and whether that length is exact or only an estimate that the
 * next hit may trim.
 */
namespace NtfsRecovery
{
    internal sealed class CarveResult
    {
        /// <summary>Extension without the dot, for example "jpg".</summary>
        public string Extension;
        public long Length;
        public bool Exact;

        public static CarveResult ExactSize(string extension, long length)
        {
            return new CarveResult { Extension = extension, Length = length, Exact = true };
        }

        public static CarveResult Estimate(string extension, long length)
        {
            return new CarveResult { Extension = extension, Length = length, Exact = false };
        }
    }
}
