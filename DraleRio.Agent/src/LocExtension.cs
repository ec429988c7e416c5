/*
 * The {local:Loc key} markup: a one-way binding to the key's text in LocalizationSource, so the
 * text follows a change of language while the window is open.
 */
using System.Windows.Data;
using System.Windows.Markup;
using DraleRio.Agent.Localization;

namespace DraleRio.Agent;

/// <summary>Markup extension that shows a localized text: <c>Text="{local:Loc button.cancel}"</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension()
    {
    }

    public LocExtension(string key) => Key = key;

    /// <summary>The Localizer key.</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]") { Source = LocalizationSource.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}
