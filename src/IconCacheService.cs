/*
 * Repairs and inspects Windows shell icons. IconCacheService kills every explorer process, runs
 * ie4uinit.exe, deletes the icon cache databases under LocalAppData, restarts Explorer and
 * broadcasts a shell change notice; its lighter refresh methods only send the notice. IconProbe
 * gets an icon handle from SHGetFileInfo or ExtractIconEx, clones it into a managed Icon, hashes
 * or saves it, and destroys the native handle in finally. NativeMethods wraps SHChangeNotify for
 * the notices.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace DesktopIconRepairTool
{
    public sealed class IconCacheService
    {
        /// <summary>
        /// Order matters: Explorer is stopped before the cache files are deleted and restarted only
        /// afterwards. Returns how many files were actually deleted, e.g. three matches with one
        /// locked gives 2. log must be non-null. Kill, delete and ie4uinit errors are logged and
        /// swallowed, but a failure to start explorer.exe propagates to the caller.
        /// </summary>
        public int RebuildIconCache(Action<string> log)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var explorerCacheFolder = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");

            log("Explorer を終了します。");
            // A process that cannot be killed is logged and skipped. WaitForExit caps each wait at
            // 5 s and its result is ignored, so the loop never blocks longer than that per
            // process.
            foreach (var process in Process.GetProcessesByName("explorer"))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    log("Explorer終了: " + ex.Message);
                }
            }

            Thread.Sleep(1200);
            RunIe4uinit("-ClearIconCache", log);

            var deleted = 0;

            if (Directory.Exists(explorerCacheFolder))
            {
                // Matches names starting with iconcache and ending in .db; each file is deleted on
                // its own, so one locked file logs a failure without stopping the rest.
                foreach (var file in Directory.GetFiles(explorerCacheFolder, "iconcache*.db"))
                {
                    try
                    {
                        File.Delete(file);
                        deleted++;
                        log("削除: " + file);
                    }
                    catch (Exception ex)
                    {
                        log("削除失敗: " + file + " / " + ex.Message);
                    }
                }
            }

            var oldStyleIconCache = Path.Combine(localAppData, "IconCache.db");
            if (File.Exists(oldStyleIconCache))
            {
                try
                {
                    File.Delete(oldStyleIconCache);
                    deleted++;
                    log("削除: " + oldStyleIconCache);
                }
                catch (Exception ex)
                {
                    log("削除失敗: " + oldStyleIconCache + " / " + ex.Message);
                }
            }

            RunIe4uinit("-show", log);

            log("Explorer を再起動します。");
            // Starting Explorer sits outside any try, so unlike the steps above a failure here
            // throws to the caller.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true
            });

            // The notice goes out after a fixed 0.8 s pause; nothing checks that Explorer is
            // running by then.
            Thread.Sleep(800);
            RefreshShell();

            return deleted;
        }

        /// <summary>
        /// Returns silently if System32\ie4uinit.exe is absent. Otherwise runs it hidden and waits
        /// up to 5 s; a timeout is not detected and still logs the completion line. Any exception
        /// is logged and swallowed, so callers cannot tell whether it ran.
        /// </summary>
        private static void RunIe4uinit(string argument, Action<string> log)
        {
            try
            {
                var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                var ie4uinit = Path.Combine(windowsFolder, "System32", "ie4uinit.exe");
                if (!File.Exists(ie4uinit))
                {
                    return;
                }

                var startInfo = new ProcessStartInfo(ie4uinit, argument)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    process?.WaitForExit(5000);
                }

                log("ie4uinit.exe " + argument + " を実行しました。");
            }
            catch (Exception ex)
            {
                log("アイコン更新処理: " + ex.Message);
            }
        }

        /// <summary>
        /// Skips the kill and delete steps of RebuildIconCache. A null log is replaced by a no-op,
        /// whereas RebuildIconCache calls its log directly.
        /// </summary>
        public void RefreshVisibleIcons(Action<string> log)
        {
            RunIe4uinit("-show", log ?? (_ => { }));
            RefreshShell();
        }

        /// <summary>
        /// A blank path skips the per-item update notice, but the global association notice is sent
        /// either way.
        /// </summary>
        public void RefreshShortcut(string shortcutPath)
        {
            if (!string.IsNullOrWhiteSpace(shortcutPath))
            {
                NativeMethods.NotifyPathUpdated(shortcutPath);
            }
            RefreshShell();
        }

        /// <summary>
        /// Broadcasts an association-changed event with no items, prompting the shell to refresh
        /// icons globally; same call as NativeMethods.NotifyAssociationsChanged.
        /// </summary>
        public void RefreshShell()
        {
            NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Fingerprints are uppercase hex SHA-256 of the icon's PNG rendering. The Try methods report
    /// expected failures through a false result and detail text; the two fingerprint methods that
    /// read shell icons let hashing exceptions propagate.
    /// </summary>
    internal static class IconProbe
    {
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;
        private const uint SHGFI_ICONLOCATION = 0x000001000;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// Must match the native SHFILEINFOW layout: field order and the 260- and 80-character
        /// inline buffers fix the size passed as cbFileInfo. With SHGFI_ICONLOCATION, szDisplayName
        /// holds the icon file and iIcon its index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(
            string pszPath,
            uint dwFileAttributes,
            out SHFILEINFO psfi,
            uint cbFileInfo,
            uint uFlags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(
            string szFileName,
            int nIconIndex,
            IntPtr[] phiconLarge,
            IntPtr[] phiconSmall,
            uint nIcons);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static bool TryShellIcon(string path, out string detail)
        {
            string fingerprint;
            return TryGetShellIconFingerprint(path, out fingerprint, out detail);
        }

        /// <summary>
        /// Validates that path is an existing file or folder, asks the shell for the icon it would
        /// display, hashes a clone and destroys the native handle in finally. Returns true only for
        /// a non-blank fingerprint; exceptions from hashing propagate after the handle is freed.
        /// </summary>
        public static bool TryGetShellIconFingerprint(string path, out string fingerprint, out string detail)
        {
            fingerprint = string.Empty;
            detail = string.Empty;

            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                detail = "対象が存在しません。";
                return false;
            }

            SHFILEINFO info;
            var result = SHGetFileInfo(
                path,
                0,
                out info,
                (uint)Marshal.SizeOf(typeof(SHFILEINFO)),
                SHGFI_ICON);

            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                detail = "Windows Shell からアイコンを取得できませんでした。";
                return false;
            }

            try
            {
                // Icon.FromHandle does not own the handle, so a clone is taken that stays valid
                // after DestroyIcon runs in finally.
                using (var shellIcon = (Icon)Icon.FromHandle(info.hIcon).Clone())
                {
                    fingerprint = ComputeFingerprint(shellIcon);
                    detail = "Windows Shell からアイコンを取得できました。";
                    return !string.IsNullOrWhiteSpace(fingerprint);
                }
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }

        /// <summary>
        /// No file with this name need exist: SHGFI_USEFILEATTRIBUTES with FILE_ATTRIBUTE_NORMAL
        /// makes the shell choose the icon from the name and attributes alone, here the made-up
        /// extension. The result is a baseline fingerprint to compare others against.
        /// </summary>
        public static bool TryGetGenericDocumentFingerprint(out string fingerprint)
        {
            fingerprint = string.Empty;

            SHFILEINFO info;
            var result = SHGetFileInfo(
                "DesktopIconRepairTool.__unknown_extension__",
                FILE_ATTRIBUTE_NORMAL,
                out info,
                (uint)Marshal.SizeOf(typeof(SHFILEINFO)),
                SHGFI_ICON | SHGFI_USEFILEATTRIBUTES);

            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                using (var icon = (Icon)Icon.FromHandle(info.hIcon).Clone())
                {
                    fingerprint = ComputeFingerprint(icon);
                    return !string.IsNullOrWhiteSpace(fingerprint);
                }
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }

        /// <summary>
        /// Same lookup as TryGetShellIconFingerprint, then saves the clone to outputPath, creating
        /// its folder and overwriting any file there. Returns true once written, even if the
        /// fingerprint is blank. Every exception, including the one CreateDirectory throws when
        /// outputPath has no directory part, ends up in detail.
        /// </summary>
        public static bool TrySaveShellIconAsIco(string path, string outputPath, out string fingerprint, out string detail)
        {
            fingerprint = string.Empty;
            detail = string.Empty;

            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                detail = "対象が存在しません。";
                return false;
            }

            SHFILEINFO info;
            var result = SHGetFileInfo(
                path,
                0,
                out info,
                (uint)Marshal.SizeOf(typeof(SHFILEINFO)),
                SHGFI_ICON);

            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                detail = "Windows Shell からアイコンを取得できませんでした。";
                return false;
            }

            try
            {
                using (var shellIcon = (Icon)Icon.FromHandle(info.hIcon).Clone())
                {
                    fingerprint = ComputeFingerprint(shellIcon);
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        shellIcon.Save(stream);
                    }

                    detail = "Windows Shell の実アイコンを ICO として保存しました。";
                    return true;
                }
            }
            catch (Exception ex)
            {
                detail = "ICO保存エラー: " + ex.Message;
                return false;
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }

        /// <summary>
        /// Reads the icon stored in a file's resources at iconIndex rather than the one the shell
        /// computes. ExtractIconEx treats a negative index as a resource ID. Unlike the shell
        /// variant, cloning or hashing errors are caught into detail.
        /// </summary>
        public static bool TryGetIconResourceFingerprint(string iconPath, int iconIndex, out string fingerprint, out string detail)
        {
            fingerprint = string.Empty;
            detail = string.Empty;

            if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            {
                detail = "アイコン参照先が存在しません。";
                return false;
            }

            var icons = new IntPtr[1];
            var count = ExtractIconEx(iconPath, iconIndex, icons, null, 1);
            if (count == 0 || icons[0] == IntPtr.Zero)
            {
                detail = "指定されたアイコンリソースを抽出できませんでした。";
                return false;
            }

            try
            {
                using (var icon = (Icon)Icon.FromHandle(icons[0]).Clone())
                {
                    fingerprint = ComputeFingerprint(icon);
                    detail = "指定されたアイコンリソースを取得できました。";
                    return !string.IsNullOrWhiteSpace(fingerprint);
                }
            }
            catch (Exception ex)
            {
                detail = "アイコン取得エラー: " + ex.Message;
                return false;
            }
            finally
            {
                DestroyIcon(icons[0]);
            }
        }

        /// <summary>
        /// Resource counterpart of TrySaveShellIconAsIco, with extraction as in
        /// TryGetIconResourceFingerprint.
        /// </summary>
        public static bool TrySaveIconResourceAsIco(string iconPath, int iconIndex, string outputPath, out string fingerprint, out string detail)
        {
            fingerprint = string.Empty;
            detail = string.Empty;

            if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            {
                detail = "アイコン参照先が存在しません。";
                return false;
            }

            var icons = new IntPtr[1];
            var count = ExtractIconEx(iconPath, iconIndex, icons, null, 1);
            if (count == 0 || icons[0] == IntPtr.Zero)
            {
                detail = "指定されたアイコンリソースを抽出できませんでした。";
                return false;
            }

            try
            {
                using (var icon = (Icon)Icon.FromHandle(icons[0]).Clone())
                {
                    fingerprint = ComputeFingerprint(icon);
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        icon.Save(stream);
                    }

                    detail = "指定アイコンを ICO として保存しました。";
                    return true;
                }
            }
            catch (Exception ex)
            {
                detail = "ICO保存エラー: " + ex.Message;
                return false;
            }
            finally
            {
                DestroyIcon(icons[0]);
            }
        }

        /// <summary>
        /// Asks the shell where an item's icon comes from rather than for the image, so no handle
        /// is created or freed. The location is trimmed, unquoted and environment-expanded. For
        /// example, "%SystemRoot%\system32\shell32.dll" with index 3 becomes
        /// C:\Windows\system32\shell32.dll and 3 where SystemRoot is C:\Windows. The out values are
        /// set before the existence check, so they are filled even when it fails.
        /// </summary>
        public static bool TryGetIconLocation(string path, out string iconPath, out int iconIndex, out string detail)
        {
            iconPath = string.Empty;
            iconIndex = 0;
            detail = string.Empty;

            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                detail = "対象が存在しません。";
                return false;
            }

            SHFILEINFO info;
            var result = SHGetFileInfo(
                path,
                0,
                out info,
                (uint)Marshal.SizeOf(typeof(SHFILEINFO)),
                SHGFI_ICONLOCATION);

            if (result == IntPtr.Zero || string.IsNullOrWhiteSpace(info.szDisplayName))
            {
                detail = "Windows Shell からアイコン参照先を取得できませんでした。";
                return false;
            }

            iconPath = Environment.ExpandEnvironmentVariables(info.szDisplayName.Trim().Trim('"'));
            iconIndex = info.iIcon;
            if (!File.Exists(iconPath) && !Directory.Exists(iconPath))
            {
                detail = "Shell が返したアイコン参照先が存在しません: " + iconPath;
                return false;
            }

            detail = "Shellアイコン参照先: " + iconPath + "," + iconIndex;
            return true;
        }

        /// <summary>
        /// Encodes the icon's bitmap as PNG and hashes those bytes; BitConverter gives "0A-1B-..."
        /// and the dashes are removed, leaving 64 hex characters. The same image at another size,
        /// or encoded differently, yields a different value.
        /// </summary>
        private static string ComputeFingerprint(Icon icon)
        {
            using (var bitmap = icon.ToBitmap())
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(ms.ToArray());
                    return BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }
        }
    }

    internal static class NativeMethods
    {
        public const uint SHCNE_UPDATEITEM = 0x00002000;
        public const uint SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0x00000000;
        public const uint SHCNF_PATHW = 0x00000005;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// SHCNF_PATHW tells the shell that dwItem1 points to a UTF-16 path, so the string is
        /// copied to unmanaged memory first. It is freed in finally, and the zero check skips
        /// freeing if allocation failed.
        /// </summary>
        public static void NotifyPathUpdated(string path)
        {
            IntPtr pathPointer = IntPtr.Zero;
            try
            {
                pathPointer = Marshal.StringToHGlobalUni(path);
                SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, pathPointer, IntPtr.Zero);
            }
            finally
            {
                if (pathPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pathPointer);
                }
            }
        }

        public static void NotifyAssociationsChanged()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
