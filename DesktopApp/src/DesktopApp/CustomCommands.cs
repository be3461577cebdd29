/*
 * Defines a routed UI command named Size with text "Size" and no default key gestures.
 */
namespace DesktopApp
{
    using System.Windows;
    using System.Windows.Input;

    public static class CustomCommands
    {
        public static readonly RoutedCommand SizeWindowCommand = new RoutedUICommand("Size", "Size", typeof(CustomCommands), new InputGestureCollection());
    }
}
