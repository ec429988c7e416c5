/*
 * Shows the terms dialog, with the heading and intro text depending on whether this is an update.
 * Accepted becomes true only through the accept button, and declining or closing the window leaves
 * it false.
 */
using System.Windows;
using DraleRio.Agent.Services;
using DraleRio.Core;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Views;

public partial class TermsWindow
{
    public bool Accepted { get; private set; }

    public TermsWindow(bool isUpdate)
    {
        InitializeComponent();

        HeadingText.Text = Localizer.L(isUpdate ? "terms.updatedHeading" : "terms.heading");
        IntroText.Text = Localizer.L(isUpdate ? "terms.updatedIntro" : "terms.intro");
        VersionText.Text = Localizer.L("terms.version", TermsOfService.CurrentVersion);

        ResizableWindow.Enable(this, minWidth: 460);
        MinHeight = 400;
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    private void DeclineButton_Click(object sender, RoutedEventArgs e) => Close();
}
