/*
 * Fetches update information and installs a newer build. GetLatestVersionAsync reads a text file
 * from the update folder URI, and ParseUpdateInformation turns its first two meaningful lines into
 * a version and an installer name, with the download URI rebuilt from the same folder.
 * DownloadInstallerAsync saves that installer through a temporary file, and
 * StartInstallerAfterCurrentProcessExits hands it to a batch script that waits for this process to
 * end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace DesktopIconRepairTool
{
    internal sealed class UpdateInformation
    {
        public Version Version { get; set; }
        public string InstallerFileName { get; set; }
        public Uri DownloadUri { get; set; }
    }

    /// <summary>
    /// The base URI is read from the environment once, on first use of the type; an override that
    /// is not an absolute URI makes that first use throw.
    /// </summary>
    internal static class UpdateChecker
    {
        /// <summary>
        /// Relative resolution keeps the base's last segment only if it ends in a slash: a base
        /// path /files/ gives /files/DesktopIconRepairTool_update.txt, while /files gives
        /// /DesktopIconRepairTool_update.txt.
        /// </summary>
        internal static string UpdateInformationUrl =>
            new Uri(FilesBaseUri, "DesktopIconRepairTool_update.txt").AbsoluteUri;

        // The update files folder; DESKTOPICONREPAIRTOOL_UPDATE_URI replaces it when set.
        private static readonly Uri FilesBaseUri = new Uri(
            Environment.GetEnvironmentVariable("DESKTOPICONREPAIRTOOL_UPDATE_URI") ?? "https://updates.example/files/",
            UriKind.Absolute);

        public static Version GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version
                ?? new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Network errors, non-success status, the 5 s timeout and parse errors all surface as
        /// exceptions from the task; null is never returned.
        /// </summary>
        public static async Task<UpdateInformation> GetLatestVersionAsync()
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(5);
                client.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "DesktopIconRepairTool/" + GetCurrentVersion());

                var text = await client.GetStringAsync(UpdateInformationUrl);
                return ParseUpdateInformation(text);
            }
        }

        private static UpdateInformation ParseUpdateInformation(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidDataException("更新情報ファイルが空です。");

            // Blank lines are ignored, and lines starting with # are treated as comments.
            var lines = text.Replace("\r", string.Empty).Split('\n');
            string versionText = null;
            string fileName = null;

            foreach (var rawLine in lines)
            {
                var line = (rawLine ?? string.Empty).Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (versionText == null)
                {
                    versionText = line;
                    continue;
                }

                fileName = line;
                break;
            }

            Version version;
            if (!Version.TryParse(versionText, out version))
                throw new InvalidDataException("更新情報のバージョン形式が正しくありません。");
            if (version.Build < 0 || version.Revision < 0)
                throw new InvalidDataException("バージョンは x.x.x.x の4桁で指定してください。");

            if (string.IsNullOrWhiteSpace(fileName))
                throw new InvalidDataException("更新情報にインストーラー名がありません。");

            // Only the file name is accepted from the update file, never a host
            // or arbitrary path. This keeps the download destination fixed.
            fileName = Path.GetFileName(fileName.Trim());
            // For example "sub/Setup.exe" becomes "Setup.exe"; the .exe test ignores case.
            if (string.IsNullOrWhiteSpace(fileName) ||
                !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("インストーラー名が正しくありません。");

            // EscapeDataString percent-encodes the name, so "My Setup.exe" is requested as
            // My%20Setup.exe under the base folder.
            return new UpdateInformation
            {
                Version = version,
                InstallerFileName = fileName,
                DownloadUri = new Uri(FilesBaseUri, Uri.EscapeDataString(fileName))
            };
        }

        /// <summary>
        /// Saves to the profile's Downloads folder, or the temp folder if that is missing. Data
        /// goes to name.download first and replaces any existing installer only when non-empty; on
        /// any failure the partial file is removed and the exception rethrown.
        /// </summary>
        public static async Task<string> DownloadInstallerAsync(UpdateInformation information)
        {
            if (information == null || information.DownloadUri == null)
                throw new ArgumentNullException(nameof(information));

            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");
            if (!Directory.Exists(downloads))
                downloads = Path.GetTempPath();

            var destinationPath = Path.Combine(downloads, information.InstallerFileName);
            var temporaryPath = destinationPath + ".download";

            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);

            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(10);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(
                        "DesktopIconRepairTool/" + GetCurrentVersion());

                    // ResponseHeadersRead streams the body to disk instead of buffering it all in
                    // memory.
                    using (var response = await client.GetAsync(
                        information.DownloadUri,
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(
                            temporaryPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            81920,
                            true))
                        {
                            await input.CopyToAsync(output);
                        }
                    }
                }

                if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
                    throw new InvalidDataException("ダウンロードしたインストーラーが空です。");

                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                File.Move(temporaryPath, destinationPath);
                return destinationPath;
            }
            catch
            {
                if (File.Exists(temporaryPath))
                {
                    try { File.Delete(temporaryPath); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// The script polls tasklist once a second for this process's PID, starts the installer
        /// once the PID is gone, then deletes itself through %~f0. This method returns immediately,
        /// so the installer starts only after the caller's process exits.
        /// </summary>
        public static void StartInstallerAfterCurrentProcessExits(string installerPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                throw new FileNotFoundException("インストーラーが見つかりません。", installerPath);

            var currentProcessId = Process.GetCurrentProcess().Id;
            var scriptPath = Path.Combine(
                Path.GetTempPath(),
                "DesktopIconRepairTool_Update_" + Guid.NewGuid().ToString("N") + ".cmd");

            // Percent signs are doubled so the batch script keeps them literally.
            // The installer path comes from a fixed domain and a validated file name.
            var safePath = installerPath.Replace("%", "%%");
            var script =
                "@echo off\r\n" +
                ":wait\r\n" +
                "tasklist /FI \"PID eq " + currentProcessId + "\" 2>NUL | find \"" + currentProcessId + "\" >NUL\r\n" +
                "if not errorlevel 1 (\r\n" +
                "  timeout /t 1 /nobreak >NUL\r\n" +
                "  goto wait\r\n" +
                ")\r\n" +
                "start \"\" \"" + safePath + "\"\r\n" +
                "del \"%~f0\"\r\n";

            File.WriteAllText(scriptPath, script, Encoding.Default);
            // UseShellExecute runs the .cmd through its file association, and the hidden window
            // keeps the polling loop out of sight.
            Process.Start(new ProcessStartInfo
            {
                FileName = scriptPath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

    }
}
