/*
 * Contravariant write-only property: callers can assign a value but never read it.
 */
namespace DesktopApp.OfficeAddin
{
    public interface ISettableProperty<in T>
    {
        void Set(T value);
    }
}
