/*
 * Gives XAML its text from the Localizer. The indexer returns the text of a key in the current
 * language; when the language changes, the indexer is announced as changed, so every binding made
 * by {local:Loc key} reads its text again.
 */
using System.ComponentModel;
using System.Windows.Data;
using DraleRio.Core;

namespace DraleRio.Agent.Localization;

/// <summary>The binding source of localized text: <c>LocalizationSource.Instance["key"]</c>.</summary>
public sealed class LocalizationSource : INotifyPropertyChanged
{
    /// <summary>The one instance every binding shares.</summary>
    public static LocalizationSource Instance { get; } = new();

    private LocalizationSource()
        => Localizer.LanguageChanged += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The text of <paramref name="key"/> in the current language.</summary>
    public string this[string key] => Localizer.L(key);
}
