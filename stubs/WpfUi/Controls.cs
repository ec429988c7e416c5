/*
 * Stand-in for the WPF-UI control library: its controls as plain WPF classes. Each adds only the
 * members that the agent's views set (a button's appearance, a password box's password and change
 * event, a title bar's title, an info bar's message, a symbol icon's symbol), and shows them with
 * WPF's own controls and the theme's resource keys.
 */
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using WpfControls = System.Windows.Controls;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>The look of a button.</summary>
public enum ControlAppearance
{
    Secondary,
    Primary,
    Caution,
}

/// <summary>The backdrop material behind a window.</summary>
public enum WindowBackdropType
{
    None,
}

/// <summary>A window with the app's theme: the application background and primary text colour.</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow), new PropertyMetadata(WindowBackdropType.None));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }
}

/// <summary>A themed message window.</summary>
public class MessageBox : FluentWindow
{
}

/// <summary>A button whose appearance picks its colours from the theme.</summary>
public class Button : WpfControls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance()));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void ApplyAppearance()
    {
        switch (Appearance)
        {
            case ControlAppearance.Primary:
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                Foreground = Brushes.White;
                break;
            case ControlAppearance.Caution:
                SetResourceReference(BackgroundProperty, "SystemFillColorCautionBrush");
                Foreground = Brushes.Black;
                break;
            default:
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
                break;
        }
    }
}

/// <summary>A button that looks like a link.</summary>
public class HyperlinkButton : Button
{
    public HyperlinkButton()
    {
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Cursor = System.Windows.Input.Cursors.Hand;
        SetResourceReference(ForegroundProperty, "AccentFillColorDefaultBrush");
    }
}

/// <summary>A text box.</summary>
public class TextBox : WpfControls.TextBox
{
}

/// <summary>
/// A password box. WPF's own is sealed, so this one wraps it and passes its password and its
/// change event through.
/// </summary>
public class PasswordBox : WpfControls.UserControl
{
    private readonly WpfControls.PasswordBox _inner = new();

    public PasswordBox()
    {
        Content = _inner;
        _inner.PasswordChanged += (_, e) => PasswordChanged?.Invoke(this, e);
        GotKeyboardFocus += (_, e) => { if (e.NewFocus == this) _inner.Focus(); };
        Focusable = true;
    }

    /// <summary>Raised when the password changes.</summary>
    public event RoutedEventHandler? PasswordChanged;

    public string Password
    {
        get => _inner.Password;
        set => _inner.Password = value;
    }
}

/// <summary>A progress indicator (shown as a bar).</summary>
public class ProgressRing : WpfControls.ProgressBar
{
}

/// <summary>A window's title line.</summary>
public class TitleBar : WpfControls.ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("", (d, e) => ((TitleBar)d).Content = e.NewValue));

    public TitleBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
        FontWeight = FontWeights.SemiBold;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}

/// <summary>A bar that shows a message on a caution background.</summary>
public class InfoBar : WpfControls.ContentControl
{
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(InfoBar),
        new PropertyMetadata("", (d, e) => ((InfoBar)d).Content = new WpfControls.TextBlock { Text = (string)e.NewValue, TextWrapping = TextWrapping.Wrap }));

    public InfoBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
        SetResourceReference(BackgroundProperty, "SystemFillColorCautionBackgroundBrush");
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}

/// <summary>The base of icons: an element with a foreground.</summary>
public abstract class IconElement : WpfControls.ContentControl
{
}

/// <summary>The symbols that the agent shows, as Segoe Fluent Icons / MDL2 Assets code points.</summary>
public enum SymbolRegular
{
    Info24 = 0xE946,
    Warning24 = 0xE7BA,
    DismissCircle24 = 0xEA39,
    QuestionCircle24 = 0xE9CE,
    CheckmarkCircle24 = 0xE930,
}

/// <summary>An icon drawn from the system's icon font.</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.Info24, (d, e) => ((SymbolIcon)d).Render()));

    public SymbolIcon() => Render();

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private void Render() => Content = new WpfControls.TextBlock
    {
        Text = char.ConvertFromUtf32((int)Symbol),
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = 24,
    };
}
