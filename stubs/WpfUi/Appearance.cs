/*
 * Stand-in for the WPF-UI control library: the theme. ApplySystemTheme reads Windows' own light or
 * dark app setting and puts that theme's brushes into the application's resources under the keys
 * the agent's views read, with styles that give WPF's own check boxes, lists and menu headers those
 * brushes; the accent manager puts the accent colours (and lighter and darker steps of the system
 * accent) there too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Wpf.Ui.Appearance;

/// <summary>The application's colour theme.</summary>
public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
}

/// <summary>Applies the light or dark theme that Windows is set to.</summary>
public static class ApplicationThemeManager
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static ApplicationTheme _applied = ApplicationTheme.Unknown;

    /// <summary>Applies the system's theme; with <paramref name="updateAccent"/> also the system's accent colour.</summary>
    public static void ApplySystemTheme(bool updateAccent)
    {
        _applied = SystemTheme();
        bool dark = _applied == ApplicationTheme.Dark;
        var resources = Application.Current?.Resources;
        if (resources is null) return;

        Brush(resources, "ApplicationBackgroundBrush", dark ? 0xFF202020u : 0xFFF3F3F3u);
        Brush(resources, "TextFillColorPrimaryBrush", dark ? 0xFFFFFFFFu : 0xE4000000u);
        Brush(resources, "TextFillColorSecondaryBrush", dark ? 0xC5FFFFFFu : 0x9E000000u);
        Brush(resources, "CardBackgroundFillColorDefaultBrush", dark ? 0x0DFFFFFFu : 0xB3FFFFFFu);
        Brush(resources, "ControlFillColorTertiaryBrush", dark ? 0x08FFFFFFu : 0x4DF9F9F9u);
        Brush(resources, "SystemFillColorAttentionBrush", dark ? 0xFF60CDFFu : 0xFF005FB8u);
        Brush(resources, "SystemFillColorSuccessBrush", dark ? 0xFF6CCB5Fu : 0xFF0F7B0Fu);
        Brush(resources, "SystemFillColorCautionBrush", dark ? 0xFFFCE100u : 0xFF9D5D00u);
        Brush(resources, "SystemFillColorCriticalBrush", dark ? 0xFFFF99A4u : 0xFFC42B1Cu);
        Brush(resources, "SystemFillColorCautionBackgroundBrush", dark ? 0xFF433519u : 0xFFFFF4CEu);

        // WPF's own controls draw their text in the system colours and a list on fixed white,
        // whatever the theme; these styles give the ones the views use the theme's brushes. A
        // sub-menu keeps WPF's light popup and the system's menu text; only a menu bar's header
        // takes the theme's text colour.
        resources[typeof(CheckBox)] = Themed(typeof(CheckBox), (Control.ForegroundProperty, "TextFillColorPrimaryBrush"));
        resources[typeof(ListBox)] = Themed(typeof(ListBox), (Control.ForegroundProperty, "TextFillColorPrimaryBrush"),
            (Control.BackgroundProperty, "CardBackgroundFillColorDefaultBrush"));
        var menuItem = Themed(typeof(MenuItem), (Control.ForegroundProperty, SystemColors.MenuTextBrushKey));
        menuItem.Triggers.Add(new Trigger
        {
            Property = MenuItem.RoleProperty,
            Value = MenuItemRole.TopLevelHeader,
            Setters = { new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")) },
        });
        resources[typeof(MenuItem)] = menuItem;

        if (updateAccent)
        {
            var accent = SystemParameters.WindowGlassColor;
            ApplicationAccentColorManager.Apply(accent, accent, accent, accent);
        }
    }

    /// <summary>The theme last applied, or Windows' own setting when none was.</summary>
    public static ApplicationTheme GetAppTheme() => _applied != ApplicationTheme.Unknown ? _applied : SystemTheme();

    /// <summary>Windows' "app mode": AppsUseLightTheme = 0 means dark.</summary>
    private static ApplicationTheme SystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? ApplicationTheme.Dark : ApplicationTheme.Light;
        }
        catch (Exception)
        {
            return ApplicationTheme.Light;
        }
    }

    /// <summary>A style for <paramref name="type"/> whose properties take the brushes under the given resource keys.</summary>
    private static Style Themed(Type type, params (DependencyProperty Property, object Key)[] brushes)
    {
        var style = new Style(type);
        foreach (var (property, key) in brushes)
            style.Setters.Add(new Setter(property, new DynamicResourceExtension(key)));
        return style;
    }

    private static void Brush(ResourceDictionary resources, string key, uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        resources[key] = brush;
    }
}

/// <summary>Puts the accent colours into the application's resources.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>Applies the system accent and the primary, secondary and tertiary accents.</summary>
    public static void Apply(Color systemAccent, Color primaryAccent, Color secondaryAccent, Color tertiaryAccent)
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return;

        resources["SystemAccentColor"] = systemAccent;
        resources["SystemAccentColorPrimary"] = primaryAccent;
        resources["SystemAccentColorSecondary"] = secondaryAccent;
        resources["SystemAccentColorTertiary"] = tertiaryAccent;
        for (int step = 1; step <= 3; step++)
        {
            resources["SystemAccentColorLight" + step] = Mix(systemAccent, Colors.White, 0.2 * step);
            resources["SystemAccentColorDark" + step] = Mix(systemAccent, Colors.Black, 0.2 * step);
        }
        var brush = new SolidColorBrush(primaryAccent);
        brush.Freeze();
        resources["AccentFillColorDefaultBrush"] = brush;
    }

    /// <summary>The colour <paramref name="amount"/> of the way from <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static Color Mix(Color from, Color to, double amount)
    {
        byte Step(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return Color.FromArgb(from.A, Step(from.R, to.R), Step(from.G, to.G), Step(from.B, to.B));
    }
}
