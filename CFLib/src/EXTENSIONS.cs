namespace CFLib
{
    public static class EXTENSIONS
    {
        // メディア選択ダイアログで選べる画像（ResizeImageで読み込める形式）
        public const string FILTER = "*.jpg;*.jpeg;*.png;*.bmp;*.gif";
    }
}
