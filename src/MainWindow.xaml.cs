using System.Windows;

namespace Daremote.Client;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    // A second manual launch asks for the running window.
    public void ActivateFromExternalLaunch()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Show();
        Activate();
    }
}
