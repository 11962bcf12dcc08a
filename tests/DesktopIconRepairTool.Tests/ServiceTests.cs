/*
 * Checks the service classes directly against the real file system under LocalApplicationData and
 * the temp folder. IconCacheService, ShortcutService backups and checks, and LogFileService are
 * called through their public members. ShortcutService's private icon-location helpers are invoked
 * by reflection through ShortcutRule, with out parameters read back from the argument array. The
 * inline cases are worked inputs for the parsing and quoting rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

namespace DesktopIconRepairTool.Tests
{
    public class ServiceTests
    {
        private static readonly string LocalAppData =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // The icon-location rules are private to ShortcutService and no public path reaches them here.
        private static T ShortcutRule<T>(string name, params object[] args)
        {
            try
            {
                // Looks up a static non-public method by name; an overloaded name would make
                // GetMethod throw AmbiguousMatchException.
                return (T)typeof(ShortcutService).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper so Assert.Throws sees the helper's own exception
                // type, which the ArgumentException check relies on.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // Unreachable after Throw, but the method must still end in a return or throw.
                throw;
            }
        }

        [Fact]
        public void RebuildIconCache_DeletesExplorerAndOldStyleCaches()
        {
            string explorer = Path.Combine(LocalAppData, "Microsoft", "Windows", "Explorer");
            Directory.CreateDirectory(explorer);
            // Two Explorer iconcache files plus the old-style IconCache.db should go while
            // thumbcache_32.db stays, giving 3 deletions.
            File.WriteAllText(Path.Combine(explorer, "iconcache_32.db"), "x");
            File.WriteAllText(Path.Combine(explorer, "iconcache_idx.db"), "x");
            File.WriteAllText(Path.Combine(explorer, "thumbcache_32.db"), "x");
            File.WriteAllText(Path.Combine(LocalAppData, "IconCache.db"), "x");
            var log = new List<string>();

            // The callback receives every log message; one line starting with 削除: is expected per
            // deleted file.
            int deleted = new IconCacheService().RebuildIconCache(log.Add);

            Assert.Equal(3, deleted);
            Assert.Equal(new[] { "thumbcache_32.db" }, Directory.GetFiles(explorer).Select(Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(LocalAppData, "IconCache.db")));
            Assert.Equal(3, log.Count(l => l.StartsWith("削除: ")));
        }

        [Fact]
        public void BackupShortcut_CopiesTheLinkUnderBackupTimeAndSegment()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string shortcut = Path.Combine(folder, "tool.lnk");
            // Arbitrary bytes: the backup is checked as a byte-for-byte copy, not as a parsed
            // shortcut.
            File.WriteAllBytes(shortcut, new byte[] { 0x4C, 0, 0, 0, 1, 2, 3 });

            string copy = new ShortcutService().BackupShortcut(shortcut);

            // The copy is expected at Backup, then a folder of eight digits, underscore and six
            // digits, then a segment folder, then tool.lnk; walking up checks each level.
            string segmentDir = Path.GetDirectoryName(copy);
            string timeDir = Path.GetDirectoryName(segmentDir);
            Assert.Equal("tool.lnk", Path.GetFileName(copy));
            Assert.Contains(Path.GetFileName(segmentDir), new[] { "UserDesktop", "PublicDesktop" });
            Assert.Matches(@"^\d{8}_\d{6}$", Path.GetFileName(timeDir));
            Assert.Equal(Path.Combine(LocalAppData, "DesktopIconRepairTool", "Backup"), Path.GetDirectoryName(timeDir));
            Assert.Equal(File.ReadAllBytes(shortcut), File.ReadAllBytes(copy));
        }

        /// <summary>
        /// Worked cases: a quoted path keeps its inner comma and index 3; a blank path fails even
        /// with an index; a non-numeric tail stays part of the path with index 0; empty input fails
        /// with an empty path and 0.
        /// </summary>
        [Theory]
        [InlineData("\"C:\\a,b.dll\",3", true, "C:\\a,b.dll", 3)]
        [InlineData(" ,0", false, "", 0)]
        [InlineData("C:\\x.dll,abc", true, "C:\\x.dll,abc", 0)]
        [InlineData("", false, "", 0)]
        public void TryParseIconLocation_SplitsOnTheLastNumericComma(string location, bool ok, string path, int index)
        {
            // Out parameters come back through slots 1 and 2 of this array.
            var args = new object[] { location, null, null };
            bool result = ShortcutRule<bool>("TryParseIconLocation", args);

            Assert.Equal(ok, result);
            Assert.Equal(path, args[1]);
            Assert.Equal(index, args[2]);
        }

        [Fact]
        public void BuildAndNormalizeIconLocation_QuoteCommasAndRejectEmpty()
        {
            // A comma in the path forces quotes, quotes around a comma-free path are dropped, and
            // a blank path throws.
            Assert.Equal("\"C:\\a,b.dll\",2", ShortcutRule<string>("BuildIconLocation", "C:\\a,b.dll", 2));
            Assert.Equal("C:\\x.dll,0", ShortcutRule<string>("BuildIconLocation", "\"C:\\x.dll\"", 0));
            Assert.Throws<ArgumentException>(() => ShortcutRule<string>("BuildIconLocation", " ", 0));

            // The display form trims spaces and quotes around path and index, and a location with
            // no path becomes empty.
            Assert.Equal("C:\\x.dll,5", ShortcutRule<string>("NormalizeIconLocationForDisplay", " \"C:\\x.dll\" , 5"));
            Assert.Equal(string.Empty, ShortcutRule<string>("NormalizeIconLocationForDisplay", ",0"));
        }

        [Fact]
        public void IsToolGeneratedIconLocation_OnlyInsideTheToolsIconCache()
        {
            string tool = Path.Combine(LocalAppData, "DesktopIconRepairTool");

            // Only files inside the IconCache folder count: a sibling folder with a longer name
            // and the folder itself both fail, so a bare prefix test would not pass.
            Assert.True(ShortcutRule<bool>("IsToolGeneratedIconLocation", Path.Combine(tool, "IconCache", "a.ico") + ",0"));
            Assert.False(ShortcutRule<bool>("IsToolGeneratedIconLocation", Path.Combine(tool, "IconCache2", "a.ico") + ",0"));
            Assert.False(ShortcutRule<bool>("IsToolGeneratedIconLocation", Path.Combine(tool, "IconCache") + ",0"));
        }

        [Fact]
        public void CreateStableFileName_IsTheSameForTheSamePath()
        {
            string first = ShortcutRule<string>("CreateStableFileName", "C:\\Users\\a\\Desktop\\x.lnk");

            Assert.Matches("^[0-9A-F]{24}$", first);
            // Calling twice with the same path must give the same name, while a different file
            // name must change it.
            Assert.Equal(first, ShortcutRule<string>("CreateStableFileName", "C:\\Users\\a\\Desktop\\x.lnk"));
            Assert.NotEqual(first, ShortcutRule<string>("CreateStableFileName", "C:\\Users\\a\\Desktop\\y.lnk"));
        }

        [Fact]
        public void CanForceRepairAndVerifyRepair_NeedATargetAndExpectedIcon()
        {
            var service = new ShortcutService();
            // GetTempFileName creates the file, so target exists, while appending .missing gives a
            // path that does not.
            string target = Path.GetTempFileName();
            string detail;

            Assert.False(service.CanForceRepair(null));
            Assert.False(service.CanForceRepair(new ShortcutInfo { TargetPath = target + ".missing" }));
            Assert.True(service.CanForceRepair(new ShortcutInfo { TargetPath = target }));

            Assert.False(service.VerifyRepair(null, out detail));
            Assert.Equal("検証対象がありません。", detail);
            // An existing target alone is not enough to verify; expected icon information must be
            // set as well.
            Assert.False(service.VerifyRepair(new ShortcutInfo { TargetPath = target }, out detail));
            Assert.Equal("検証用アイコン情報がありません。", detail);
        }

        [Fact]
        public void LogFileService_RestartResumesTheSameFileWithoutRepeatingTheSnapshot()
        {
            using (var service = new LogFileService())
            {
                // The snapshot stands for the lines already on screen when saving starts.
                service.Start("[10:00:00] 一行目\r\n[10:00:01] 二行目");
                service.WriteLine("[10:00:02] 記録中");
                service.Stop();
                string path = service.LogFilePath;
                // A restart reuses the same file: the header stays single, this snapshot is not
                // written, and a resume marker is added instead.
                service.Start("[10:00:03] 再開時の画面");
                service.WriteLine("[10:00:04] 再開後");
                service.Stop();

                Assert.Equal(path, service.LogFilePath);
                string[] lines = File.ReadAllLines(path);
                Assert.Equal(1, lines.Count(l => l.StartsWith("DesktopIconRepairTool Ver1.00 (1.0.0.0)")));
                Assert.Equal(new[] { "[10:00:00] 一行目", "[10:00:01] 二行目" }, lines.Where(l => l.Contains("行目")));
                Assert.Contains(lines, l => l.StartsWith("--- ログ保存を再開しました: "));
                Assert.DoesNotContain(lines, l => l.Contains("再開時の画面"));
                Assert.Equal("[10:00:04] 再開後", lines.Last());
            }
        }
    }
}
