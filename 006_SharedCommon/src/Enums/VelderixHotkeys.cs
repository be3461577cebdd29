namespace Shared.Common.Enums
{
    /// <summary>
    /// Identifiers for the app's configurable shortcuts.
    /// </summary>
    public enum VelderixHotkeys
    {
        hkTranslate,
        hkReplace,
        hkTab1,
        hkTab2,
        hkTab3,
        hkCopy,
        hkOpenMainApp,
        hkRephrase,
        hkEsc
    }
}
