/*
 * Finds .lnk files on the current user's desktop and the shared desktop, sorts each one into an
 * icon-health state, and rewrites its icon reference when asked. Diagnose and RepairIconLocation
 * both open the shortcut through the WScript.Shell COM object, read TargetPath and IconLocation,
 * and release both COM objects in a finally block. RepairIconLocation first copies the shortcut to
 * a timestamped backup. It then either rebuilds the link natively with the folder's shell icon, or
 * writes an .ico into a per-user cache and points IconLocation at it. It records
 * ExpectedIconLocation or ExpectedIconFingerprint on the same ShortcutInfo, and VerifyRepair reads
 * those values back, so verification depends on a repair having run on that object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DesktopIconRepairTool
{
    public sealed class ShortcutService
    {
        /// <summary>
        /// Desktop folders that don't exist are skipped and only their top level is searched. A
        /// path found twice is kept once, ignoring case, and results are sorted by file name in the
        /// current culture. The query is lazy: folders are listed only when the caller enumerates
        /// it, so IO exceptions surface then rather than at this call.
        /// </summary>
        public IEnumerable<string> GetDesktopShortcutPaths()
        {
            return new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            }
            .Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "*.lnk", SearchOption.TopDirectoryOnly))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => Path.GetFileName(p), StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Checks run in a fixed order and the first one that fails sets the state: missing target,
        /// missing explicit icon source, suspected generic icon, no icon from either side, and
        /// otherwise Normal. No exception escapes: UnauthorizedAccessException becomes AccessError,
        /// any other becomes ReadError, and the message goes into Details.
        /// </summary>
        public ShortcutInfo Diagnose(string shortcutPath)
        {
            // Starts as ReadError with CanRepair false, so any exit that doesn't overwrite these
            // fields reports a read failure that can't be repaired.
            var info = new ShortcutInfo
            {
                Name = Path.GetFileNameWithoutExtension(shortcutPath),
                ShortcutPath = shortcutPath,
                State = ShortcutState.ReadError,
                StateText = "読込エラー",
                Details = string.Empty,
                CanRepair = false
            };

            object shell = null;
            object link = null;
            try
            {
                // The ProgID is resolved at run time. A null result is turned into an exception,
                // which the general catch below reports as ReadError.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                    throw new InvalidOperationException("WScript.Shell を利用できません。");

                shell = Activator.CreateInstance(shellType);
                // CreateShortcut on an existing path loads that link's stored properties. Nothing
                // is written to disk here.
                link = ((dynamic)shell).CreateShortcut(shortcutPath);
                // Environment variables in the target are expanded before TargetExists, so the
                // existence test runs on a real path.
                string target = Environment.ExpandEnvironmentVariables((string)((dynamic)link).TargetPath ?? string.Empty);
                string iconLocation = (string)((dynamic)link).IconLocation ?? string.Empty;

                info.TargetPath = target;
                info.IconLocation = NormalizeIconLocationForDisplay(iconLocation);

                // Outside the catch blocks, this is the one state that keeps CanRepair false,
                // matching RepairIconLocation and CanForceRepair, which both refuse a target that
                // doesn't exist.
                if (!TargetExists(target))
                {
                    info.State = ShortcutState.TargetMissing;
                    info.StateText = "リンク先なし";
                    info.Details = "ショートカットのリンク先が見つかりません。";
                    info.CanRepair = false;
                    return info;
                }

                string explicitIconPath;
                int explicitIconIndex;
                // TryParseIconLocation returns false for empty text and for a bare index such as
                // ",0", so only a real path counts as an explicit icon.
                bool hasExplicitIcon = TryParseIconLocation(iconLocation, out explicitIconPath, out explicitIconIndex);
                info.HasExplicitIcon = hasExplicitIcon;

                if (hasExplicitIcon)
                {
                    explicitIconPath = Environment.ExpandEnvironmentVariables(explicitIconPath);
                    // Either a file or a folder counts as a present source. Only when neither
                    // exists is the shortcut flagged.
                    if (!File.Exists(explicitIconPath) && !Directory.Exists(explicitIconPath))
                    {
                        info.State = ShortcutState.IconSourceMissing;
                        info.StateText = "アイコン参照切れ";
                        info.Details = "明示されたアイコン参照先が存在しません: " + explicitIconPath;
                        info.CanRepair = true;
                        return info;
                    }
                }

                string linkFingerprint, linkText;
                // Fingerprints are taken for the shortcut, its target and the generic document
                // icon. They are compared below without regard to case.
                info.ShortcutIconAvailable = IconProbe.TryGetShellIconFingerprint(shortcutPath, out linkFingerprint, out linkText);
                string targetFingerprint, targetText;
                info.TargetIconAvailable = IconProbe.TryGetShellIconFingerprint(target, out targetFingerprint, out targetText);
                string genericFingerprint;
                bool hasGeneric = IconProbe.TryGetGenericDocumentFingerprint(out genericFingerprint);

                // ショートカットだけがWindows標準の汎用アイコンの場合は、
                // 見た目は正常扱いにせず、リンク先のShellアイコンで置き換え可能な異常として扱う。
                if (info.ShortcutIconAvailable && info.TargetIconAvailable && hasGeneric &&
                    string.Equals(linkFingerprint, genericFingerprint, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(targetFingerprint, genericFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    info.State = ShortcutState.GenericIconSuspected;
                    info.StateText = "白アイコン疑い";
                    info.Details = "ショートカットはWindowsの汎用白アイコンですが、リンク先からは別のアイコンを取得できます。";
                    info.CanRepair = true;
                    return info;
                }

                // This case needs both probes to fail. If only one side yields an icon, the code
                // falls through to Normal.
                if (!info.ShortcutIconAvailable && !info.TargetIconAvailable)
                {
                    info.State = ShortcutState.IconAcquireError;
                    info.StateText = "アイコン取得異常";
                    info.Details = "Shell がショートカット／リンク先のアイコンを取得できません。";
                    info.CanRepair = true;
                    return info;
                }

                // Normal still allows repair, so a healthy-looking shortcut can be rewritten on
                // demand. Details combines the explicit-icon flag with the text from both probes.
                info.State = ShortcutState.Normal;
                info.StateText = "正常";
                info.CanRepair = true;
                info.Details = (hasExplicitIcon ? "個別アイコン指定あり" : "個別アイコン指定なし（Shell自動取得）") +
                               " / ショートカット: " + linkText + " / リンク先: " + targetText;
                return info;
            }
            catch (UnauthorizedAccessException ex)
            {
                // An access error keeps the initial CanRepair value of false.
                info.State = ShortcutState.AccessError;
                info.StateText = "アクセス不可";
                info.Details = ex.Message;
                return info;
            }
            catch (Exception ex)
            {
                info.State = ShortcutState.ReadError;
                info.StateText = "読込エラー";
                info.Details = ex.Message;
                return info;
            }
            finally
            {
                // Running in finally frees the COM objects on every return and on every exception.
                // ReleaseComObject ignores null, so a failure before either object exists is
                // harmless.
                ReleaseComObject(link);
                ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// The folder name comes from local time to the second, so calls in the same second share a
        /// folder. File.Copy with overwrite true then replaces an earlier copy with the same file
        /// name. Exceptions from creating the folder or copying the file are not caught.
        /// </summary>
        public string BackupShortcut(string shortcutPath)
        {
            string backupRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesktopIconRepairTool",
                "Backup",
                DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(backupRoot);

            string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // This is a plain case-insensitive prefix test. Any path not under the shared desktop,
            // including a path from elsewhere, is filed under UserDesktop.
            string segment = shortcutPath.StartsWith(publicDesktop, StringComparison.OrdinalIgnoreCase)
                ? "PublicDesktop"
                : "UserDesktop";
            string backupDir = Path.Combine(backupRoot, segment);
            Directory.CreateDirectory(backupDir);

            string destination = Path.Combine(backupDir, Path.GetFileName(shortcutPath));
            File.Copy(shortcutPath, destination, true);
            return destination;
        }

        /// <summary>
        /// The steps run in order: target check, backup, then open and rewrite. A failed backup
        /// throws before the shortcut is touched, and a failed rewrite leaves the backup in place.
        /// Exceptions reach the caller; only the COM release is guaranteed. The report is joined
        /// with new lines, stored on info.RepairReport and returned.
        /// </summary>
        public string RepairIconLocation(ShortcutInfo info)
        {
            if (info == null) throw new ArgumentNullException("info");
            // This check uses the TargetPath saved by Diagnose. The link's own TargetPath is read
            // again further down and used from then on.
            if (!TargetExists(info.TargetPath))
                throw new InvalidOperationException("リンク先が存在しないため自動修復できません。");

            var report = new List<string>();
            report.Add("対象: " + info.Name);
            report.Add("リンク先: 正常 / " + info.TargetPath);

            string backup = BackupShortcut(info.ShortcutPath);
            report.Add("バックアップ: 成功 / " + backup);

            object shell = null;
            object link = null;
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                    throw new InvalidOperationException("WScript.Shell を利用できません。");

                shell = Activator.CreateInstance(shellType);
                link = ((dynamic)shell).CreateShortcut(info.ShortcutPath);
                string target = Environment.ExpandEnvironmentVariables((string)((dynamic)link).TargetPath ?? string.Empty);
                string currentIconLocation = (string)((dynamic)link).IconLocation ?? string.Empty;

                // A folder target is handled by rebuilding the link natively and then returning
                // early. Any other target continues to the .ico cache path below.
                if (Directory.Exists(target))
                {
                    string systemIconPath;
                    int systemIconIndex;
                    string folderIconDetail;
                    if (!IconProbe.TryGetIconLocation(target, out systemIconPath, out systemIconIndex, out folderIconDetail))
                        throw new InvalidOperationException("フォルダーのShellアイコン参照先を取得できませんでした。" + folderIconDetail);

                    string expectedFolderIconLocation = BuildIconLocation(systemIconPath, systemIconIndex);
                    report.Add(target.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase)
                        ? "修復方式: ネットワークフォルダーのWindows Shell標準アイコンを直接設定"
                        : "修復方式: フォルダーのWindows Shell標準アイコンを直接設定");
                    report.Add(folderIconDetail);
                    if (IsToolGeneratedIconLocation(currentIconLocation))
                        report.Add("旧修復データを解除: " + currentIconLocation);

                    // Both COM handles are released and set to null before the native rebuild
                    // rewrites the file, so the WScript objects are not in use during the rewrite.
                    // The nulls also make the finally block skip them instead of releasing them
                    // twice.
                    ReleaseComObject(link);
                    link = null;
                    ReleaseComObject(shell);
                    shell = null;

                    ShellLinkNative.RebuildShortcutWithIcon(info.ShortcutPath, systemIconPath, systemIconIndex);
                    string rebuiltIconPath;
                    int rebuiltIconIndex;
                    // The icon location is read back from the rewritten file. ExpectedIconLocation
                    // is built from the values actually stored, not the requested ones, and
                    // VerifyRepair compares against it.
                    ShellLinkNative.GetIconLocation(info.ShortcutPath, out rebuiltIconPath, out rebuiltIconIndex);

                    File.SetLastWriteTimeUtc(info.ShortcutPath, DateTime.UtcNow);
                    NativeMethods.NotifyPathUpdated(info.ShortcutPath);
                    NativeMethods.NotifyAssociationsChanged();
                    // The fingerprint is cleared because folder repairs are verified by comparing
                    // icon locations, not by fingerprint.
                    info.ExpectedIconFingerprint = string.Empty;
                    info.ExpectedIconLocation = BuildIconLocation(rebuiltIconPath, rebuiltIconIndex);
                    report.Add("ショートカット再構築: 成功 (新規 .lnk 再生成 / IShellLink/IPersistFile) / " + info.ExpectedIconLocation);
                    report.Add("保存後再読込確認: 成功");
                    report.Add("Shell更新通知: 成功");
                    info.RepairReport = string.Join(Environment.NewLine, report);
                    return info.RepairReport;
                }

                string cacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DesktopIconRepairTool",
                    "IconCache");
                Directory.CreateDirectory(cacheDir);
                // The cache file name is a hash of the shortcut path. Repeat repairs of one
                // shortcut overwrite the same .ico, while different shortcuts get different files.
                string iconPath = Path.Combine(cacheDir, CreateStableFileName(info.ShortcutPath) + ".ico");

                string nextFingerprint;
                string resultText;
                string sourcePath;
                int sourceIndex;
                // An existing icon is reused only if its location parses, its expanded path is a
                // file (a folder doesn't qualify here, unlike in Diagnose), and it isn't already a
                // cached .ico. This way a file made by an earlier repair is never read as the
                // source for its own replacement.
                bool useExplicitSource = TryParseIconLocation(currentIconLocation, out sourcePath, out sourceIndex) &&
                                         File.Exists(Environment.ExpandEnvironmentVariables(sourcePath)) &&
                                         !IsToolGeneratedIconLocation(currentIconLocation);
                bool ok = false;
                if (useExplicitSource)
                {
                    sourcePath = Environment.ExpandEnvironmentVariables(sourcePath);
                    ok = IconProbe.TrySaveIconResourceAsIco(sourcePath, sourceIndex, iconPath, out nextFingerprint, out resultText);
                    if (ok) report.Add("修復方式: 既存の個別アイコンをICO化して再設定");
                }
                else
                {
                    // Both out values are given definite values here. The fallback call below
                    // overwrites them.
                    nextFingerprint = string.Empty;
                    resultText = string.Empty;
                }

                // The fallback runs when no explicit source qualified or when converting that
                // source failed.
                if (!ok)
                {
                    ok = IconProbe.TrySaveShellIconAsIco(target, iconPath, out nextFingerprint, out resultText);
                    if (ok) report.Add("修復方式: リンク先のShellアイコンをICO化して再設定");
                }

                if (!ok)
                    throw new InvalidOperationException("修復用アイコンを作成できませんでした。" + resultText);

                // Next, IconLocation is set to the cached .ico at index 0 and saved through the
                // same WScript link object.
                report.Add(resultText);

                ((dynamic)link).IconLocation = BuildIconLocation(iconPath, 0);
                ((dynamic)link).Save();
                File.SetLastWriteTimeUtc(info.ShortcutPath, DateTime.UtcNow);
                NativeMethods.NotifyPathUpdated(info.ShortcutPath);
                NativeMethods.NotifyAssociationsChanged();

                // The fingerprint returned by the conversion is kept so VerifyRepair can compare
                // the displayed icon against it.
                info.ExpectedIconFingerprint = nextFingerprint;
                info.ExpectedIconLocation = BuildIconLocation(iconPath, 0);
                report.Add("ショートカット再構築: 成功 / " + info.ExpectedIconLocation);
                report.Add("Shell更新通知: 成功");
            }
            finally
            {
                ReleaseComObject(link);
                ReleaseComObject(shell);
            }

            // The .ico path builds its report here, after the COM objects have been released.
            info.RepairReport = string.Join(Environment.NewLine, report);
            return info.RepairReport;
        }

        /// <summary>
        /// There are two modes. For a folder target with an expected location, the icon location
        /// stored in the file is compared in normalized form: "C:\a,b\x.dll",3 and C:\a,b\x.dll,3
        /// both normalize to C:\a,b\x.dll,3 and match. Otherwise the shell icon fingerprint is
        /// compared with the one saved during repair.
        /// </summary>
        public bool VerifyRepair(ShortcutInfo info, out string detail)
        {
            detail = string.Empty;
            if (info == null)
            {
                detail = "検証対象がありません。";
                return false;
            }

            // The folder test runs at verification time. If the folder no longer exists, the code
            // falls through to the fingerprint check, and since folder repairs clear the
            // fingerprint, the result is false.
            if (Directory.Exists(info.TargetPath) && !string.IsNullOrWhiteSpace(info.ExpectedIconLocation))
            {
                try
                {
                    string actualPath;
                    int actualIndex;
                    ShellLinkNative.GetIconLocation(info.ShortcutPath, out actualPath, out actualIndex);
                    string actual = NormalizeIconLocationForDisplay(BuildIconLocation(actualPath, actualIndex));
                    string expected = NormalizeIconLocationForDisplay(info.ExpectedIconLocation);
                    if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        detail = "IShellLinkでWindows Shell標準アイコン参照先への再設定を確認しました。";
                        return true;
                    }

                    detail = "修復後のIconLocationが設定値と一致しません。実際: " + actual;
                    return false;
                }
                catch (Exception ex)
                {
                    detail = "修復後のIconLocation確認に失敗しました: " + ex.Message;
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(info.ExpectedIconFingerprint))
            {
                detail = "検証用アイコン情報がありません。";
                return false;
            }

            string fingerprint;
            string text;
            if (!IconProbe.TryGetShellIconFingerprint(info.ShortcutPath, out fingerprint, out text))
            {
                detail = "修復後のショートカットアイコンを取得できません。";
                return false;
            }

            // The generic-icon check only picks the message. The result is false either way.
            if (!string.Equals(fingerprint, info.ExpectedIconFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                string generic;
                bool genericMatch = IconProbe.TryGetGenericDocumentFingerprint(out generic) &&
                                    string.Equals(fingerprint, generic, StringComparison.OrdinalIgnoreCase);
                detail = genericMatch
                    ? "修復後もWindowsの汎用白アイコンが返っています。"
                    : "修復後の表示アイコンが設定したアイコンと一致しません。";
                return false;
            }

            detail = "修復後の表示アイコンを確認しました。";
            return true;
        }

        /// <summary>
        /// The path is expanded and made absolute, then tested against the cache root plus a
        /// trailing separator, so a sibling folder such as IconCache2 doesn't match. A path that
        /// GetFullPath rejects yields false.
        /// </summary>
        private static bool IsToolGeneratedIconLocation(string iconLocation)
        {
            if (string.IsNullOrWhiteSpace(iconLocation)) return false;
            string path;
            int index;
            if (!TryParseIconLocation(iconLocation, out path, out index)) return false;

            string iconCacheRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesktopIconRepairTool",
                "IconCache");

            try
            {
                path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
                string root = Path.GetFullPath(iconCacheRoot).TrimEnd(Path.DirectorySeparatorChar);
                string scope = root + Path.DirectorySeparatorChar;
                return path.StartsWith(scope, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This has the same precondition as RepairIconLocation. Null info or a missing target
        /// returns false.
        /// </summary>
        public bool CanForceRepair(ShortcutInfo info)
        {
            if (info == null || !TargetExists(info.TargetPath)) return false;
            return true;
        }

        /// <summary>
        /// Blank text returns false. Otherwise either an existing file or an existing folder
        /// counts.
        /// </summary>
        private static bool TargetExists(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return false;
            return File.Exists(target) || Directory.Exists(target);
        }

        /// <summary>
        /// Returns true only for an existing file whose lowercased extension is one of the five
        /// listed.
        /// </summary>
        private static bool CanUseTargetAsIcon(string target)
        {
            if (!File.Exists(target)) return false;
            string ext = Path.GetExtension(target).ToLowerInvariant();
            return ext == ".exe" || ext == ".dll" || ext == ".ico" || ext == ".cpl" || ext == ".scr";
        }

        /// <summary>
        /// The text is split at the last comma, and only when what follows is an integer. For
        /// example, "%SystemRoot%\x.dll, 2" gives %SystemRoot%\x.dll and index 2, without expanding
        /// the variable. C:\x.ico gives index 0. If the text after the comma isn't numeric, the
        /// whole string, comma included, becomes the path. A bare index such as ",5" leaves an
        /// empty path and returns false.
        /// </summary>
        private static bool TryParseIconLocation(string iconLocation, out string iconPath, out int iconIndex)
        {
            iconPath = string.Empty;
            iconIndex = 0;
            if (string.IsNullOrWhiteSpace(iconLocation)) return false;

            string raw = iconLocation.Trim();
            if (raw == ",0" || raw == ", 0") return false;

            int comma = raw.LastIndexOf(',');
            int parsed;
            if (comma >= 0 && int.TryParse(raw.Substring(comma + 1).Trim(), out parsed))
            {
                iconIndex = parsed;
                raw = raw.Substring(0, comma).Trim();
            }

            raw = raw.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(raw)) return false;
            iconPath = raw;
            return true;
        }

        /// <summary>
        /// Unparseable input becomes an empty string, so two blank locations compare as equal.
        /// </summary>
        private static string NormalizeIconLocationForDisplay(string iconLocation)
        {
            string path;
            int index;
            if (!TryParseIconLocation(iconLocation, out path, out index)) return string.Empty;
            return path + "," + index.ToString();
        }

        /// <summary>
        /// A path that contains a comma is wrapped in quotes, so the last-comma split in
        /// TryParseIconLocation still recovers it. For example, C:\a,b\x.ico with index 0 becomes
        /// "C:\a,b\x.ico",0. An empty path throws ArgumentException.
        /// </summary>
        private static string BuildIconLocation(string iconPath, int iconIndex)
        {
            string p = Environment.ExpandEnvironmentVariables(iconPath ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(p)) throw new ArgumentException("アイコン参照先が空です。", "iconPath");
            if (p.IndexOf(',') >= 0) p = "\"" + p + "\"";
            return p + "," + iconIndex.ToString();
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes gives 64 hex characters, and the first 24 are kept, which
        /// covers 12 bytes. BitConverter writes uppercase hex. The input is hashed as given, so
        /// paths that differ only in case get different names. Null is hashed as an empty string.
        /// </summary>
        private static string CreateStableFileName(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).Substring(0, 24);
            }
        }

        /// <summary>
        /// Objects that aren't COM objects are ignored, and errors during release are swallowed.
        /// FinalReleaseComObject drops every reference held by the wrapper, so callers must not use
        /// the object afterwards.
        /// </summary>
        internal static void ReleaseComObject(object obj)
        {
            if (obj == null) return;
            try
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(obj))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
            }
            catch { }
        }
    }
}
