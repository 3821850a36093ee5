/*
 * The window jobs that run under Mono with Xvfb: the drive list, the remembered settings, the
 * same-drive question before recovery, and maximize, restore and close. The page is not drawn
 * here, so the tests call UiBridge as the page would. Minimizing needs a window manager, which
 * Xvfb lacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NtfsRecovery;
using Xunit;

namespace DeletedFileRecoveryHtml.Tests
{
    /// <summary>
    /// The tests build the window and its bridge by reflection and call the bridge as the page
    /// would, reading private members (the candidates field, HitTestNca) where the page's effect
    /// has to be checked. Tests that measure geometry first show the form and pump messages with
    /// Application.DoEvents, so the window has a handle and screen position before anything is
    /// measured. Settings outlive one bridge, so a value one bridge writes is read back through a
    /// fresh window and bridge.
    /// </summary>
    public class ShellTests
    {
        /// <summary>The program's window and its bridge, made as the program makes them.</summary>
        private static UiBridge NewBridge(out Form shell)
        {
            // RecoveryShell is looked up by name in UiBridge's assembly; the true argument lets
            // Activator call a non-public constructor.
            shell = (Form)Activator.CreateInstance(typeof(UiBridge).Assembly.GetType("DeletedFileRecoveryHtml.RecoveryShell"), true);
            // The bridge's constructor takes the window and is not public, so it is reached with
            // the NonPublic and Instance binding flags.
            return (UiBridge)Activator.CreateInstance(typeof(UiBridge), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { shell }, null);
        }

        [Fact]
        public void DriveListNamesTheFixedRootDrive()
        {
            Form shell;
            string json = NewBridge(out shell).GetDrives();
            // GetDrives answers with JSON: an array of objects with the keys root, removable,
            // format, size and label, read here as dictionaries.
            List<Dictionary<string, object>> drives = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json);
            // Under Mono the fixed root drive is the entry whose root is "/"; Find returns null
            // when there is none, and the next assert catches that.
            Dictionary<string, object> root = drives.Find(drive => (string)drive["root"] == "/");
            Assert.NotNull(root);
            Assert.Equal(false, root["removable"]);
            // The format must not be the text given for a volume that could not be read.
            Assert.NotEqual("RAW / unreadable", root["format"]);
            Assert.NotEqual(string.Empty, root["size"]);
            Assert.True(root.ContainsKey("label"));
        }

        [Fact]
        public void SettingsAreRememberedForTheNextRun()
        {
            Form shell;
            NewBridge(out shell).SetSetting("outputPath", @"D:\Saved");
            // A fresh window and bridge stand for the next run, so the value has to outlive the
            // first pair.
            UiBridge nextRun = NewBridge(out shell);
            Assert.Equal(@"D:\Saved", nextRun.GetSetting("outputPath"));
            // A key that was never set reads as an empty string, not null.
            Assert.Equal(string.Empty, nextRun.GetSetting("neverSet"));
        }

        [Fact]
        public void NoToTheSameDriveQuestionLeavesTheDriveUntouched()
        {
            Form shell;
            UiBridge bridge = NewBridge(out shell);
            List<RecoveryCandidate> found = new List<RecoveryCandidate> { new RecoveryCandidate { OriginalPath = "/lost.txt", CanRecover = true } };
            // The private candidates field is filled directly, so Recover has one recoverable item
            // without a scan.
            shell.GetType().GetField("candidates", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(shell, found);
            // A unique folder name that is never created here; its absence afterwards shows that
            // nothing was written.
            string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            List<string> questions = new List<string>();
            // Recover blocks in a modal question, so a Windows Forms timer, whose ticks still run
            // inside the modal loop, answers it. Every open form other than the window is recorded
            // by its title and closed with No.
            Timer answer = new Timer { Interval = 200 };
            answer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (open == shell) continue;
                    questions.Add(open.Text);
                    open.DialogResult = DialogResult.No;
                }
            };
            answer.Start();
            // The temp folder and the source "/" both lie under the root, which is what raises the
            // same-drive question.
            bridge.Recover(output, "0", "/");
            answer.Stop();
            // Exactly one dialog, titled Same drive, may have been shown; any other dialog would
            // appear in the list.
            Assert.Equal(new[] { "Same drive" }, questions);
            Assert.False(Directory.Exists(output));
        }

        [Fact]
        public void EdgesAndCornersResizeAndTheRestIsClientArea()
        {
            Form shell;
            NewBridge(out shell);
            shell.Show();
            Application.DoEvents();
            // HitTestNca is private; it takes the WM_NCHITTEST lParam and returns one of the HT
            // values.
            MethodInfo hitTest = shell.GetType().GetMethod("HitTestNca", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int, int, int> at = delegate(int x, int y)
            {
                Point screen = shell.PointToScreen(new Point(x, y));
                // Packs screen coordinates as WM_NCHITTEST does, with Y in the high 16 bits and X
                // in the low 16. Example: screen point (100, 50) gives 50 << 16 | 100 =
                // 0x00320064.
                return (int)hitTest.Invoke(shell, new object[] { (IntPtr)((screen.Y << 16) | (screen.X & 0xFFFF)) });
            };
            // A point 2 pixels in from the left edge, away from the corners, is HTLEFT (10).
            Assert.Equal(10, at(2, 300));
            // (10, 2) is HTTOPLEFT (13), so the corner zone reaches at least 10 pixels along the
            // top.
            Assert.Equal(13, at(10, 2));
            // The last client pixel is HTBOTTOMRIGHT (17).
            Assert.Equal(17, at(shell.ClientSize.Width - 1, shell.ClientSize.Height - 1));
            // An inner point is HTCLIENT (1) and is left to the page.
            Assert.Equal(1, at(400, 300));
            shell.Close();
        }

        [Fact]
        public void MaximizeFillsTheWorkingAreaRestoreReturnsAndCloseEnds()
        {
            Form shell;
            UiBridge bridge = NewBridge(out shell);
            shell.Show();
            Application.DoEvents();
            // Kept so that the check after restore can demand exactly the same bounds.
            Rectangle normal = shell.Bounds;
            bridge.MaximizeRestoreWindow();
            // Maximized, the window fills the working area, which leaves the taskbar out, and its
            // padding drops to 0.
            Assert.Equal(Screen.FromControl(shell).WorkingArea, shell.Bounds);
            Assert.Equal(0, shell.Padding.All);
            bridge.MaximizeRestoreWindow();
            Assert.Equal(normal, shell.Bounds);
            Assert.NotEqual(0, shell.Padding.All);
            bridge.CloseWindow();
            // CloseWindow closes the shown form, and closing a shown form disposes it.
            Assert.True(shell.IsDisposed);
        }
    }
}
