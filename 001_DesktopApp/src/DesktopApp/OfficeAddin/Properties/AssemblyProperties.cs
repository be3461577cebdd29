namespace DesktopApp.OfficeAddin.Properties
{
    /// <summary>
    /// The add-in's identity as Office registers it.
    /// </summary>
    internal static class AssemblyProperties
    {
        internal const string ProgId = "GarnoRix.Addin";
        internal const string TaskPaneProgId = "GarnoRix.OfficeAddin.AppTaskPane";
    }
}
