/*
 * The COM class behind ModernFolderPicker.ShowModern: the shell's file-open dialog, which
 * ShowModern creates and casts to IFileDialog.
 */
using System.Runtime.InteropServices;

namespace DeletedFileRecoveryHtml {
    internal static partial class ModernFolderPicker {
        /// <summary>
        /// CLSID_FileOpenDialog; creating it fails with a COMException where the shell lacks it.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogCoClass {
        }
    }
}
