/*
 * Shows credentials in a modal dialog and reports the outcome through Selected, WantsOtherAccount
 * and DialogResult. The constructor fills the list at once from the given items. If a refresh
 * delegate is given, it runs after the window loads and replaces the list with fresh items,
 * keeping the user's selection when that credential id is still present. ShowItems marks the item
 * whose id matches the current id and decides which row starts selected.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DraleRio.Agent.Services;
using DraleRio.Core.UI;
namespace DraleRio.Agent.Views;

/// <summary>
/// Credential picker: every held credential, the current one highlighted,
/// the list refreshed in the background.
/// </summary>
public partial class RestCredentialPickerWindow
{
    /// <summary>
    /// Bound to the ListBox once in the constructor; each refresh clears and refills this same
    /// collection, so the binding never has to be reset.
    /// </summary>
    private readonly ObservableCollection<RestCredentialItem> _items = new();
    private readonly string? _currentCredentialId;

    /// <summary>
    /// Set only by Confirm, just before DialogResult becomes true; it stays null after cancel or
    /// the other-account button.
    /// </summary>
    public RestCredentialItem? Selected { get; private set; }
    /// <summary>
    /// DialogResult is false both here and on cancel, so callers must read this flag to tell the
    /// two apart.
    /// </summary>
    public bool WantsOtherAccount { get; private set; }

    public RestCredentialPickerWindow(
        IReadOnlyList<RestCredentialItem> items,
        string? currentCredentialId = null,
        bool allowOtherAccount = false,
        Func<Task<IReadOnlyList<RestCredentialItem>>?>? refresh = null)
    {
        InitializeComponent();
        ResizableWindow.Enable(this, minWidth: 400);
        _currentCredentialId = currentCredentialId;
        CredList.ItemsSource = _items;
        OtherAccountButton.Visibility = allowOtherAccount ? Visibility.Visible : Visibility.Collapsed;

        ShowItems(items, keepSelectionOf: null);

        if (refresh != null)
        {
            // Waiting for Loaded means the dialog is already showing the initial list while the
            // refresh runs.
            Loaded += async (_, _) => await RefreshAsync(refresh);
        }
    }

    private async Task RefreshAsync(Func<Task<IReadOnlyList<RestCredentialItem>>?> refresh)
    {
        RefreshProgress.Visibility = Visibility.Visible;
        try
        {
            var fresh = await refresh();
            // A null result means there is nothing new, and IsVisible is false once the dialog has
            // closed; in either case the list is left as it is.
            if (fresh != null && IsVisible)
            {
                ShowItems(fresh, keepSelectionOf: (CredList.SelectedItem as RestCredentialItem)?.CredentialId);
            }
        }
        catch
        {
            // Best effort — keep whatever is shown.
        }
        finally
        {
            RefreshProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowItems(IReadOnlyList<RestCredentialItem> items, string? keepSelectionOf)
    {
        _items.Clear();
        foreach (var item in items)
        {
            // Marking is redone on every fill, so a refreshed list is marked against the same
            // current id.
            item.IsCurrent = item.CredentialId == _currentCredentialId;
            _items.Add(item);
        }

        // Selection order is the previously selected credential, then the current one, then the
        // first row. For example, if the kept id is missing and the current item sits at index 2,
        // index becomes 2; if neither is found, index is -1 and Math.Max turns it into 0.
        var index = keepSelectionOf == null
            ? -1
            : _items.ToList().FindIndex(i => i.CredentialId == keepSelectionOf);
        if (index < 0)
        {
            index = _items.ToList().FindIndex(i => i.IsCurrent); // preselect the current
        }

        // An empty list gets no selection, so Confirm does nothing until items appear.
        if (_items.Count > 0)
        {
            CredList.SelectedIndex = Math.Max(index, 0);
        }
    }

    private void Confirm()
    {
        // With nothing selected the dialog stays open.
        if (CredList.SelectedItem is not RestCredentialItem item)
        {
            return;
        }

        Selected = item;
        DialogResult = true;
        Close();
    }

    private void UseButton_Click(object sender, RoutedEventArgs e) => Confirm();

    private void CredList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (CredList.SelectedItem is RestCredentialItem)
        {
            Confirm();
        }
    }

    private void OtherAccountButton_Click(object sender, RoutedEventArgs e)
    {
        WantsOtherAccount = true;
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
