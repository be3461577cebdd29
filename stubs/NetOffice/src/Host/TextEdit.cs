namespace NetOffice.Host
{
    /// <summary>
    /// Where a range's ends go when [start, end) of its text is replaced by text of the given
    /// length: after the edit they move by the change; a start inside it goes to where the new text
    /// starts, an end inside it to where the new text ends; an end where text is inserted stays.
    /// </summary>
    internal static class TextEdit
    {
        internal static int MoveStart(int p, int start, int end, int delta) => p < start ? p : p >= end ? p + delta : start;

        internal static int MoveEnd(int p, int start, int end, int length, int delta) => p <= start ? p : p >= end ? p + delta : start + length;
    }
}
