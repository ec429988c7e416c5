/*
 * Asks, the first time the main window is closed, whether closing should keep the agent in the
 * notification area or exit it. Result is the choice, null when the window was closed without one.
 */
using System.Windows;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Views;

public partial class CloseBehaviorWindow
{
    public CloseBehaviorWindow() => InitializeComponent();

    /// <summary>The chosen close action; null when closed without a choice.</summary>
    public CloseAction? Result { get; private set; }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => Choose(CloseAction.MinimizeToTray);

    private void ExitButton_Click(object sender, RoutedEventArgs e) => Choose(CloseAction.Exit);

    private void Choose(CloseAction action)
    {
        Result = action;
        Close();
    }
}
