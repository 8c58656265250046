/*
 * Hosts a search panel whose query, results, selection and folder/tag filters all live in the
 * SearchViewModel taken from DataContext. The panel reports only two outcomes: CloseRequested, and
 * OpenRequested with the chosen note and the current query. Keyboard handling is attached in
 * tunnel mode, so arrows, Enter and Escape reach the panel before its children handle them. The
 * folder and tag filter buttons get an "active" style class kept in step with the model's
 * PropertyChanged events.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Notas.Core;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop.Controls;

public partial class SearchView : UserControl
{
    public SearchView()
    {
        InitializeComponent();
        // Tunnel routing lets this handler see keys before the query text box or the results list
        // handles them.
        AddHandler(KeyDownEvent, KeyInvoked, RoutingStrategies.Tunnel);
    }

    public SearchViewModel Model => (SearchViewModel)DataContext!;
    public event System.Action? CloseRequested;

    public event System.Action<Note, string>? OpenRequested;

    public void FocusQuery()
    {
        QueryInput.Focus();
        QueryInput.SelectAll();
    }

    private SearchViewModel? observed;

    private void AttachModel(object? sender, System.EventArgs e)
    {
        // Unsubscribing the previous model first stops a replaced DataContext from still updating
        // the filter buttons.
        if (observed is not null) observed.PropertyChanged -= FiltersChanged;
        observed = DataContext as SearchViewModel;
        if (observed is not null)
        {
            observed.PropertyChanged += FiltersChanged;
            // An immediate call applies the new model's current filter state without waiting for a
            // property change.
            FiltersChanged(null, new System.ComponentModel.PropertyChangedEventArgs(null));
        }
    }

    private void QueryFocused(object? sender, GotFocusEventArgs e) => QueryFrame.Classes.Add("focused");

    private void QueryBlurred(object? sender, RoutedEventArgs e) => QueryFrame.Classes.Remove("focused");

    private void FiltersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change re-evaluates both classes, whichever property changed.
        if (observed is null) return;
        FolderFilter.Classes.Set("active", observed.FolderId is not null);
        TagFilter.Classes.Set("active", observed.Tag is not null);
    }

    private void Close(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void ClearQuery(object? sender, RoutedEventArgs e)
    {
        Model.Query = "";
        QueryInput.Focus();
    }

    private void ClearFilters(object? sender, RoutedEventArgs e) => Model.ClearFilters();

    private async void Retry(object? sender, RoutedEventArgs e) => await Model.SearchAsync(false);

    private async void LoadMore(object? sender, RoutedEventArgs e) => await Model.LoadMoreAsync();

    private void KeyInvoked(object? sender, KeyEventArgs e)
    {
        // Escape closes whatever has focus and whatever modifiers are held.
        if (e.Key == Key.Escape)
        {
            CloseRequested?.Invoke();
            e.Handled = true;
            return;
        }

        if (e.KeyModifiers != KeyModifiers.None || !(QueryInput.IsKeyboardFocusWithin || ResultsList.IsKeyboardFocusWithin)) return;
        if (e.Key is Key.Up or Key.Down)
        {
            // With no selection the index starts at -1, so Down selects item 0 and Up clamps -2 up
            // to 0. At the last item, Down stays there.
            var index = Model.Selected is null ? -1 : Model.Results.IndexOf(Model.Selected);
            if (Model.Results.Count > 0)
            {
                ResultsList.SelectedIndex = System.Math.Clamp(index + (e.Key == Key.Down ? 1 : -1), 0, Model.Results.Count - 1);
                // Model.Selected is read again after SelectedIndex changes, and only a non-null
                // selection is scrolled to.
                if (Model.Selected is { } selected) ResultsList.ScrollIntoView(selected);
            }

            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            OpenSelected(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void OpenSelected(object? sender, RoutedEventArgs e)
    {
        // While the model is busy, Enter, tap and the open button all do nothing.
        if (Model.Busy) return;
        if (Model.Selected is { } result) OpenRequested?.Invoke(result.Note, Model.Query);
    }

    private void OpenResult(object? sender, Avalonia.Input.TappedEventArgs e) => OpenSelected(sender, new RoutedEventArgs());

    /// <summary>
    /// A width under 850 gives the first column 320 units, and anything wider gives it 440. For
    /// example, 800 gives 320.
    /// </summary>
    private void ResizeLayout(object? sender, SizeChangedEventArgs e) => SearchColumns.ColumnDefinitions[0].Width = new GridLength(Bounds.Width < 850 ? 320 : 440);

    private void ChooseFolder(object? sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click so its check marks match the current filter. The
        // null-id entry clears the filter.
        var items = new List<MenuItem> { FolderItem("Todas as pastas", null) };
        items.AddRange(Model.Folders.OrderBy(folder => Model.FolderPath(folder.Id)).Select(folder => FolderItem(Model.FolderPath(folder.Id), folder.Id)));
        FolderFilter.ContextMenu = new ContextMenu { ItemsSource = items };
        FolderFilter.ContextMenu.Open(FolderFilter);
    }

    private void ChooseTag(object? sender, RoutedEventArgs e)
    {
        var items = new List<MenuItem> { TagItem("Todas as etiquetas", null) };
        items.AddRange(Model.Tags.Select(tag => TagItem("#" + tag, tag)));
        TagFilter.ContextMenu = new ContextMenu { ItemsSource = items };
        TagFilter.ContextMenu.Open(TagFilter);
    }

    private MenuItem FolderItem(string caption, string? id)
    {
        // A null id is checked when no folder filter is set.
        var item = new MenuItem { Header = caption, ToggleType = MenuItemToggleType.CheckBox, IsChecked = Model.FolderId == id };
        item.Click += (_, _) => Model.FolderId = id;
        return item;
    }

    private MenuItem TagItem(string caption, string? tag)
    {
        var item = new MenuItem { Header = caption, ToggleType = MenuItemToggleType.CheckBox, IsChecked = Model.Tag == tag };
        item.Click += (_, _) => Model.Tag = tag;
        return item;
    }
}
