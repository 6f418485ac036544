/*
 * A window showing one text block; SetText runs on the UI thread, replaces all text and scrolls to
 * the end.
 */
using System.Windows;
using System.Windows.Input;

namespace MelreTor;

public partial class ConsoleWindow : Window
{
    public ConsoleWindow()
    {
        InitializeComponent();
    }

    public void SetText(string s)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Keyboard.ClearFocus();
            ConsoleTextBox.Text = s;
            ConsoleTextBox.ScrollToEnd();
        });
    }
}
