/*
 * Shows the welcome view bound to its view model and closes with a true dialog result when OK is
 * pressed.
 */
using System.Windows;
using DraleRio.Agent.Services;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Views;

public partial class WelcomeWindow : Wpf.Ui.Controls.FluentWindow
{
    public WelcomeViewModel ViewModel { get; }

    public WelcomeWindow(WelcomeViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        DataContext = vm;
        ResizableWindow.Enable(this, 460);
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
