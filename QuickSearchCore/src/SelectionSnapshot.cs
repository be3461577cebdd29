namespace QuickSearchCore
{
    public class SelectionSnapshot
    {
        public string Text { get; set; }

        public string Paragraph { get; set; }

        public bool ReadOnly { get; set; }

        /// <summary>
        /// -1 means the app gives no caret position.
        /// </summary>
        public int Pos { get; set; } = -1;  // can return -1 if not supported by app
    }
}
