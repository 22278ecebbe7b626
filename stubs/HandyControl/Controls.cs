// Stand-in for the HandyControl package, which no package registry reachable here serves.
// It holds only the members the program calls and hands each on to WPF's own control; it
// brings none of the package's styles or themes.
using System.Windows;

namespace HandyControl.Controls
{
    public class Window : System.Windows.Window
    {
    }

    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
        }
    }
}
