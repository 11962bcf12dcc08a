/*
 * Plain mutable record of one shortcut's diagnosis; no property is derived from another, so State,
 * StateText and CanRepair must be kept consistent by whatever fills them in.
 */
namespace DesktopIconRepairTool
{
    // ショートカット1件の診断結果。グリッドはプロパティ名でバインドする。
    public class ShortcutInfo
    {
        public string Name { get; set; }
        public string ShortcutPath { get; set; }
        public string TargetPath { get; set; }
        public string IconLocation { get; set; }
        public ShortcutState State { get; set; }
        public string StateText { get; set; }
        public string Details { get; set; }
        public bool CanRepair { get; set; }
        public bool HasExplicitIcon { get; set; }
        public bool ShortcutIconAvailable { get; set; }
        public bool TargetIconAvailable { get; set; }
        public string ExpectedIconFingerprint { get; set; }
        public string ExpectedIconLocation { get; set; }
        public string RepairReport { get; set; }
    }
}
