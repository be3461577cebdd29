namespace DesktopApp.Common.Utils.RichEdit
{
    /// <summary>
    /// Holds the namespace that the add-in imports.
    /// </summary>
    internal static class RichEditClassNames
    {
    }
}
