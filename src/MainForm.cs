/*
 * A window that checks the .lnk shortcuts on the desktop, lists each one's link target, icon
 * reference and diagnosed state in a grid, and lets the user repair selected or all flagged
 * shortcuts, rebuild the icon cache, or tell the shell to reload icons. Diagnosis runs on a
 * separate STA thread and its results are added to the bound list back on the UI thread. A repair
 * re-saves each shortcut, checks the result, rebuilds the icon cache once for shortcuts that still
 * fail the check, and then diagnoses again. Every step is written to the on-screen log and, when
 * enabled, to a log file. A system-menu entry and a quiet check after startup look for a newer
 * version and can download and launch an installer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DesktopIconRepairTool
{
    public class MainForm : Form
    {
        private const int WM_SYSCOMMAND = 0x0112;
        private const int MF_SEPARATOR = 0x0800;
        private const int MF_STRING = 0x0000;
        /// <summary>
        /// Custom system-menu command ids. Their low four bits are zero, so they still match after
        /// WndProc masks those bits off the command value.
        /// </summary>
        private const int IDM_UPDATE = 0x1FA0;
        private const int IDM_ABOUT = 0x1FB0;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);
        /// <summary>
        /// These services are kept for the life of the form. _items is the grid's data source and
        /// is cleared and refilled by every diagnosis.
        /// </summary>
        private readonly ShortcutService _shortcutService = new ShortcutService();
        private readonly IconCacheService _iconCacheService = new IconCacheService();
        private readonly BindingList<ShortcutInfo> _items = new BindingList<ShortcutInfo>();
        private readonly LogFileService _logFileService = new LogFileService();
        /// <summary>
        /// Set only while chkSaveLog_CheckedChanged unchecks the box itself, so the event that this
        /// raises returns at once instead of running the stop branch.
        /// </summary>
        private bool _changingLogCheck;

        public MainForm()
        {
            InitializeComponent();
            // This must be set before DataSource. Otherwise binding would add a column for every
            // public property next to the designer's five columns.
            dgvShortcuts.AutoGenerateColumns = false;
            dgvShortcuts.DataSource = _items;

            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
            FormClosed += MainForm_FormClosed;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // With bRevert false, GetSystemMenu returns the window menu that is in use so that
            // items can be appended to it. A zero handle means there is no menu, and nothing is
            // added.
            IntPtr hMenu = GetSystemMenu(Handle, false);
            if (hMenu != IntPtr.Zero)
            {
                AppendMenu(hMenu, MF_SEPARATOR, 0, string.Empty);
                AppendMenu(hMenu, MF_STRING, IDM_UPDATE, "更新を確認(&U)...");
                AppendMenu(hMenu, MF_STRING, IDM_ABOUT, "バージョン情報(&A)...");
            }
        }

        protected override void WndProc(ref Message m)
        {
            // The system uses the low four bits of the WM_SYSCOMMAND wParam for its own purposes,
            // so they are masked off before comparing with the custom ids. The update check is not
            // awaited. It handles its own exceptions and returns early if a check is already
            // running.
            if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == IDM_UPDATE)
            {
                CheckForUpdatesAsync(showResultWhenCurrent: true);
                return;
            }

            if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == IDM_ABOUT)
            {
                using (var about = new AboutForm())
                {
                    about.ShowDialog(this);
                }
                return;
            }

            // Every other message, including the standard system commands, goes to the default
            // handling.
            base.WndProc(ref m);
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview, set in the constructor, lets F1 reach the form even when a child control
            // has focus. SuppressKeyPress keeps the key from reaching that control.
            if (e.KeyCode == Keys.F1)
            {
                ShowApplicationHelp();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void ShowApplicationHelp()
        {
            string helpFile = Path.Combine(Application.StartupPath, "DesktopIconRepairTool.chm");

            // The help file is expected next to the executable. If it is missing, the user sees
            // the full path instead of a failed help call.
            if (!File.Exists(helpFile))
            {
                MessageBox.Show(
                    this,
                    "ヘルプファイルが見つかりません。\r\n\r\n" + helpFile,
                    "ヘルプ",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            Help.ShowHelp(this, helpFile);
        }

        private async void MainForm_Shown(object sender, EventArgs e)
        {
            // フォームの初回描画を先に完了させてから診断を開始する。
            // 診断はファイルI/O・COMアクセスで時間がかかるため、
            // デザイナとは別のSTAスレッドで実行し、UIスレッドをブロックしない。
            await Task.Yield();
            // At startup the update check waits until diagnosis has finished, so its dialog never
            // appears over a half-filled grid.
            await DiagnoseAllAsync();
            // 起動直後の更新確認は静かに実行し、更新がない場合は表示しない。
            await CheckForUpdatesAsync(showResultWhenCurrent: false);
        }

        private async void btnDiagnose_Click(object sender, EventArgs e)
        {
            await DiagnoseAllAsync();
        }

        private async void btnRepairSelected_Click(object sender, EventArgs e)
        {
            // With full-row selection, each selected row gives one bound item. Null items are
            // skipped and repeats are dropped so that nothing is repaired twice.
            var selected = dgvShortcuts.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(r => r.DataBoundItem as ShortcutInfo)
                .Where(i => i != null)
                .Distinct()
                .ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show(this, "修復するショートカットを選択してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Selected rows that CanForceRepair rejects are dropped without a message, as long as
            // at least one row is left. The confirmation shows the count after this filter.
            var repairable = selected.Where(i => _shortcutService.CanForceRepair(i)).ToList();
            if (repairable.Count == 0)
            {
                MessageBox.Show(this, "選択したショートカットはリンク先が存在しないため、自動修復できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var answer = MessageBox.Show(
                this,
                "選択した " + repairable.Count + " 件のショートカットを修復します。" + "\r\n" +
                "現在のアイコン指定を保ちながら再保存し、Windows にアイコンを再取得させます。" + "\r\n\r\n続行しますか？",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (answer != DialogResult.Yes) return;
            await Repair(repairable);
        }

        private async void btnRepairAll_Click(object sender, EventArgs e)
        {
            // Only items that are not Normal and that CanForceRepair accepts are included. Healthy
            // shortcuts are never re-saved by this button.
            var repairable = _items.Where(i => i.State != ShortcutState.Normal && _shortcutService.CanForceRepair(i)).ToList();
            if (repairable.Count == 0)
            {
                MessageBox.Show(this, "修復できるショートカットがありません。リンク先が存在するショートカットが対象です。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var answer = MessageBox.Show(
                this,
                repairable.Count + " 件のデスクトップショートカットを修復します。\n" +
                "診断で異常または白アイコン疑いと判定されたものが対象です。\n" +
                "修復前の .lnk は自動でバックアップされます。\n\n続行しますか？",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (answer != DialogResult.Yes) return;
            await Repair(repairable);
        }

        private void btnRebuildCache_Click(object sender, EventArgs e)
        {
            var answer = MessageBox.Show(
                this,
                "Explorer を一度終了し、Windows のアイコンキャッシュを削除して再構築します。\n\n開いているエクスプローラーのウィンドウは閉じます。続行しますか？",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (answer != DialogResult.Yes) return;

            try
            {
                AppendLog("--- アイコンキャッシュ再構築開始 ---");
                // This runs on the UI thread. AppendLog is passed in so the service can report
                // each step to the same log. On failure the full exception goes to the log and
                // only its message is shown.
                int deleted = _iconCacheService.RebuildIconCache(AppendLog);
                AppendLog("削除したキャッシュ: " + deleted + " ファイル");
                AppendLog("--- アイコンキャッシュ再構築終了 ---");

                MessageBox.Show(this,
                    "アイコンキャッシュを再構築しました。\n表示が戻らない場合は Windows をサインアウトまたは再起動してください。",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("再構築エラー: " + ex);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            _iconCacheService.RefreshShell();
            AppendLog("Shell にアイコン再読込を通知しました。");
        }

        private void btnOpenBackup_Click(object sender, EventArgs e)
        {
            string backupDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesktopIconRepairTool", "Backup");

            // CreateDirectory does nothing if the folder already exists. It makes sure Explorer is
            // always given a folder that exists, even before the first backup.
            Directory.CreateDirectory(backupDir);
            Process.Start("explorer.exe", backupDir);
        }

        private void chkSaveLog_CheckedChanged(object sender, EventArgs e)
        {
            if (_changingLogCheck)
            {
                return;
            }

            if (chkSaveLog.Checked)
            {
                try
                {
                    // Start receives the text already in the log box. If it throws, the box is
                    // unchecked under the guard flag, so the stop branch does not run for a file
                    // that was never opened.
                    _logFileService.Start(txtLog.Text);
                    AppendLog("ログ保存を開始しました: " + _logFileService.LogFilePath);
                }
                catch (Exception ex)
                {
                    _changingLogCheck = true;
                    chkSaveLog.Checked = false;
                    _changingLogCheck = false;
                    MessageBox.Show(this, "ログファイルを作成できませんでした。\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else if (_logFileService.IsEnabled)
            {
                // The closing line is logged before Stop, so it still reaches the file.
                AppendLog("ログ保存を終了します。");
                _logFileService.Stop();
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The log file service is released when the form closes, whether or not saving was
            // turned on.
            _logFileService.Dispose();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The whole action runs between SetBusy(true) and SetBusy(false), so the buttons stay
        /// disabled while it is in progress. The list is cleared first, so the summary shows zeros
        /// while diagnosis runs. If any single Diagnose call throws, the worker stops and none of
        /// that run's results are added.
        /// </summary>
        private async Task DiagnoseAllAsync()
        {
            SetBusy(true);
            Cursor = Cursors.WaitCursor;

            try
            {
                _items.Clear();
                UpdateSummary();
                AppendLog("--- 診断開始 ---");
                lblSummary.Text = "診断中...";

                var diagnosed = await RunStaAsync(() =>
                {
                    var list = new List<ShortcutInfo>();
                    foreach (string path in _shortcutService.GetDesktopShortcutPaths())
                    {
                        list.Add(_shortcutService.Diagnose(path));
                    }
                    return list;
                });

                // This loop runs after the await on the UI thread, which is required because
                // _items is bound to the grid.
                foreach (var item in diagnosed)
                {
                    _items.Add(item);
                    AppendLog(item.Name + " : " + item.StateText + (string.IsNullOrWhiteSpace(item.Details) ? "" : " / " + item.Details));
                }

                AppendLog("診断完了: " + _items.Count + " 件");
                UpdateSummary();
            }
            catch (Exception ex)
            {
                AppendLog("診断エラー: " + ex);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateSummary();
            }
            finally
            {
                Cursor = Cursors.Default;
                SetBusy(false);
            }
        }

        /// <summary>
        /// WSH の SpecialFolders や Shell COM はメインの UI スレッドで呼ばなくする。
        /// デザイナの実行スレッドとは別の STA スレッドで処理し、完了後に UI を更新する。
        /// </summary>
        private static Task<T> RunStaAsync<T>(Func<T> action)
        {
            // A new background thread is created for each call, so an unfinished call does not
            // keep the process alive at exit. The apartment state can only be set before Start. An
            // exception from the action faults the task, so it is thrown again at the caller's
            // await.
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    tcs.SetResult(action());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            })
            {
                IsBackground = true
            };

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// The Close button and the log checkbox are not disabled here and stay usable during a
        /// diagnosis.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnDiagnose.Enabled = !busy;
            btnRepairSelected.Enabled = !busy;
            btnRepairAll.Enabled = !busy;
            btnRebuildCache.Enabled = !busy;
            btnRefresh.Enabled = !busy;
            btnOpenBackup.Enabled = !busy;
        }

        /// <summary>
        /// Each target is counted once, as either verified or failed. For example, with 5 targets
        /// where 1 throws during repair, 3 pass the first check and 1 is not applied, the final
        /// counts are 4 verified and 1 failed if the rebuild fixes the last one. If the rebuild
        /// throws, the counts are 3 verified and 2 failed. Everything before the final re-diagnosis
        /// runs on the UI thread, including both waits.
        /// </summary>
        private async Task Repair(IList<ShortcutInfo> targets)
        {
            var repaired = new List<ShortcutInfo>();
            int failed = 0;

            foreach (var item in targets)
            {
                try
                {
                    // A repair that throws shows its own error dialog at once. The loop then
                    // continues with the next target, so several failures mean several dialogs.
                    string result = _shortcutService.RepairIconLocation(item);
                    _iconCacheService.RefreshShortcut(item.ShortcutPath);
                    AppendLog("修復処理: " + item.ShortcutPath);
                    // The service's multi-line report is logged line by line with an indent. Empty
                    // lines are kept because StringSplitOptions.None is used.
                    foreach (string line in result.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                    {
                        AppendLog("  " + line);
                    }
                    repaired.Add(item);
                }
                catch (Exception ex)
                {
                    AppendLog("修復失敗: " + item.ShortcutPath + " / " + ex.Message);
                    MessageBox.Show(this, "修復に失敗しました。\r\n\r\n" + item.Name + "\r\n" + ex.Message + "\r\n\r\n詳細は画面下部のログを確認してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    failed++;
                }
            }

            // The shell is told to reload icons only once, after all repairs, and before any
            // check.
            _iconCacheService.RefreshVisibleIcons(AppendLog);

            // Explorer に再解決させてから、実体に再度問い合わせて確認する
            Thread.Sleep(1000);

            int verified = 0;
            var notApplied = new List<ShortcutInfo>();
            foreach (var item in repaired)
            {
                string state;
                if (_shortcutService.VerifyRepair(item, out state))
                {
                    AppendLog("修復確認: " + item.Name + " / " + state);
                    verified++;
                }
                else
                {
                    AppendLog("初回修復確認失敗: " + item.Name + " / " + state);
                    notApplied.Add(item);
                }
            }

            // The full icon cache is rebuilt only when at least one repaired shortcut failed the
            // first check. Only those shortcuts are checked again.
            if (notApplied.Count > 0)
            {
                int secondChecked = 0;
                try
                {
                    AppendLog("--- 表示アイコン未反映のため、自動でアイコンキャッシュを再構築します ---");
                    int deleted = _iconCacheService.RebuildIconCache(AppendLog);
                    AppendLog("自動キャッシュ再構築: 削除 " + deleted + " ファイル");
                    Thread.Sleep(2500);

                    foreach (var item in notApplied)
                    {
                        _iconCacheService.RefreshShortcut(item.ShortcutPath);
                        string state;
                        if (_shortcutService.VerifyRepair(item, out state))
                        {
                            AppendLog("再構築後の修復確認: " + item.Name + " / " + state);
                            verified++;
                        }
                        else
                        {
                            AppendLog("最終修復確認失敗: " + item.Name + " / " + state);
                            failed++;
                        }
                        secondChecked++;
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("自動キャッシュ再構築エラー: " + ex);
                    // If the rebuild or a check throws, every item still waiting for the second
                    // check is counted as failed; items already counted are not counted again.
                    failed += notApplied.Count - secondChecked;
                }
            }

            // 再診断
            await DiagnoseAllAsync();

            if (failed == 0)
            {
                // The success dialog is shown only when no target failed in either phase.
                MessageBox.Show(this, "修復完了" + "\n" +
                    "成功: " + verified + " 件" + "\n" +
                    "失敗: 0 件", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, "修復処理とアイコンキャッシュ再構築を実行しました。" + "\r\n" +
                    "成功: " + verified + " 件" + "\r\n" +
                    "失敗: " + failed + " 件" + "\r\n\r\n" +
                    "失敗した項目の詳細は画面下部のログを確認してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void UpdateSummary()
        {
            // Every state other than Normal counts as "to check". For example, 10 items with 7
            // Normal show 3. The auto-repair count uses CanRepair, which is a different test from
            // the CanForceRepair filter used by the repair buttons.
            int normal = _items.Count(i => i.State == ShortcutState.Normal);
            int repairable = _items.Count(i => i.CanRepair);
            int abnormal = _items.Count - normal;
            lblSummary.Text = $"検査数: {_items.Count}    正常: {normal}    要確認: {abnormal}    自動修復可能: {repairable}";
        }

        private void AppendLog(string text)
        {
            // Each line gets a 24-hour HH:mm:ss prefix. The same text goes to the text box and to
            // the file service, and this method touches txtLog, so it must run on the UI thread.
            string value = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text;
            txtLog.AppendText(value + Environment.NewLine);
            _logFileService.WriteLine(value);
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so the null check keeps this from
            // throwing.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the controls. The five grid columns bind through DataPropertyName to the item
        /// properties Name, TargetPath, IconLocation, StateText and Details. The Shown handler that
        /// starts the first diagnosis is attached here, not in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.dgvShortcuts = new System.Windows.Forms.DataGridView();
            this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTarget = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colIcon = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colState = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDetails = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnDiagnose = new System.Windows.Forms.Button();
            this.btnRepairSelected = new System.Windows.Forms.Button();
            this.btnRepairAll = new System.Windows.Forms.Button();
            this.btnRebuildCache = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnOpenBackup = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblSummary = new System.Windows.Forms.Label();
            this.lblGuide = new System.Windows.Forms.Label();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblLog = new System.Windows.Forms.Label();
            this.chkSaveLog = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)this.dgvShortcuts).BeginInit();
            this.SuspendLayout();
            // 
            // dgvShortcuts
            // 
            this.dgvShortcuts.AllowUserToAddRows = false;
            this.dgvShortcuts.AllowUserToDeleteRows = false;
            this.dgvShortcuts.AllowUserToOrderColumns = true;
            this.dgvShortcuts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvShortcuts.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvShortcuts.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colName,
            this.colTarget,
            this.colIcon,
            this.colState,
            this.colDetails});
            this.dgvShortcuts.Location = new System.Drawing.Point(10, 50);
            this.dgvShortcuts.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.dgvShortcuts.Name = "dgvShortcuts";
            this.dgvShortcuts.ReadOnly = true;
            this.dgvShortcuts.RowHeadersVisible = false;
            this.dgvShortcuts.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvShortcuts.Size = new System.Drawing.Size(969, 292);
            this.dgvShortcuts.TabIndex = 0;
            // 
            // colName
            // 
            this.colName.DataPropertyName = "Name";
            this.colName.HeaderText = "ショートカット名";
            this.colName.Name = "colName";
            this.colName.ReadOnly = true;
            this.colName.Width = 165;
            // 
            // colTarget
            // 
            this.colTarget.DataPropertyName = "TargetPath";
            this.colTarget.HeaderText = "リンク先";
            this.colTarget.Name = "colTarget";
            this.colTarget.ReadOnly = true;
            this.colTarget.Width = 280;
            // 
            // colIcon
            // 
            this.colIcon.DataPropertyName = "IconLocation";
            this.colIcon.HeaderText = "アイコン参照先";
            this.colIcon.Name = "colIcon";
            this.colIcon.ReadOnly = true;
            this.colIcon.Width = 250;
            // 
            // colState
            // 
            this.colState.DataPropertyName = "StateText";
            this.colState.HeaderText = "状態";
            this.colState.Name = "colState";
            this.colState.ReadOnly = true;
            this.colState.Width = 115;
            // 
            // colDetails
            // 
            this.colDetails.DataPropertyName = "Details";
            this.colDetails.HeaderText = "診断内容";
            this.colDetails.Name = "colDetails";
            this.colDetails.ReadOnly = true;
            this.colDetails.Width = 300;
            // 
            // btnDiagnose
            // 
            this.btnDiagnose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnDiagnose.Location = new System.Drawing.Point(10, 351);
            this.btnDiagnose.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnDiagnose.Name = "btnDiagnose";
            this.btnDiagnose.Size = new System.Drawing.Size(94, 26);
            this.btnDiagnose.TabIndex = 15;
            this.btnDiagnose.Text = "再診断";
            this.btnDiagnose.UseVisualStyleBackColor = true;
            this.btnDiagnose.Click += new System.EventHandler(this.btnDiagnose_Click);
            // 
            // btnRepairSelected
            // 
            this.btnRepairSelected.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRepairSelected.Location = new System.Drawing.Point(110, 351);
            this.btnRepairSelected.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnRepairSelected.Name = "btnRepairSelected";
            this.btnRepairSelected.Size = new System.Drawing.Size(118, 26);
            this.btnRepairSelected.TabIndex = 14;
            this.btnRepairSelected.Text = "選択を修復";
            this.btnRepairSelected.UseVisualStyleBackColor = true;
            this.btnRepairSelected.Click += new System.EventHandler(this.btnRepairSelected_Click);
            // 
            // btnRepairAll
            // 
            this.btnRepairAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRepairAll.Location = new System.Drawing.Point(234, 351);
            this.btnRepairAll.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnRepairAll.Name = "btnRepairAll";
            this.btnRepairAll.Size = new System.Drawing.Size(103, 26);
            this.btnRepairAll.TabIndex = 13;
            this.btnRepairAll.Text = "すべて修復";
            this.btnRepairAll.UseVisualStyleBackColor = true;
            this.btnRepairAll.Click += new System.EventHandler(this.btnRepairAll_Click);
            // 
            // btnRebuildCache
            // 
            this.btnRebuildCache.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRebuildCache.Location = new System.Drawing.Point(343, 351);
            this.btnRebuildCache.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnRebuildCache.Name = "btnRebuildCache";
            this.btnRebuildCache.Size = new System.Drawing.Size(146, 26);
            this.btnRebuildCache.TabIndex = 12;
            this.btnRebuildCache.Text = "アイコンキャッシュ再構築";
            this.btnRebuildCache.UseVisualStyleBackColor = true;
            this.btnRebuildCache.Click += new System.EventHandler(this.btnRebuildCache_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRefresh.Location = new System.Drawing.Point(495, 351);
            this.btnRefresh.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(103, 26);
            this.btnRefresh.TabIndex = 11;
            this.btnRefresh.Text = "表示更新";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnOpenBackup
            // 
            this.btnOpenBackup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOpenBackup.Location = new System.Drawing.Point(604, 351);
            this.btnOpenBackup.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnOpenBackup.Name = "btnOpenBackup";
            this.btnOpenBackup.Size = new System.Drawing.Size(129, 26);
            this.btnOpenBackup.TabIndex = 10;
            this.btnOpenBackup.Text = "バックアップを開く";
            this.btnOpenBackup.UseVisualStyleBackColor = true;
            this.btnOpenBackup.Click += new System.EventHandler(this.btnOpenBackup_Click);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(885, 351);
            this.btnClose.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(94, 26);
            this.btnClose.TabIndex = 9;
            this.btnClose.Text = "閉じる";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblSummary
            // 
            this.lblSummary.AutoSize = true;
            this.lblSummary.Location = new System.Drawing.Point(10, 30);
            this.lblSummary.Name = "lblSummary";
            this.lblSummary.Size = new System.Drawing.Size(53, 12);
            this.lblSummary.TabIndex = 16;
            this.lblSummary.Text = "検査数: 0";
            // 
            // lblGuide
            // 
            this.lblGuide.AutoSize = true;
            this.lblGuide.Location = new System.Drawing.Point(10, 10);
            this.lblGuide.Name = "lblGuide";
            this.lblGuide.Size = new System.Drawing.Size(753, 12);
            this.lblGuide.TabIndex = 17;
            this.lblGuide.Text = "デスクトップのショートカットを診断します。白いアイコンは対象行を選んで「選択を修復」。必要に応じてシ" +
    "ョートカット再構築やアイコンキャッシュ再構築を行います。";
            // 
            // txtLog
            // 
            this.txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLog.Location = new System.Drawing.Point(10, 429);
            this.txtLog.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(969, 124);
            this.txtLog.TabIndex = 8;
            this.txtLog.WordWrap = false;
            // 
            // lblLog
            // 
            this.lblLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblLog.AutoSize = true;
            this.lblLog.Location = new System.Drawing.Point(10, 413);
            this.lblLog.Name = "lblLog";
            this.lblLog.Size = new System.Drawing.Size(23, 12);
            this.lblLog.TabIndex = 0;
            this.lblLog.Text = "ログ";
            // 
            // chkSaveLog
            // 
            this.chkSaveLog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.chkSaveLog.AutoSize = true;
            this.chkSaveLog.Location = new System.Drawing.Point(900, 383);
            this.chkSaveLog.Name = "chkSaveLog";
            this.chkSaveLog.Size = new System.Drawing.Size(75, 16);
            this.chkSaveLog.TabIndex = 18;
            this.chkSaveLog.Text = "ログを保存";
            this.chkSaveLog.UseVisualStyleBackColor = true;
            this.chkSaveLog.CheckedChanged += new System.EventHandler(this.chkSaveLog_CheckedChanged);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(989, 561);
            this.Controls.Add(this.chkSaveLog);
            this.Controls.Add(this.lblLog);
            this.Controls.Add(this.txtLog);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnOpenBackup);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.btnRebuildCache);
            this.Controls.Add(this.btnRepairAll);
            this.Controls.Add(this.btnRepairSelected);
            this.Controls.Add(this.btnDiagnose);
            this.Controls.Add(this.lblSummary);
            this.Controls.Add(this.lblGuide);
            this.Controls.Add(this.dgvShortcuts);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.MinimumSize = new System.Drawing.Size(859, 527);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "デスクトップアイコン修復ツール";
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.dgvShortcuts)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Control fields set by InitializeComponent. The code above uses them by these names.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView dgvShortcuts;
        private System.Windows.Forms.DataGridViewTextBoxColumn colName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTarget;
        private System.Windows.Forms.DataGridViewTextBoxColumn colIcon;
        private System.Windows.Forms.DataGridViewTextBoxColumn colState;
        private System.Windows.Forms.DataGridViewTextBoxColumn colDetails;
        private System.Windows.Forms.Button btnDiagnose;
        private System.Windows.Forms.Button btnRepairSelected;
        private System.Windows.Forms.Button btnRepairAll;
        private System.Windows.Forms.Button btnRebuildCache;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnOpenBackup;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblSummary;
        private System.Windows.Forms.Label lblGuide;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Label lblLog;
        private System.Windows.Forms.CheckBox chkSaveLog;

        #region 自動更新

        /// <summary>
        /// Only the UI thread touches this flag. It stops a menu-triggered check from overlapping
        /// the startup check, or a second menu click.
        /// </summary>
        private bool _updateCheckRunning;

        /// <summary>
        /// When showResultWhenCurrent is false (the startup check), both the "already up to date"
        /// message and the message for a failed lookup are skipped. After an update has been
        /// offered, any exception, such as a failed download, shows the download-failure warning
        /// instead. Declining either question ends the check without further action.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool showResultWhenCurrent)
        {
            if (_updateCheckRunning)
            {
                return;
            }

            _updateCheckRunning = true;
            bool updateWasOffered = false;

            try
            {
                var latest = await UpdateChecker.GetLatestVersionAsync();
                var current = UpdateChecker.GetCurrentVersion();

                if (latest.Version > current)
                {
                    updateWasOffered = true;

                    var message =
                        "新バージョンがありました。" + Environment.NewLine +
                        Environment.NewLine +
                        "現在のバージョン：" + current + Environment.NewLine +
                        "新しいバージョン：" + latest.Version + Environment.NewLine +
                        Environment.NewLine +
                        "更新しますか？";

                    var answer = MessageBox.Show(
                        this,
                        message,
                        "更新のお知らせ",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1);

                    if (answer == DialogResult.Yes)
                    {
                        // The wait cursor is reset in finally, so it is cleared even when the
                        // download throws and control passes to the catch block.
                        UseWaitCursor = true;

                        string installerPath;
                        try
                        {
                            installerPath = await UpdateChecker.DownloadInstallerAsync(latest);
                        }
                        finally
                        {
                            UseWaitCursor = false;
                        }

                        var runNow = MessageBox.Show(
                            this,
                            "ダウンロードが完了しました。" + Environment.NewLine + Environment.NewLine +
                            "すぐ更新しますか？",
                            "更新の準備完了",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1);

                        if (runNow == DialogResult.Yes)
                        {
                            // The installer is arranged to start after this process exits, and
                            // then the application is closed. The return leaves the method, and
                            // the finally block still resets the flag.
                            UpdateChecker.StartInstallerAfterCurrentProcessExits(installerPath);
                            Application.Exit();
                            return;
                        }

                        MessageBox.Show(
                            this,
                            "インストーラーは次の場所に保存されています。" + Environment.NewLine +
                            installerPath,
                            "ダウンロード完了",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
                else if (showResultWhenCurrent)
                {
                    MessageBox.Show(
                        this,
                        "現在お使いのバージョンが最新版です。" + Environment.NewLine +
                        "バージョン：" + current,
                        "更新の確認",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception)
            {
                if (updateWasOffered)
                {
                    MessageBox.Show(
                        this,
                        "ダウンロードに失敗しました。" + Environment.NewLine +
                        "時間をおいてもう一度お試しください。",
                        "更新の確認",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else if (showResultWhenCurrent)
                {
                    MessageBox.Show(
                        this,
                        "更新情報を確認できませんでした。",
                        "更新の確認",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // The flag is cleared on every path, including exceptions and the exit path, so a
                // later check from the menu can run.
                _updateCheckRunning = false;
            }
        }

        #endregion
    }
}
