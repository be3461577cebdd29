namespace DesktopApp.OfficeAddin.Properties
{
}
