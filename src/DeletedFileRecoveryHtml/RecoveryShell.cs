/*
 * Hosts an HTML interface in a borderless window and runs deleted-file scans and recoveries behind
 * it on background tasks. The page calls the public methods. Each scan or recovery follows one
 * cycle: BeginOperation, a worker task that reports through QueueLog and QueueProgress, then a
 * continuation on the UI thread that calls EndOperation and pushes the results to the page. Worker
 * output is only buffered under pendingLock, and a timer on the UI thread flushes it to script in
 * batches. The window draws no frame, so WndProc, StartDrag and MaximizeRestoreWindow supply
 * resizing, dragging and a maximize that fits the working area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NtfsRecovery;

namespace DeletedFileRecoveryHtml
{
    /// <summary>
    /// Borderless form whose whole visible surface is a WebBrowser; it also holds the candidate
    /// list from the last scan, which the page refers to by index.
    /// </summary>
    internal sealed class RecoveryShell : Form
    {
        /// <summary>
        /// Width in 96-DPI pixels of the edge strip that acts as a resize border; it is scaled into
        /// resizeFrame.
        /// </summary>
        private const int ResizeFrameLogical = 5;
        /// <summary>
        /// Caps how many log lines a single flush sends to the page, so a burst of engine messages
        /// cannot flood the script call.
        /// </summary>
        private const int MaxLogLinesPerFlush = 400;

        /// <summary>
        /// Resize strip in physical pixels; it is used both as the form padding and as the hit-test
        /// band.
        /// </summary>
        private readonly int resizeFrame;
        private readonly WebBrowser browser;
        private readonly UiBridge bridge;
        private readonly System.Windows.Forms.Timer flushTimer;
        /// <summary>
        /// Guards pendingLog and the three pendingProgress fields, which worker threads write and
        /// the UI timer reads.
        /// </summary>
        private readonly object pendingLock;
        private readonly List<string> pendingLog;
        /// <summary>
        /// Results of the most recent scan; the "i" values sent to the page are positions in this
        /// list, and ParseSelectedCandidates maps them back.
        /// </summary>
        private List<RecoveryCandidate> candidates;

        /// <summary>
        /// Cancellation source for the operation now running, or null when idle; it is created in
        /// BeginOperation and disposed in EndOperation.
        /// </summary>
        private CancellationTokenSource activeCancel;
        private bool busy;
        /// <summary>
        /// Stays false until the page calls MarkReady; until then CallScript drops most calls and
        /// FlushPending keeps the queued data.
        /// </summary>
        private bool pageReady;
        /// <summary>
        /// True while the window fills the working area through this code rather than through
        /// WindowState.Maximized.
        /// </summary>
        private bool maximizedToWorkArea;
        private Rectangle boundsBeforeMaximize;
        /// <summary>
        /// -1 means no progress update is waiting; any other value is the latest count from
        /// QueueProgress.
        /// </summary>
        private int pendingProgressCurrent;
        private int pendingProgressTotal;
        private string pendingProgressLabel;
        /// <summary>
        /// Tick count and cursor position of the previous StartDrag, used to spot a double-click on
        /// the page's title area.
        /// </summary>
        private int lastDragTick;
        private Point lastDragPoint;

        private static readonly float DpiScale = ReadDpiScale();

        /// <summary>
        /// Gets the scale factor from the screen device context's horizontal DPI, clamped so the
        /// layout never shrinks below 96-DPI sizes; for example 120 DPI gives 1.25, and any failure
        /// gives 1.
        /// </summary>
        private static float ReadDpiScale()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return Math.Max(1f, g.DpiX / 96f);
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Converts 96-DPI pixels to physical pixels with rounding; at scale 1.25, Dpi(980) = 1225
        /// and Dpi(5) = round(6.25) = 6.
        /// </summary>
        private static int Dpi(int logicalPixels)
        {
            return (int)Math.Round(logicalPixels * DpiScale);
        }

        public RecoveryShell()
        {
            // The padding of resizeFrame leaves a strip of the form around the docked browser, so
            // WM_NCHITTEST reaches the form there and the edges can resize it.
            resizeFrame = Dpi(ResizeFrameLogical);
            pendingLock = new object();
            pendingLog = new List<string>();
            candidates = new List<RecoveryCandidate>();
            // Starts with no progress pending, so the first flush sends no stale bar.
            pendingProgressCurrent = -1;

            Text = "TEA-disk";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(Dpi(980), Dpi(680));
            Size = new Size(Dpi(1180), Dpi(760));
            BackColor = Color.FromArgb(15, 27, 61);
            Padding = new Padding(resizeFrame);
            ApplyMaximizedBounds();
            ApplyApplicationIcon();

            bridge = new UiBridge(this);
            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            browser.AllowWebBrowserDrop = false;
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.ScriptErrorsSuppressed = true;
            browser.WebBrowserShortcutsEnabled = false;
            // The page reaches the public methods of this form through the bridge object exposed
            // to script.
            browser.ObjectForScripting = bridge;
            Controls.Add(browser);

            // A Windows Forms timer ticks on the UI thread, so FlushPending can touch the browser
            // directly; every 150 ms it drains whatever the workers have queued.
            flushTimer = new System.Windows.Forms.Timer();
            flushTimer.Interval = 150;
            flushTimer.Tick += delegate { FlushPending(); };
            flushTimer.Start();

            // The page is loaded only once the window is shown, so a failed load can show a
            // message box over a visible owner and then close.
            Shown += delegate { LoadUi(); };
            LocationChanged += delegate { RememberNormalBounds(); };
            SizeChanged += delegate { RememberNormalBounds(); };
        }

        /// <summary>
        /// Runs on every move or resize: it refreshes MaximizedBounds for the monitor the window is
        /// now on, and it records the bounds only while the window is in its normal state, so a
        /// restore returns to the last normal position.
        /// </summary>
        private void RememberNormalBounds()
        {
            ApplyMaximizedBounds();
            if (!maximizedToWorkArea && WindowState == FormWindowState.Normal)
                boundsBeforeMaximize = Bounds;
        }

        private void ApplyApplicationIcon()
        {
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) Icon = icon;
            }
            catch { }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyMaximizedBounds();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close started by the user asks for confirmation while busy; other close
            // reasons go ahead at once.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult answer = MessageBox.Show(this,
                    "A scan or recovery is still running. Stop it and close the app?",
                    "TEA-disk",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                // This only requests cancellation; the continuations check IsDisposed, so a task
                // that finishes after the form is gone does nothing.
                CancelOperation();
            }

            flushTimer.Stop();
            base.OnFormClosing(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Edge hit testing applies only to a normal, un-maximized window; when the window
            // fills the work area, the padding is zero and no resize strip remains.
            if (m.Msg == NativeMethods.WM_NCHITTEST && !maximizedToWorkArea && WindowState == FormWindowState.Normal)
            {
                int hit = HitTestNca(m.LParam);
                if (hit != NativeMethods.HTCLIENT)
                {
                    m.Result = (IntPtr)hit;
                    return;
                }
            }

            // WM_GETMINMAXINFO is adjusted after the default handling, so these values replace the
            // defaults.
            base.WndProc(ref m);

            if (m.Msg == NativeMethods.WM_GETMINMAXINFO)
                ApplyMinMaxInfo(m.LParam);
        }

        /// <summary>
        /// Maps a screen point to a resize code. For a top or bottom hit, the first and last
        /// 3×resizeFrame pixels count as corners, and likewise for left and right. With resizeFrame
        /// 5 (corner 15), client point (10, 2) gives HTTOPLEFT and point (3, 300) in a 760-high
        /// window gives HTLEFT.
        /// </summary>
        private int HitTestNca(IntPtr lParam)
        {
            // LParam packs the screen x and y as signed 16-bit values; the cast to short keeps
            // negative coordinates on monitors left of or above the primary one.
            int raw = unchecked((int)lParam.ToInt64());
            int x = unchecked((short)(raw & 0xFFFF));
            int y = unchecked((short)((raw >> 16) & 0xFFFF));
            Point p = PointToClient(new Point(x, y));
            int corner = resizeFrame * 3;

            bool left = p.X < resizeFrame;
            bool right = p.X >= ClientSize.Width - resizeFrame;
            bool top = p.Y < resizeFrame;
            bool bottom = p.Y >= ClientSize.Height - resizeFrame;

            if (top || bottom)
            {
                if (p.X < corner) return top ? NativeMethods.HTTOPLEFT : NativeMethods.HTBOTTOMLEFT;
                if (p.X >= ClientSize.Width - corner) return top ? NativeMethods.HTTOPRIGHT : NativeMethods.HTBOTTOMRIGHT;
                return top ? NativeMethods.HTTOP : NativeMethods.HTBOTTOM;
            }

            if (left || right)
            {
                if (p.Y < corner) return left ? NativeMethods.HTTOPLEFT : NativeMethods.HTTOPRIGHT;
                if (p.Y >= ClientSize.Height - corner) return left ? NativeMethods.HTBOTTOMLEFT : NativeMethods.HTBOTTOMRIGHT;
                return left ? NativeMethods.HTLEFT : NativeMethods.HTRIGHT;
            }

            return NativeMethods.HTCLIENT;
        }

        public string BrowseForFolder(string currentPath, string title, string okLabel)
        {
            return ModernFolderPicker.Show(this, title, okLabel, currentPath);
        }

        /// <summary>
        /// Must be called on the UI thread, because the continuation is scheduled on the
        /// synchronization context captured here.
        /// </summary>
        public void StartScan(string sourcePath, bool includeWholeDrive, bool deepScan)
        {
            if (busy || !EnsureAdministrator()) return;

            // Strips spaces and quotes and turns a bare drive like "D:" into "D:\", so " \"D:\" "
            // ends up as D:\.
            sourcePath = (sourcePath ?? string.Empty).Trim().Trim('"');
            if (sourcePath.Length == 2 && sourcePath[1] == ':') sourcePath += "\\";
            // A drive root is accepted if it appears in the drive list even when Directory.Exists
            // rejects it.
            bool driveRoot = IsDriveRoot(sourcePath) && DriveExists(sourcePath);
            if (string.IsNullOrWhiteSpace(sourcePath) ||
                (!Directory.Exists(sourcePath) && !driveRoot))
            {
                MessageBox.Show(this, "Please choose an existing source folder or drive.", "Source required",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ScanOptions options = new ScanOptions();
            // A drive root always means a whole-drive scan, whatever the checkbox says.
            options.WholeDrive = includeWholeDrive || IsDriveRoot(sourcePath);
            options.DeepScan = deepScan;
            // The old list is cleared before the scan starts, so indexes from an earlier scan
            // cannot select files while this one runs.
            candidates = new List<RecoveryCandidate>();
            CancellationTokenSource cancel = BeginOperation();

            CallScript("appClearResults", "Scanning...", "Reading NTFS records from the selected drive.");
            CallScript("appSetProgress", 0, 100, "Scanning");
            CallScript("appSetStatus", "info", "Scanning", "Reading NTFS records from the selected drive.");
            QueueLog("Starting scan for " + sourcePath + (options.WholeDrive ? " (whole drive)" : "") + (options.DeepScan ? " with deep scan" : ""));

            Stopwatch watch = Stopwatch.StartNew();
            Action<int, int> progress = delegate(int current, int total)
            {
                QueueProgress(current, total, "Scanning drive");
            };

            // The token passed to StartNew lets a cancel before start mark the task Canceled;
            // LongRunning keeps the long disk scan off the shared thread pool.
            Task<List<RecoveryCandidate>> scanTask = Task.Factory.StartNew(
                () => NtfsRecoveryEngine.Scan(sourcePath, options, QueueLog, progress, cancel.Token),
                cancel.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            scanTask.ContinueWith(delegate(Task<List<RecoveryCandidate>> finished)
            {
                if (IsDisposed) return;
                EndOperation();
                // Cancellation is checked before IsFaulted, because an OperationCanceledException
                // that does not end the task as Canceled shows up as a fault, and IsCancellation
                // finds it inside the aggregate.
                if (finished.IsCanceled || IsCancellation(finished.Exception))
                {
                    QueueLog("Scan cancelled.");
                    // Pending log lines are flushed before the final status, so the page shows
                    // them in order.
                    FlushPending();
                    CallScript("appClearResults", "Scan cancelled", "Click “Scan deleted files” to start again.");
                    CallScript("appSetStatus", "error", "Scan cancelled", "No results were kept.");
                    return;
                }

                if (finished.IsFaulted)
                {
                    string error = FlattenException(finished.Exception);
                    QueueLog("Scan failed: " + error);
                    FlushPending();
                    CallScript("appClearResults", "Scan failed", error);
                    CallScript("appSetStatus", "error", "Scan failed", error);
                    MessageBox.Show(this, error, "Scan failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                candidates = finished.Result;
                int recoverable = 0;
                // Counts the entries the page may offer for recovery; the total and this count go
                // to appScanComplete.
                for (int i = 0; i < candidates.Count; i++)
                    if (candidates[i].CanRecover) recoverable++;

                QueueLog(string.Format(CultureInfo.InvariantCulture, "Scan complete in {0:0.0}s.",
                    watch.Elapsed.TotalSeconds));
                FlushPending();
                CallScript("appSetCandidates", BuildCandidatesJson(candidates));
                CallScript("appScanComplete", candidates.Count, recoverable);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public void StartRecovery(string outputPath, string selectedIndexes, string sourcePath)
        {
            if (busy) return;

            // From here on the output path is only trimmed and made absolute; a path that cannot
            // be made absolute is rejected before anything else is checked.
            outputPath = (outputPath ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                MessageBox.Show(this, "Please choose a recovery output folder.", "Output required",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                outputPath = Path.GetFullPath(outputPath);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Please choose a valid recovery output folder.\n\n" + error.Message,
                    "Output required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Looks up the indexes the page sent in the current candidate list; invalid, duplicate
            // and unrecoverable entries are dropped.
            List<RecoveryCandidate> selected = ParseSelectedCandidates(selectedIndexes);
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Select at least one recoverable file.", "Nothing selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (WritesToScannedDrive(selected, sourcePath, outputPath))
            {
                // The warning defaults to No (Button2), so pressing Enter does not write onto the
                // drive being recovered.
                DialogResult choice = MessageBox.Show(this,
                    "The output folder is on the same drive you are recovering from.\n\n" +
                    "Writing recovered files there can overwrite the deleted data you are trying to save. " +
                    "Use another drive (USB, second disk) if possible.\n\nContinue anyway?",
                    "Same drive",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (choice != DialogResult.Yes) return;
            }

            // The folder is created only now, so no answer above leaves anything on the drive.
            try
            {
                Directory.CreateDirectory(outputPath);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Please choose a valid recovery output folder.\n\n" + error.Message,
                    "Output required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            CancellationTokenSource cancel = BeginOperation();
            CallScript("appSetProgress", 0, 100, "Recovering");
            CallScript("appSetStatus", "info", "Recovering", "Writing selected files to the output folder.");
            QueueLog(string.Format("Starting recovery of {0} file(s) to {1}", selected.Count, outputPath));

            Action<int, int> progress = delegate(int current, int total)
            {
                QueueProgress(current, total, "Recovering");
            };

            // CancellationToken.None means the task always starts and returns a summary; a cancel
            // during recovery is reported through summary.Cancelled, not as a Canceled task, which
            // is why the continuation has no cancel branch.
            Task<RecoverySummary> recoveryTask = Task.Factory.StartNew(
                () => NtfsRecoveryEngine.Recover(selected, outputPath, QueueLog, progress, cancel.Token),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            recoveryTask.ContinueWith(delegate(Task<RecoverySummary> finished)
            {
                if (IsDisposed) return;
                EndOperation();
                if (finished.IsFaulted)
                {
                    string error = FlattenException(finished.Exception);
                    QueueLog("Recovery failed: " + error);
                    FlushPending();
                    CallScript("appSetStatus", "error", "Recovery failed", error);
                    MessageBox.Show(this, error, "Recovery failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                RecoverySummary summary = finished.Result;
                string text = summary.ToDisplayString();
                QueueLog(text);
                FlushPending();
                // The second argument marks the result as a problem when any file failed or the
                // run was cancelled.
                CallScript("appRecoveryComplete", text, summary.Failed > 0 || summary.Cancelled);

                // The offer to open the folder appears whenever at least one file was written,
                // even in part; for example Recovered 0 and Partial 2 still asks.
                if (summary.Recovered + summary.Partial > 0)
                {
                    DialogResult answer = MessageBox.Show(this,
                        text + "\n\nOpen the output folder now?",
                        summary.Cancelled ? "Recovery cancelled" : "Recovery complete",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information);
                    if (answer == DialogResult.Yes) OpenFolder(outputPath);
                }
                else
                {
                    MessageBox.Show(this, text, "Recovery finished",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static bool IsDriveRoot(string path)
        {
            // Matches exactly a letter, a colon and a backslash: "C:\" passes, while "C:", "C:\x"
            // and "1:\" do not.
            return path.Length == 3 && path[1] == ':' && path[2] == '\\' && char.IsLetter(path[0]);
        }

        private static bool DriveExists(string root)
        {
            // DriveInfo.Name has the form "C:\", so the normalized root can be compared directly,
            // ignoring case.
            foreach (DriveInfo d in DriveInfo.GetDrives())
                if (string.Equals(d.Name, root, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Builds the drive list by hand as JSON. Only fixed and removable drives are listed, and a
        /// drive that is not ready or throws keeps the defaults "RAW / unreadable" and an empty
        /// label and size, so one bad drive does not drop the whole list.
        /// </summary>
        public string GetDrivesJson()
        {
            StringBuilder json = new StringBuilder("[");
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) continue;
                string label = string.Empty;
                string format = "RAW / unreadable";
                string size = string.Empty;
                try
                {
                    if (d.IsReady)
                    {
                        label = d.VolumeLabel;
                        format = d.DriveFormat;
                        size = NtfsRecoveryEngine.FormatBytes(d.TotalSize);
                    }
                }
                catch { }
                // The builder starts as "[", so a length over 1 means an object is already written
                // and needs a comma.
                if (json.Length > 1) json.Append(',');
                json.Append("{\"root\":");
                AppendJsonString(json, d.Name);
                json.Append(",\"label\":");
                AppendJsonString(json, label);
                json.Append(",\"format\":");
                AppendJsonString(json, format);
                json.Append(",\"size\":");
                AppendJsonString(json, size);
                json.Append(",\"removable\":").Append(d.DriveType == DriveType.Removable ? "true" : "false");
                json.Append('}');
            }
            json.Append(']');
            return json.ToString();
        }

        public void CancelOperation()
        {
            // Reads the field once, so the null check and the Cancel call act on the same source.
            CancellationTokenSource cancel = activeCancel;
            if (cancel != null && !cancel.IsCancellationRequested)
            {
                cancel.Cancel();
                QueueLog("Cancelling...");
            }
        }

        public void OpenFolder(string path)
        {
            try
            {
                path = (path ?? string.Empty).Trim().Trim('"');
                // A missing folder is ignored without a message; the path is quoted so spaces
                // survive on the explorer command line.
                if (Directory.Exists(path))
                    Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception error)
            {
                QueueLog("Could not open folder: " + error.Message);
            }
        }

        public string GetWarning(string sourcePath, string outputPath)
        {
            try
            {
                // Any exception from the engine check becomes an empty string, which the page
                // treats as no warning.
                return NtfsRecoveryEngine.SourceWarning(sourcePath, outputPath);
            }
            catch
            {
                return string.Empty;
            }
        }

        public void MarkReady()
        {
            // Set before the first CallScript, because CallScript drops most calls until the page
            // is ready.
            pageReady = true;
            CallScript("appSetStatus", "ok", "Ready", "Select a source folder and click “Scan deleted files” to begin.");
            // When the app is not elevated, this status replaces the Ready status just shown.
            if (!IsAdministrator())
                CallScript("appSetStatus", "error", "Not running as Administrator",
                    "Raw NTFS scanning needs Administrator rights. Reopen the app with “Run as administrator”.");
            UpdateMaximizeIcon();
        }

        public void MinimizeWindow()
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Toggles a maximize that fills the working area: the padding goes to zero so no resize
        /// strip remains, and a restore goes back to the remembered bounds, or to the default size
        /// centered if none were recorded.
        /// </summary>
        public void MaximizeRestoreWindow()
        {
            if (maximizedToWorkArea)
            {
                maximizedToWorkArea = false;
                Padding = new Padding(resizeFrame);
                if (boundsBeforeMaximize.Width > 0 && boundsBeforeMaximize.Height > 0)
                    Bounds = boundsBeforeMaximize;
                else
                {
                    Size = new Size(Dpi(1180), Dpi(760));
                    CenterToScreen();
                }
                UpdateMaximizeIcon();
                return;
            }

            if (WindowState != FormWindowState.Normal)
                WindowState = FormWindowState.Normal;

            // The bounds are saved and the flag set before Bounds changes, so the SizeChanged
            // handler that follows does not overwrite the saved normal bounds with the maximized
            // ones.
            boundsBeforeMaximize = Bounds;
            Rectangle area = GetUsableWorkArea();
            maximizedToWorkArea = true;
            Padding = new Padding(0);
            Bounds = area;
            UpdateMaximizeIcon();
        }

        public void CloseWindow()
        {
            Close();
        }

        private void UpdateMaximizeIcon()
        {
            CallScript("appSetMaximized", maximizedToWorkArea);
        }

        /// <summary>
        /// Called on a mouse-down in the page's title area. Two presses within the system
        /// double-click time and distance toggle maximize. Otherwise Windows runs its own move
        /// loop, started by a simulated caption click.
        /// </summary>
        public void StartDrag()
        {
            int now = Environment.TickCount;
            Point cursor = Cursor.Position;
            Size doubleClick = SystemInformation.DoubleClickSize;
            bool isDoubleClick = (now - lastDragTick) <= SystemInformation.DoubleClickTime &&
                Math.Abs(cursor.X - lastDragPoint.X) <= doubleClick.Width &&
                Math.Abs(cursor.Y - lastDragPoint.Y) <= doubleClick.Height;

            lastDragTick = now;
            lastDragPoint = cursor;

            if (isDoubleClick)
            {
                // Clearing the tick stops a third quick press from counting as another
                // double-click.
                lastDragTick = 0;
                MaximizeRestoreWindow();
                return;
            }

            // Dragging from the custom maximize restores first and keeps the cursor at the same
            // relative spot. For example, on a 1920-wide window with the cursor at 960, the ratio
            // is 0.5, so on a 1180-wide restore grabX = 590, clamped to between 120 and 1060 at
            // scale 1.
            if (maximizedToWorkArea)
            {
                maximizedToWorkArea = false;
                Padding = new Padding(resizeFrame);
                Rectangle restored = boundsBeforeMaximize.Width > 0 && boundsBeforeMaximize.Height > 0
                    ? boundsBeforeMaximize
                    : new Rectangle(cursor.X - Dpi(590), cursor.Y - Dpi(20), Dpi(1180), Dpi(760));
                int restoredWidth = Math.Max(240, restored.Width);
                double ratio = Width > 0 ? (double)(cursor.X - Bounds.Left) / Width : 0.5;
                int grabX = Math.Min(Math.Max((int)(restoredWidth * ratio), Dpi(120)), restoredWidth - Dpi(120));
                Bounds = restored;
                Location = new Point(cursor.X - grabX, cursor.Y - Dpi(20));
                UpdateMaximizeIcon();
            }

            // Releasing the capture the browser holds lets the simulated WM_NCLBUTTONDOWN with
            // HTCAPTION start the system move loop.
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HTCAPTION, 0);
        }

        /// <summary>
        /// Marks the form busy, creates a fresh cancel source and clears any leftover progress, so
        /// the previous operation's bar is not sent.
        /// </summary>
        private CancellationTokenSource BeginOperation()
        {
            busy = true;
            activeCancel = new CancellationTokenSource();
            pendingProgressCurrent = -1;
            CallScript("appSetBusy", true);
            return activeCancel;
        }

        private void EndOperation()
        {
            busy = false;
            if (activeCancel != null)
            {
                activeCancel.Dispose();
                activeCancel = null;
            }
            // Resets the pending progress under the lock, because a worker may still be writing
            // it.
            lock (pendingLock)
            {
                pendingProgressCurrent = -1;
            }
            CallScript("appSetBusy", false);
        }

        /// <summary>
        /// Safe to call from worker threads; the timestamp is taken when the line is queued, so
        /// lines that reach the page in a batch keep their real times.
        /// </summary>
        private void QueueLog(string message)
        {
            string stamp = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            lock (pendingLock)
                pendingLog.Add("[" + stamp + "] " + message);
        }

        /// <summary>
        /// Keeps only the latest value; updates between two flushes overwrite each other, so the
        /// page sees at most one progress update per tick.
        /// </summary>
        private void QueueProgress(int current, int total, string label)
        {
            lock (pendingLock)
            {
                pendingProgressCurrent = current;
                pendingProgressTotal = total;
                pendingProgressLabel = label;
            }
        }

        /// <summary>
        /// Runs on the UI thread. Before the page is ready it returns without touching the queue,
        /// so early lines wait and go out later.
        /// </summary>
        private void FlushPending()
        {
            if (!pageReady || IsDisposed) return;

            string batch = null;
            int progressCurrent;
            int progressTotal;
            string progressLabel;

            lock (pendingLock)
            {
                if (pendingLog.Count > 0)
                {
                    // Sends at most the newest 400 lines: with 1000 queued, skip is 600, a "...
                    // 600 earlier line(s) hidden ..." header comes first, and then the last 400
                    // lines follow.
                    int skip = Math.Max(0, pendingLog.Count - MaxLogLinesPerFlush);
                    StringBuilder sb = new StringBuilder();
                    if (skip > 0) sb.Append("... ").Append(skip).Append(" earlier line(s) hidden ...\n");
                    for (int i = skip; i < pendingLog.Count; i++)
                        sb.Append(pendingLog[i]).Append('\n');
                    pendingLog.Clear();
                    batch = sb.ToString();
                }

                progressCurrent = pendingProgressCurrent;
                progressTotal = pendingProgressTotal;
                progressLabel = pendingProgressLabel;
                // Consumed, so the same value is not sent again on the next tick.
                pendingProgressCurrent = -1;
            }

            if (batch != null) CallScript("appLogBatch", batch);
            // Progress goes out only while busy, so a late update after EndOperation cannot bring
            // the bar back.
            if (progressCurrent >= 0 && busy)
                CallScript("appSetProgress", progressCurrent, progressTotal, progressLabel);
        }

        private void ApplyMaximizedBounds()
        {
            MaximizedBounds = GetUsableWorkArea();
        }

        /// <summary>
        /// Once a handle exists, it picks the monitor that holds the window; before that, it uses
        /// the one for the control.
        /// </summary>
        private Rectangle GetUsableWorkArea()
        {
            Screen screen = IsHandleCreated ? Screen.FromHandle(Handle) : Screen.FromControl(this);
            return screen.WorkingArea;
        }

        /// <summary>
        /// Sets the size and position used when Windows maximizes the window, so it covers the
        /// working area and leaves the taskbar visible. ptMaxPosition is relative to the monitor: a
        /// monitor at x 1920 whose working area starts at 1968 gives 48.
        /// </summary>
        private void ApplyMinMaxInfo(IntPtr lParam)
        {
            NativeMethods.MINMAXINFO mmi = (NativeMethods.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(NativeMethods.MINMAXINFO));
            Screen screen = IsHandleCreated ? Screen.FromHandle(Handle) : Screen.FromControl(this);
            Rectangle work = screen.WorkingArea;
            Rectangle monitor = screen.Bounds;

            mmi.ptMaxPosition.X = work.X - monitor.X;
            mmi.ptMaxPosition.Y = work.Y - monitor.Y;
            mmi.ptMaxSize.X = work.Width;
            mmi.ptMaxSize.Y = work.Height;
            Marshal.StructureToPtr(mmi, lParam, false);
        }

        private void LoadUi()
        {
            try
            {
                string uiPath = ExtractUiFiles();
                browser.Navigate(new Uri(uiPath).AbsoluteUri);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Could not load the app interface.\n\n" + error.Message,
                    "TEA-disk", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Copies the embedded page files into a folder under LocalApplicationData named from the
        /// assembly version and the exe's last-write ticks, so a rebuilt exe gets fresh copies.
        /// Files already present are reused, not rewritten.
        /// </summary>
        private string ExtractUiFiles()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string version = assembly.GetName().Version.ToString();
            long stamp = File.GetLastWriteTimeUtc(assembly.Location).Ticks;
            string outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TEA-disk", "WebUi", version + "-" + stamp.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(outDir);

            string[] resources = { "index.html", "styles.css", "app.js", "logo-cup.png" };
            foreach (string resource in resources)
            {
                string target = Path.Combine(outDir, resource);
                if (!File.Exists(target)) ExtractResource(resource, target);
            }

            return Path.Combine(outDir, "index.html");
        }

        private static void ExtractResource(string resourceName, string targetPath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream source = assembly.GetManifestResourceStream(resourceName))
            {
                if (source == null) throw new InvalidOperationException("Missing embedded UI resource: " + resourceName);
                // Writes to a uniquely named temp file and then moves it into place, so a
                // half-written file never sits at the target path.
                string temp = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    source.CopyTo(output);
                try { File.Move(temp, targetPath); }
                catch (IOException) { File.Delete(temp); }
            }
        }

        /// <summary>
        /// Checks the current token for the Administrators role; any failure counts as not
        /// elevated.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        private bool EnsureAdministrator()
        {
            if (IsAdministrator()) return true;
            MessageBox.Show(this,
                "Raw NTFS scanning needs Administrator permission. Reopen the app as Administrator.",
                "Administrator required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Compares the output root (for example "E:\" from "E:\Out") with each selected file's
        /// original path first, and then with the scanned source path. An output path whose root
        /// cannot be read gives false, so no warning is shown.
        /// </summary>
        private static bool WritesToScannedDrive(List<RecoveryCandidate> selected, string sourcePath, string outputPath)
        {
            string outputRoot;
            try { outputRoot = Path.GetPathRoot(outputPath); }
            catch { return false; }

            for (int i = 0; i < selected.Count; i++)
            {
                string original = selected[i].OriginalPath;
                if (!string.IsNullOrEmpty(original) && NtfsRecoveryEngine.IsSameDrive(original, outputRoot))
                    return true;
            }

            if (!string.IsNullOrWhiteSpace(sourcePath))
                return NtfsRecoveryEngine.IsSameDrive(sourcePath, outputRoot);

            return false;
        }

        private List<RecoveryCandidate> ParseSelectedCandidates(string selectedIndexes)
        {
            List<RecoveryCandidate> selected = new List<RecoveryCandidate>();
            // Parses the comma list from the page in its given order. With 10 candidates,
            // "3,1,x,3,-2,99" yields entries 3 and 1: the text, the repeated 3 and the
            // out-of-range values are skipped, as is any entry that cannot be recovered.
            if (string.IsNullOrWhiteSpace(selectedIndexes)) return selected;

            HashSet<int> seen = new HashSet<int>();
            foreach (string part in selectedIndexes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index;
                if (!int.TryParse(part, out index)) continue;
                if (index < 0 || index >= candidates.Count) continue;
                if (!seen.Add(index)) continue;
                RecoveryCandidate candidate = candidates[index];
                if (candidate != null && candidate.CanRecover) selected.Add(candidate);
            }

            return selected;
        }

        /// <summary>
        /// Hand-built JSON array; "i" is each entry's position in the list, which the page sends
        /// back for recovery. The capacity is a rough 200 characters per entry.
        /// </summary>
        private static string BuildCandidatesJson(List<RecoveryCandidate> list)
        {
            StringBuilder json = new StringBuilder(list.Count * 200 + 2);
            json.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                RecoveryCandidate candidate = list[i];
                if (i > 0) json.Append(',');
                json.Append("{\"i\":").Append(i);
                json.Append(",\"path\":");
                AppendJsonString(json, candidate.RelativePath);
                json.Append(",\"size\":").Append(candidate.Size.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"sizeText\":");
                AppendJsonString(json, candidate.SizeText);
                json.Append(",\"storage\":");
                AppendJsonString(json, candidate.Storage);
                json.Append(",\"status\":");
                AppendJsonString(json, candidate.Status);
                json.Append(",\"condition\":");
                AppendJsonString(json, candidate.Condition);
                json.Append(",\"source\":");
                AppendJsonString(json, candidate.Source);
                json.Append(",\"record\":");
                // Record number 0 is sent as an empty string, not as "0".
                AppendJsonString(json, candidate.RecordNumber == 0 ? string.Empty : candidate.RecordNumber.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"modified\":");
                // Dates at MinValue or before 1980 are sent as empty, so placeholder timestamps do
                // not show as real dates.
                AppendJsonString(json, candidate.Modified > DateTime.MinValue && candidate.Modified.Year >= 1980
                    ? candidate.Modified.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : string.Empty);
                json.Append(",\"can\":").Append(candidate.CanRecover ? "true" : "false");
                json.Append('}');
            }
            json.Append(']');
            return json.ToString();
        }

        private static void AppendJsonString(StringBuilder json, string value)
        {
            json.Append('"');
            if (value != null)
            {
                foreach (char c in value)
                {
                    switch (c)
                    {
                        case '"': json.Append("\\\""); break;
                        case '\\': json.Append("\\\\"); break;
                        case '\n': json.Append("\\n"); break;
                        case '\r': json.Append("\\r"); break;
                        case '\t': json.Append("\\t"); break;
                        default:
                            if (c < 0x20 || c == 0x2028 || c == 0x2029 || char.IsSurrogate(c))
                                json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else
                                json.Append(c);
                            break;
                    }
                }
            }
            json.Append('"');
        }

        /// <summary>
        /// appSetStatus is the only call let through before the page is ready. Script errors and
        /// calls made while the document is missing are ignored, so a broken page never throws back
        /// into the operation handlers.
        /// </summary>
        private void CallScript(string name, params object[] args)
        {
            if (!pageReady && name != "appSetStatus") return;
            try
            {
                if (!IsDisposed && browser.Document != null)
                    browser.Document.InvokeScript(name, args);
            }
            catch
            {
            }
        }

        /// <summary>
        /// True if any exception in the flattened tree is an OperationCanceledException, which
        /// includes TaskCanceledException.
        /// </summary>
        private static bool IsCancellation(AggregateException ex)
        {
            if (ex == null) return false;
            foreach (Exception inner in ex.Flatten().InnerExceptions)
                if (inner is OperationCanceledException) return true;
            return false;
        }

        /// <summary>
        /// Gets a single message for a dialog: the first inner exception of a flattened aggregate,
        /// else the direct inner exception, else the exception's own message. For example, an
        /// aggregate wrapping an IOException returns the IOException's message.
        /// </summary>
        private static string FlattenException(Exception ex)
        {
            if (ex == null) return "Unknown error.";
            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null)
            {
                aggregate = aggregate.Flatten();
                if (aggregate.InnerExceptions.Count > 0)
                    return aggregate.InnerExceptions[0].Message;
            }
            if (ex.InnerException != null)
                return ex.InnerException.Message;
            return ex.Message;
        }
    }
}
