/*
 * Builds and shows the themed message dialog through two static entry points. Confirm returns
 * whether the primary button was pressed, and Show presents a single acknowledgement button. Both
 * construct the window, set its width, buttons and icon, then let Place decide ownership before
 * the modal ShowDialog call. Confirmed stays false unless the primary button is clicked, so
 * closing the window any other way counts as declining.
 */
using System.Windows;
using DraleRio.Agent.Services;
using DraleRio.Core;
using Wpf.Ui.Controls;

namespace DraleRio.Agent.Views;

/// <summary>
/// Themed, self-windowed replacement for <see cref="System.Windows.MessageBox"/>:
/// FluentWindow chrome so it matches the rest of the app.
/// </summary>
public partial class MessageDialog
{
    public enum Kind { Information, Warning, Error, Question, Success }

    /// <summary>
    /// Defaults to false, and only PrimaryButton_Click sets it true.
    /// </summary>
    public bool Confirmed { get; private set; }

    private MessageDialog(string heading, string body, Kind kind)
    {
        InitializeComponent();
        Heading.Text = heading;
        Body.Text = body;
        ApplyIcon(kind);
    }

    private void ApplyIcon(Kind kind)
    {
        // Information and any unlisted kind fall through to the info glyph with the attention
        // brush, the same brush that Question uses.
        var (glyph, brush) = kind switch
        {
            Kind.Warning => (SymbolRegular.Warning24, "SystemFillColorCautionBrush"),
            Kind.Error => (SymbolRegular.DismissCircle24, "SystemFillColorCriticalBrush"),
            Kind.Question => (SymbolRegular.QuestionCircle24, "SystemFillColorAttentionBrush"),
            Kind.Success => (SymbolRegular.CheckmarkCircle24, "SystemFillColorSuccessBrush"),
            _ => (SymbolRegular.Info24, "SystemFillColorAttentionBrush"),
        };
        IconGlyph.Symbol = glyph;
        // A resource reference rather than a fixed brush, so the icon follows theme changes while
        // the dialog is open.
        IconGlyph.SetResourceReference(IconElement.ForegroundProperty, brush);
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    /// <summary>Confirmation dialog: secondary cancel button, <paramref name="primaryAsDefault"/> sets the Enter action.</summary>
    public static bool Confirm(
        Window? owner,
        string heading,
        string body,
        string confirmText,
        Kind kind = Kind.Warning,
        ControlAppearance confirmAppearance = ControlAppearance.Caution,
        string? cancelText = null,
        bool primaryAsDefault = false,
        double width = 380)
    {
        var dialog = new MessageDialog(heading, body, kind) { Width = width };
        ResizableWindow.Enable(dialog, width);
        dialog.PrimaryButton.Content = confirmText;
        dialog.PrimaryButton.Appearance = confirmAppearance;
        dialog.SecondaryButton.Content = cancelText ?? Localizer.L("button.cancel");
        // Exactly one button is default. Unless primaryAsDefault is set, Enter cancels, so a stray
        // keypress does not confirm; Escape always cancels through IsCancel.
        dialog.PrimaryButton.IsDefault = primaryAsDefault;
        dialog.SecondaryButton.IsDefault = !primaryAsDefault;
        dialog.SecondaryButton.IsCancel = true;
        dialog.Place(owner);
        dialog.ShowDialog();
        return dialog.Confirmed;
    }

    /// <summary>Single-button dialog. Centered on <paramref name="owner"/> when provided, topmost with its own taskbar entry otherwise.</summary>
    public static void Show(
        Window? owner,
        string heading,
        string body,
        Kind kind = Kind.Error,
        string? closeText = null,
        double width = 420)
    {
        var dialog = new MessageDialog(heading, body, kind) { Width = width };
        ResizableWindow.Enable(dialog, width);
        dialog.SecondaryButton.Visibility = Visibility.Collapsed;
        dialog.PrimaryButton.Content = closeText ?? Localizer.L("button.ok");
        dialog.PrimaryButton.Appearance = ControlAppearance.Primary;
        // The single button is both default and cancel, so Enter and Escape both dismiss the
        // dialog.
        dialog.PrimaryButton.IsDefault = true;
        dialog.PrimaryButton.IsCancel = true;
        dialog.Place(owner);
        dialog.ShowDialog();
    }

    private void Place(Window? owner)
    {
        // With no owner the dialog has nothing to centre over, so it gets its own taskbar entry
        // and stays topmost to remain visible.
        if (owner is not null)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            ShowInTaskbar = true;
            Topmost = true;
        }
    }
}
