/*
 * Mirrors log lines into a UTF-8 text file with a byte order mark, flushing every write. Start
 * picks a writable folder, either logs beside the exe or under LocalAppData, then writes either a
 * header or a resume marker, and on the first start copies the log already on screen. WriteLine
 * appends only while started. Stop and Dispose close the writer but keep the path, so a later
 * Start appends to the same file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DesktopIconRepairTool
{
    /// <summary>
    /// 表示中ログをテキストファイルへリアルタイム保存する。UI操作には関与しないサービス。
    /// ログは exe と同じ場所の logs フォルダに保存する。
    /// 書き込み不可の場合は %LocalAppData%\DesktopIconRepairTool\logs に保存する。
    /// </summary>
    internal sealed class LogFileService : IDisposable
    {
        private StreamWriter _writer;
        private string _logFilePath;
        /// <summary>
        /// Ensures the screen snapshot is copied at most once per instance, even across Stop and
        /// Start cycles; it stays false if the first Start got only whitespace, so a later Start
        /// can still copy it.
        /// </summary>
        private bool _initialSnapshotWritten;

        /// <summary>ファイル出力が有効かどうかを返す。</summary>
        public bool IsEnabled => _writer != null;

        /// <summary>現在のログファイルのフルパスを返す。</summary>
        public string LogFilePath => _logFilePath ?? string.Empty;

        /// <summary>
        /// ファイルへのリアルタイム保存を開始する。
        /// すでに開始済みの場合は何もしない（既存ファイルへ追記を再開する）。
        /// </summary>
        /// <param name="currentScreenLog">現在画面に表示中のログ文字列。初回のみファイルへ書き込む。</param>
        public void Start(string currentScreenLog)
        {
            if (_writer != null) return;

            string dir = ResolveLogDirectory();
            Directory.CreateDirectory(dir);

            // The file name is fixed on the first Start and kept after Stop, so restarting appends
            // to that file even though the directory is resolved again.
            if (string.IsNullOrEmpty(_logFilePath))
            {
                _logFilePath = Path.Combine(dir, "DesktopIconRepairTool_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
            }

            // Checked before opening the writer, because opening in append mode creates the file.
            bool isNewFile = !File.Exists(_logFilePath);

            _writer = new StreamWriter(_logFilePath, append: true, new UTF8Encoding(true))
            {
                AutoFlush = true
            };

            if (isNewFile)
            {
                WriteRaw($"DesktopIconRepairTool Ver1.00 ({Application.ProductVersion})");
                WriteRaw($"実行日時: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                WriteRaw($"OS: {Environment.OSVersion.VersionString}");
                WriteRaw($"プロセス: {(Environment.Is64BitProcess ? "64bit" : "32bit")}");
                WriteRaw(new string('-', 72));
            }
            else
            {
                WriteRaw("");
                WriteRaw($"--- ログ保存を再開しました: {DateTime.Now:yyyy-MM-dd HH:mm:ss} ---");
            }

            // 保存開始時点で画面に表示済みのログを初回のみ書き込む
            if (!_initialSnapshotWritten && !string.IsNullOrWhiteSpace(currentScreenLog))
            {
                WriteRaw("[画面表示済みログ]");
                // CRLF and lone CR are turned into LF so that, for example, "a\r\nb\rc" yields a,
                // b and c; empty lines are dropped.
                foreach (string line in currentScreenLog.Replace("\r\n", "\n")
                                                         .Replace('\r', '\n')
                                                         .Split('\n'))
                {
                    if (!string.IsNullOrEmpty(line)) WriteRaw(line);
                }
                WriteRaw("[ここからリアルタイム記録]");
                _initialSnapshotWritten = true;
            }
        }

        /// <summary>1行をファイルへ追記する。</summary>
        public void WriteLine(string line)
        {
            if (_writer == null) return;
            _writer.WriteLine(line);
        }

        /// <summary>ファイルへの保存を停止してリソースを解放する。</summary>
        public void Stop()
        {
            if (_writer == null) return;
            _writer.Flush();
            _writer.Dispose();
            // Clearing the writer makes IsEnabled false and turns WriteLine into a no-op until
            // Start runs again.
            _writer = null;
        }

        /// <summary>
        /// exe と同じ場所の logs フォルダのパスを返す。
        /// 書き込み不可の場合は %LocalAppData%\DesktopIconRepairTool\logs を返す。
        /// </summary>
        private static string ResolveLogDirectory()
        {
            string exeDir = Path.Combine(Application.StartupPath, "logs");
            try
            {
                Directory.CreateDirectory(exeDir);
                // A probe file is written because creating an existing folder succeeds even
                // without write access; the random name avoids clashing with other files.
                string testFile = Path.Combine(exeDir, ".write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return exeDir;
            }
            catch
            {
                // Any exception during the probe lands here; this folder is created later by
                // Start, not here.
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localApp, "DesktopIconRepairTool", "logs");
            }
        }

        private void WriteRaw(string text)
        {
            _writer?.WriteLine(text);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
