/*
 * Shows the About window over its view-model: the version, the signing service and the publisher.
 */
using System.Windows;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Views;

public partial class AboutWindow
{
    public AboutWindow(AboutViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
