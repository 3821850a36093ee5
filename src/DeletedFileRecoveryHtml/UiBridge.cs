/*
 * Exposes a COM-visible object whose public methods let script in the web-page interface drive
 * scanning, recovery, window control and settings, with each call forwarded to RecoveryShell.
 * Settings are stored as string values under one key in the current user's registry hive, and any
 * registry failure becomes an empty result or is ignored. Folder selection first tries the shell's
 * IFileDialog in folder mode. If creating, casting or showing it fails, the Windows Forms
 * FolderBrowserDialog is shown instead, and both return an empty string on cancel.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeletedFileRecoveryHtml {
    /// <summary>
    /// ComVisible with an AutoDual class interface lets a COM script engine call these public
    /// methods by name, so renaming or removing a public member changes what the page can call.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public sealed class UiBridge {
        private readonly RecoveryShell shell;

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create the bridge; the
        /// page only reaches an instance it is handed.
        /// </summary>
        internal UiBridge(RecoveryShell shell) {
            this.shell = shell;
        }

        /// <summary>
        /// The source and output pickers differ only in the title and OK-button label they pass to
        /// the shell.
        /// </summary>
        public string BrowseForSource(string currentPath) {
            return shell.BrowseForFolder(currentPath,
                "TEA-disk - Select the folder or drive where files were deleted",
                "Scan this folder");
        }

        public string BrowseForOutput(string currentPath) {
            return shell.BrowseForFolder(currentPath,
                "TEA-disk - Select where to save recovered files",
                "Save here");
        }

        public void Scan(string sourcePath, bool includeWholeDrive, bool deepScan) {
            shell.StartScan(sourcePath, includeWholeDrive, deepScan);
        }

        public string GetDrives() {
            return shell.GetDrivesJson();
        }

        public void Recover(string outputPath, string selectedIndexes, string sourcePath) {
            shell.StartRecovery(outputPath, selectedIndexes, sourcePath);
        }

        public void Cancel() {
            shell.CancelOperation();
        }

        public void OpenFolder(string path) {
            shell.OpenFolder(path);
        }

        public string GetWarning(string sourcePath, string outputPath) {
            return shell.GetWarning(sourcePath, outputPath);
        }

        public void UiReady() {
            shell.MarkReady();
        }

        public string GetSetting(string name) {
            try {
                // OpenSubKey opens the key read-only and returns null when the key does not exist,
                // which is read here as "no value".
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\TEA-disk")) {
                    object v = k == null ? null : k.GetValue(name);
                    // A missing key, a missing value and a stored empty string all come back as
                    // empty, so the page cannot tell them apart; a non-string value is returned
                    // through ToString.
                    return v == null ? string.Empty : v.ToString();
                }
            } catch {
                return string.Empty;
            }
        }

        public void SetSetting(string name, string value) {
            try {
                // CreateSubKey opens the key for writing and creates it on first use, so the first
                // SetSetting also makes the key.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\TEA-disk")) {
                    // Null is stored as an empty string and the value kind is always String, which
                    // matches how GetSetting reads it back; any exception is swallowed.
                    if (k != null) k.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
                }
            } catch {}
        }

        public void MinimizeWindow() {
            shell.MinimizeWindow();
        }

        public void MaximizeRestoreWindow() {
            shell.MaximizeRestoreWindow();
        }

        public void CloseWindow() {
            shell.CloseWindow();
        }

        public void StartDrag() {
            shell.StartDrag();
        }
    }

    internal static partial class ModernFolderPicker {
        private const uint FosNoChangeDir = 0x00000008;
        private const uint FosPickFolders = 0x00000020;
        private const uint FosForceFileSystem = 0x00000040;
        private const uint FosPathMustExist = 0x00000800;
        /// <summary>
        /// SIGDN_FILESYSPATH asks GetDisplayName for a plain file-system path rather than a shell
        /// display name.
        /// </summary>
        private const uint SigdnFileSysPath = 0x80058000;
        /// <summary>
        /// This is the HRESULT for ERROR_CANCELLED, which Show returns when the user closes the
        /// dialog without choosing.
        /// </summary>
        private const int ErrorCancelled = unchecked((int)0x800704C7);

        /// <summary>
        /// A COMException or InvalidCastException from the modern dialog, including one raised
        /// after it was shown, leads to the classic dialog being shown instead.
        /// </summary>
        public static string Show(IWin32Window owner, string title, string okLabel, string initialPath) {
            try { return ShowModern(owner, title, okLabel, initialPath); }
            catch (COMException) { return ShowClassic(owner, title, initialPath); }
            catch (InvalidCastException) { return ShowClassic(owner, title, initialPath); }
        }

        private static string ShowModern(IWin32Window owner, string title, string okLabel, string initialPath) {
            // If the created object does not support IFileDialog, the cast throws
            // InvalidCastException, which Show catches.
            IFileDialog dialog = (IFileDialog)new FileOpenDialogCoClass();
            try {
                uint options;
                dialog.GetOptions(out options);
                // The defaults are kept. PickFolders makes it a folder chooser, ForceFileSystem
                // limits choices to real file-system items so the path lookup below can succeed,
                // and NoChangeDir leaves the process's current directory unchanged.
                dialog.SetOptions(options | FosPickFolders | FosForceFileSystem | FosPathMustExist | FosNoChangeDir);
                dialog.SetTitle(title);
                if (!string.IsNullOrEmpty(okLabel)) dialog.SetOkButtonLabel(okLabel);
                IShellItem initial = CreateItem(initialPath);
                if (initial != null) {
                    dialog.SetFolder(initial);
                    // The dialog keeps its own reference to the folder item, so the local
                    // reference can be released at once.
                    Marshal.ReleaseComObject(initial);
                }

                // With a null owner the dialog gets no parent window.
                int hr = dialog.Show(owner == null ? IntPtr.Zero : owner.Handle);
                if (hr == ErrorCancelled) return string.Empty;
                // A success code passes through; any other failure code is thrown as an exception
                // and ends in the classic fallback.
                Marshal.ThrowExceptionForHR(hr);
                IShellItem result;
                dialog.GetResult(out result);
                try {
                    string path;
                    result.GetDisplayName(SigdnFileSysPath, out path);
                    return path ?? string.Empty;
                } finally {
                    Marshal.ReleaseComObject(result);
                }
            } finally {
                Marshal.ReleaseComObject(dialog);
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            IntPtr bindContext,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        private static IShellItem CreateItem(string path) {
            // Blank input gives no start folder, and the dialog opens at its default location.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try {
                // Surrounding spaces and double quotes are stripped and relative paths are
                // resolved against the current directory, so `"C:\Data" ` with its quotes becomes
                // C:\Data.
                string full = System.IO.Path.GetFullPath(path.Trim().Trim('"'));
                if (!System.IO.Directory.Exists(full)) return null;
                Guid riid = typeof(IShellItem).GUID;
                IShellItem item;
                int hr = SHCreateItemFromParsingName(full, IntPtr.Zero, ref riid, out item);
                // Only S_OK is accepted; any other result or exception means the dialog opens
                // without a start folder.
                return hr == 0 ? item : null;
            } catch {
                return null;
            }
        }

        private static string ShowClassic(IWin32Window owner, string title, string initialPath) {
            using (FolderBrowserDialog picker = new FolderBrowserDialog()) {
                picker.Description = title;
                picker.ShowNewFolderButton = true;
                // A start folder that does not exist is ignored, so the dialog opens at its
                // default.
                if (!string.IsNullOrWhiteSpace(initialPath) && System.IO.Directory.Exists(initialPath)) picker.SelectedPath = initialPath;
                return picker.ShowDialog(owner) == DialogResult.OK ? picker.SelectedPath : string.Empty;
            }
        }

        /// <summary>
        /// With InterfaceIsIUnknown the declared methods map to vtable slots in order. Show comes
        /// first, followed by IFileDialog's own methods, so reordering or removing any entry makes
        /// calls land on the wrong native method.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filterSpec);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int placement);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem {
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint type, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }
    }
}
