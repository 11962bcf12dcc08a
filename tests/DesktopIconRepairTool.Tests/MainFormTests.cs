/*
 * Drives the real MainForm end to end. Each test queues work onto one shared UI thread, where
 * WithDiagnosedForm shows a new form, pumps messages until the start-up diagnosis finishes, runs
 * the test body and closes the form. Controls and WndProc are private, so they are reached by
 * reflection through their field and method names. Exceptions raised on the UI thread are captured
 * there and rethrown on the test thread with their original stack.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DesktopIconRepairTool.Tests
{
    // The main window as the program starts it: shown, diagnosing $HOME/Desktop (test.sh points
    // HOME at a fresh folder), then driven through its own buttons.
    public class MainFormTests
    {
        /// <summary>
        /// Reads a private field by name; a renamed control makes GetField return null and the test
        /// fails with a NullReferenceException.
        /// </summary>
        private static T Control<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Spins the message loop until the condition holds, checking every 10 ms and throwing
        /// TimeoutException after 30 seconds, so a stuck form fails the test instead of hanging it.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var limit = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (DateTime.Now > limit) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Mono binds WinForms' synchronization context to the first thread that makes a control, so
        // every form of these tests runs on one STA thread that lives as long as the tests.
        private static readonly BlockingCollection<Action> UiThreadWork = StartUiThread();

        /// <summary>
        /// A background thread, so the never-completed collection does not keep the test process
        /// alive; queued actions run one at a time in arrival order.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable()) action();
            })
            {
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static void WithDiagnosedForm(Action<MainForm> act)
        {
            ExceptionDispatchInfo error = null;
            using (var finished = new ManualResetEventSlim())
            {
                UiThreadWork.Add(() =>
                {
                    try
                    {
                        using (var form = new MainForm())
                        {
                            form.Show();
                            // Waits for both the completion line in the log and an enabled
                            // diagnose button before the test body touches the form.
                            Pump(() => Control<TextBox>(form, "txtLog").Text.Contains("診断完了") &&
                                       Control<Button>(form, "btnDiagnose").Enabled);
                            act(form);
                            form.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Captured rather than left to escape, since an escaping exception would
                        // skip finished.Set and leave the test thread waiting forever.
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finished.Set();
                });
                finished.Wait();
            }
            // Rethrows on the test thread while keeping the UI thread's stack trace.
            error?.Throw();
        }

        [Fact]
        public void Diagnosis_ListsDesktopShortcutsInNameOrder()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // Clears files from earlier tests so the count is exactly the two .lnk files written
            // next.
            foreach (string old in Directory.GetFiles(desktop)) File.Delete(old);
            // The contents are not valid shortcuts; only the .lnk extension matters here, and
            // note.txt checks that other extensions are skipped.
            File.WriteAllText(Path.Combine(desktop, "Beta.lnk"), "b");
            File.WriteAllText(Path.Combine(desktop, "alpha.lnk"), "a");
            File.WriteAllText(Path.Combine(desktop, "note.txt"), "not a shortcut");

            WithDiagnosedForm(form =>
            {
                var names = Control<DataGridView>(form, "dgvShortcuts").Rows.Cast<DataGridViewRow>()
                    .Select(r => r.Cells["colName"].Value).ToArray();
                // alpha before Beta shows the order ignores case: an ordinal sort would put Beta
                // first, since 'B' is 66 and 'a' is 97.
                Assert.Equal(new object[] { "alpha", "Beta" }, names);
                Assert.StartsWith("検査数: 2 ", Control<Label>(form, "lblSummary").Text);
            });
        }

        [Fact]
        public void Refresh_LogsTheShellNotification()
        {
            WithDiagnosedForm(form =>
            {
                Control<Button>(form, "btnRefresh").PerformClick();
                Assert.Contains("Shell にアイコン再読込を通知しました。", Control<TextBox>(form, "txtLog").Text);
            });
        }

        [Fact]
        public void SaveLog_WritesShownLinesWhileOn_AndStopsWhenOff()
        {
            WithDiagnosedForm(form =>
            {
                var log = Control<TextBox>(form, "txtLog");
                var saveLog = Control<CheckBox>(form, "chkSaveLog");
                var refresh = Control<Button>(form, "btnRefresh");

                // Turning the box on logs a start line with the log file path after ': ', which is
                // cut out here.
                saveLog.Checked = true;
                string started = log.Lines.Last(l => l.Contains("ログ保存を開始しました: "));
                string path = started.Substring(started.IndexOf(": ", StringComparison.Ordinal) + 2);
                refresh.PerformClick();
                // The second refresh comes after saving stops, so the file should hold the
                // notification exactly once.
                saveLog.Checked = false;
                refresh.PerformClick();

                string[] saved = File.ReadAllLines(path);
                Assert.Contains(saved, l => l.Contains("診断完了"));
                Assert.Contains(saved, l => l.Contains("ログ保存を終了します。"));
                Assert.Equal(1, saved.Count(l => l.Contains("Shell にアイコン再読込を通知しました。")));
            });
        }

        [Fact]
        public void OpenBackup_CreatesTheBackupFolder()
        {
            string backup = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesktopIconRepairTool", "Backup");
            // Removed first so the assertion proves the button creates the folder rather than
            // finding it already there.
            if (Directory.Exists(backup)) Directory.Delete(backup, true);

            WithDiagnosedForm(form => Control<Button>(form, "btnOpenBackup").PerformClick());

            Assert.True(Directory.Exists(backup));
        }

        [Fact]
        public void AboutMenuItem_ShowsTheVersionDialog()
        {
            string shown = null;
            WithDiagnosedForm(form =>
            {
                // The About dialog blocks the call below, so it is closed from a timer that ticks
                // inside the dialog's message loop, polling every 200 ms until the dialog appears.
                var closer = new System.Windows.Forms.Timer { Interval = 200 };
                closer.Tick += (s, e) =>
                {
                    var about = Application.OpenForms.OfType<AboutForm>().FirstOrDefault();
                    if (about == null) return;
                    closer.Stop();
                    // Joins every control's text so the product and version labels can be checked
                    // after the dialog is gone.
                    shown = string.Join("|", about.Controls.Cast<Control>().Select(c => c.Text));
                    about.AcceptButton.PerformClick();
                };
                closer.Start();
                // 0x0112 is WM_SYSCOMMAND; the message goes straight to the protected WndProc by
                // reflection, so no real system menu is opened.
                var message = Message.Create(form.Handle, 0x0112, (IntPtr)0x1FB0, IntPtr.Zero);
                typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { message });
                // Reached once WndProc returns; if no dialog opened, shown stays null and the
                // assertions below fail.
                closer.Dispose();
            });

            Assert.Contains("デスクトップアイコン修復ツール", shown);
            Assert.Contains("1.0.0.0", shown);
        }
    }
}
