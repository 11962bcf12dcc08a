/*
 * Reads and rewrites Windows .lnk files through the shell link COM object, bound to IShellLinkW by
 * its interface GUID. RebuildShortcutWithIcon loads the existing link and copies its target ID
 * list and other settings into local buffers. It then releases that reader, fills a fresh link
 * with the copied values plus the new icon, and saves it over the same path. GetIconLocation only
 * loads and reads. Both get their objects from CreateShellLink and release them through
 * ShortcutService.ReleaseComObject in finally blocks, so a failure part way still frees them.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace DesktopIconRepairTool
{
    /// <summary>
    /// Windows のシェルリンク COM オブジェクト (CLSID_ShellLink) を IShellLinkW / IPersistFile で直接扱う。
    /// フォルダーやネットワーク上のリンク先を ID リストのまま保つため、WScript.Shell を通さずに使う。
    /// </summary>
    internal static class ShellLinkNative
    {
        /// <summary>
        /// Load mode that opens the .lnk for reading only.
        /// </summary>
        private const int STGM_READ = 0x00000000;
        /// <summary>
        /// Buffer capacities passed as the character count to each Get call: MAX_PATH for paths and
        /// the working folder, INFOTIPSIZE for arguments and description.
        /// </summary>
        private const int MAX_PATH = 260;
        private const int INFOTIPSIZE = 1024;

        private static readonly Guid CLSID_ShellLink = new Guid("00021401-0000-0000-C000-000000000046");

        /// <summary>
        /// COM calls go through the vtable by position, so these methods must stay in exactly this
        /// order; reordering or dropping one would call the wrong native method.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// 既存の .lnk を読み込み、リンク先 (ID リスト)・引数・作業フォルダー・説明・ホットキー・表示方法を
        /// 新しく作成したシェルリンクへ移し、新しいアイコン参照先を設定して同じパスへ保存し直す。
        /// </summary>
        public static void RebuildShortcutWithIcon(string shortcutPath, string iconPath, int iconIndex)
        {
            // All three start empty so the finally block can clean up whatever was created before
            // a failure.
            IShellLinkW source = null;
            IShellLinkW rebuilt = null;
            IntPtr idList = IntPtr.Zero;
            try
            {
                source = CreateShellLink();
                ((IPersistFile)source).Load(shortcutPath, STGM_READ);

                // The shell allocates this ID list and the caller owns it; it stays alive until
                // SetIDList below and is freed with FreeCoTaskMem in finally.
                source.GetIDList(out idList);
                // Each buffer's Capacity is handed over as the limit, so the native call writes no
                // more than that many characters.
                var arguments = new StringBuilder(INFOTIPSIZE);
                source.GetArguments(arguments, arguments.Capacity);
                var workingDirectory = new StringBuilder(MAX_PATH);
                source.GetWorkingDirectory(workingDirectory, workingDirectory.Capacity);
                var description = new StringBuilder(INFOTIPSIZE);
                source.GetDescription(description, description.Capacity);
                short hotkey;
                source.GetHotkey(out hotkey);
                int showCmd;
                source.GetShowCmd(out showCmd);

                // The source is released before the new link is saved over the same file.
                ShortcutService.ReleaseComObject(source);
                // Nulling it keeps the finally block from releasing the same object a second time.
                source = null;

                // Only the fields read above are carried over; anything else the old link held is
                // not copied into the new one.
                rebuilt = CreateShellLink();
                rebuilt.SetIDList(idList);
                rebuilt.SetArguments(arguments.ToString());
                rebuilt.SetWorkingDirectory(workingDirectory.ToString());
                rebuilt.SetDescription(description.ToString());
                rebuilt.SetHotkey(hotkey);
                rebuilt.SetShowCmd(showCmd);
                // The icon location is the only value that differs from the source; Save with true
                // makes the saved file the link's current file.
                rebuilt.SetIconLocation(iconPath, iconIndex);
                ((IPersistFile)rebuilt).Save(shortcutPath, true);
            }
            finally
            {
                // Runs whether or not Save succeeded; zero means GetIDList never ran or produced
                // nothing.
                if (idList != IntPtr.Zero) Marshal.FreeCoTaskMem(idList);
                // On success source is already null; it is only non-null here if loading or
                // reading threw before it was released.
                ShortcutService.ReleaseComObject(rebuilt);
                ShortcutService.ReleaseComObject(source);
            }
        }

        /// <summary>.lnk を読み取り専用で読み込み、保存されているアイコン参照先とインデックスを返す。</summary>
        public static void GetIconLocation(string shortcutPath, out string iconPath, out int iconIndex)
        {
            IShellLinkW link = null;
            try
            {
                link = CreateShellLink();
                ((IPersistFile)link).Load(shortcutPath, STGM_READ);
                var path = new StringBuilder(MAX_PATH);
                // The index comes back through the out parameter; if Load or this call throws, the
                // caller gets the exception instead of values.
                link.GetIconLocation(path, path.Capacity, out iconIndex);
                iconPath = path.ToString();
            }
            finally
            {
                ShortcutService.ReleaseComObject(link);
            }
        }

        private static IShellLinkW CreateShellLink()
        {
            // Throws if the CLSID cannot be resolved, since throwOnError is true; the cast asks
            // the object for IShellLinkW.
            return (IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellLink, true));
        }
    }
}
