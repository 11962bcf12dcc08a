/*
 * Tests UpdateChecker against a local HTTP server. UpdateServer listens on the prefix in
 * DESKTOPICONREPAIRTOOL_UPDATE_URI and answers each request by file name from an in-memory table
 * that each test replaces through Serve. The checker fetches DesktopIconRepairTool_update.txt to
 * learn the latest version and installer name, then downloads that installer into the profile's
 * Downloads folder. One server instance is shared by the whole class through the xUnit fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The main window's silent update check at start and these tests share the update folder that
// test.sh names, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopIconRepairTool.Tests
{
    // Serves the files of DESKTOPICONREPAIRTOOL_UPDATE_URI on 127.0.0.1 while a test runs.
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        public UpdateServer()
        {
            _listener.Prefixes.Add(Environment.GetEnvironmentVariable("DESKTOPICONREPAIRTOOL_UPDATE_URI"));
            _listener.Start();
            // The request loop runs in the background until Dispose closes the listener, which
            // makes GetContextAsync throw and the loop return.
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                byte[] body;
                lock (_files)
                {
                    // Only the last path segment is matched, so any folder in the URL is ignored;
                    // an unknown name gets 404 with an empty body.
                    if (!_files.TryGetValue(Path.GetFileName(context.Request.Url.AbsolutePath), out body))
                        context.Response.StatusCode = 404;
                }
                // The body is written outside the lock so a slow response does not hold up Serve.
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Serve(string information, string installerName = null, byte[] installer = null)
        {
            lock (_files)
            {
                // Clearing drops the previous test's files, so a name served earlier now returns
                // 404.
                _files.Clear();
                _files["DesktopIconRepairTool_update.txt"] = Encoding.UTF8.GetBytes(information);
                // Without an installer only the information file exists, which is enough for tests
                // that stop after parsing.
                if (installerName != null) _files[installerName] = installer;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class UpdateCheckerTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer _server;
        private readonly string _downloads =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public UpdateCheckerTests(UpdateServer server)
        {
            _server = server;
            // Created here because the download writes into this folder.
            Directory.CreateDirectory(_downloads);
        }

        [Fact]
        public async Task LatestVersion_ThenDownload_SavesTheServedInstaller()
        {
            var installer = Encoding.ASCII.GetBytes("installer bytes");
            // Information format: the version on the first line, the installer name on the next.
            _server.Serve("1.0.1.0\r\nDesktopIconRepairToolSetup.exe\r\n", "DesktopIconRepairToolSetup.exe", installer);

            var latest = await UpdateChecker.GetLatestVersionAsync();
            string saved = await UpdateChecker.DownloadInstallerAsync(latest);

            Assert.Equal(new Version(1, 0, 1, 0), latest.Version);
            Assert.Equal("DesktopIconRepairToolSetup.exe", latest.InstallerFileName);
            Assert.Equal(Path.Combine(_downloads, "DesktopIconRepairToolSetup.exe"), saved);
            Assert.Equal(installer, File.ReadAllBytes(saved));
        }

        /// <summary>
        /// Blank lines and lines starting with # are skipped, and a path in the name keeps only its
        /// last segment; the download URI is that name resolved against the base URI.
        /// </summary>
        [Theory]
        [InlineData("# comment\n\n   \n2.3.4.5\n# another\n\nSetup.exe\n", "2.3.4.5", "Setup.exe")]
        [InlineData("2.0.0.0\nsub/dir/Setup.exe", "2.0.0.0", "Setup.exe")]
        public async Task ParseUpdateInformation_SkipsCommentsAndKeepsOnlyTheFileName(string information, string version, string name)
        {
            _server.Serve(information);

            var latest = await UpdateChecker.GetLatestVersionAsync();

            Assert.Equal(Version.Parse(version), latest.Version);
            Assert.Equal(name, latest.InstallerFileName);
            Assert.Equal(new Uri(new Uri(Environment.GetEnvironmentVariable("DESKTOPICONREPAIRTOOL_UPDATE_URI")), name), latest.DownloadUri);
        }

        /// <summary>
        /// Each is refused: a three-part version, a non-.exe installer, and a file with no
        /// installer line.
        /// </summary>
        [Theory]
        [InlineData("1.0.1\nSetup.exe")]
        [InlineData("1.0.1.0\nSetup.msi")]
        [InlineData("# only a comment\n1.0.1.0\n")]
        public async Task ParseUpdateInformation_RefusesShortVersionsAndMissingOrNonExeNames(string information)
        {
            _server.Serve(information);

            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.GetLatestVersionAsync());
        }

        [Fact]
        public async Task EmptyDownload_ThrowsAndLeavesNoPartialFile()
        {
            // Zero bytes are served, so the download must fail rather than save an empty
            // installer.
            _server.Serve("1.0.1.0\nEmptySetup.exe", "EmptySetup.exe", new byte[0]);
            var latest = await UpdateChecker.GetLatestVersionAsync();

            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateChecker.DownloadInstallerAsync(latest));

            // Neither the .download name nor the final installer name may be left in Downloads
            // after the failure.
            Assert.False(File.Exists(Path.Combine(_downloads, "EmptySetup.exe.download")));
            Assert.False(File.Exists(Path.Combine(_downloads, "EmptySetup.exe")));
        }
    }
}
