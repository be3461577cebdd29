namespace DesktopApp.Common.Utils.RichEdit
{
    /// <summary>
    /// Window classes of the rich-edit controls that mail editors host text in.
    /// </summary>
    internal static class RichEditClassNames
    {
        internal const string RichEdit20W = "RichEdit20W";
        internal const string RichEdit50W = "RichEdit50W";
    }
}
