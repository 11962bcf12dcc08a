namespace DesktopIconRepairTool
{
    // ショートカット1件の状態種別
    /// <summary>
    /// The comments give the icon symptom each state leads to.
    /// </summary>
    public enum ShortcutState
    {
        Normal,              // 問題なし
        TargetMissing,       // リンク先実体なし（赤丸化）
        IconSourceMissing,   // アイコン指定ファイルなし（白紙化）
        IconAcquireError,    // アイコン取得エラー（白紙化）
        /// <summary>
        /// This state is only listed as a warning.
        /// </summary>
        GenericIconSuspected,// 汎用アイコン疑い（要注意リストのみ）
        AccessError,         // アクセス許可エラー
        ReadError            // 読取エラー
    }
}
