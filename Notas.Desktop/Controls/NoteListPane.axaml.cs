/*
 * Shows the note list, passes toolbar clicks and list selection to the host as events, and sets
 * its toolbar and empty-state panel from the MainViewModel in DataContext. Tag choice and filter
 * clearing change the view model directly, then call ApplyFilter and UpdateEmpty so the empty
 * panel matches the new list. SetNarrow and UpdateEmpty both set CollapseButton visibility, and
 * UpdateEmpty reads LibraryButton's visibility, so SetNarrow must run first for the narrow state
 * to count.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop.Controls;

public partial class NoteListPane : UserControl
{
    public event EventHandler<RoutedEventArgs>? SortRequested;
    public event EventHandler<RoutedEventArgs>? CardsRequested;
    public event EventHandler<RoutedEventArgs>? NewRequested;
    public event EventHandler<RoutedEventArgs>? CollapseRequested;
    public event EventHandler<RoutedEventArgs>? LibraryRequested;
    public event EventHandler<RoutedEventArgs>? EmptyTrashRequested;
    public event EventHandler<SelectionChangedEventArgs>? NoteSelected;

    void ChooseTag(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model) return;
        var menu = new ContextMenu();
        // The leading null is the "all tags" entry; clicking it sets TagFilter to null. The radio
        // check mark goes on whichever entry equals the current TagFilter.
        foreach (var tag in new string?[] { null }.Concat(model.Tags))
        {
            var item = new MenuItem { Header = tag is null ? "Todas as etiquetas" : "#" + tag, ToggleType = MenuItemToggleType.Radio, IsChecked = model.TagFilter == tag };
            // Each handler keeps its own tag, because the foreach variable is new on each pass.
            item.Click += (_, _) => { model.TagFilter = tag; model.ApplyFilter(); UpdateEmpty(model); };
            menu.Items.Add(item);
        }
        menu.Open(TagFilterButton);
    }

    public NoteListPane() { InitializeComponent(); }
    public ListBox NoteList => List;
    void SortClick(object? sender, RoutedEventArgs e) => SortRequested?.Invoke(sender, e);
    void CardsClick(object? sender, RoutedEventArgs e) => CardsRequested?.Invoke(sender, e);
    void NewClick(object? sender, RoutedEventArgs e) => NewRequested?.Invoke(sender, e);
    void CollapseClick(object? sender, RoutedEventArgs e) => CollapseRequested?.Invoke(sender, e);
    void LibraryClick(object? sender, RoutedEventArgs e) => LibraryRequested?.Invoke(sender, e);
    void EmptyTrashClick(object? sender, RoutedEventArgs e) => EmptyTrashRequested?.Invoke(sender, e);

    public void SetTrashPolicy(bool automatic)
    {
        TrashPolicyText.Text = automatic
            ? "Notas são excluídas ao iniciar após 30 dias na lixeira."
            : "Limpeza automática desativada. Notas ficam aqui até você restaurar ou excluir.";
    }

    public void SetNarrow(bool narrow)
    {
        LibraryButton.IsVisible = narrow;
        // The pattern is true when DataContext is not a MainViewModel, so in that case the button
        // shows whenever the layout is wide; it stays hidden in the trash view.
        CollapseButton.IsVisible = !narrow && DataContext is not MainViewModel { Trash: true };
    }

    void SelectionChanged(object? sender, SelectionChangedEventArgs e) => NoteSelected?.Invoke(sender, e);

    void EmptyClick(object? sender, RoutedEventArgs e)
    {
        // The empty-state button has two uses: while a text or tag filter is active it clears
        // both, and otherwise it acts like New.
        if (DataContext is MainViewModel model && (!string.IsNullOrWhiteSpace(model.Filter) || model.TagFilter is not null))
        {
            model.TagFilter = null;
            model.Filter = "";
            model.ApplyFilter();
            UpdateEmpty(model);
        }
        else NewRequested?.Invoke(sender, e);
    }

    public void UpdateEmpty(MainViewModel model)
    {
        EmptyTrashButton.IsVisible = TrashPolicy.IsVisible = model.Trash;
        // The empty-trash button stays visible in the trash view but is disabled while TrashCount
        // is 0.
        EmptyTrashButton.IsEnabled = model.TrashCount > 0;
        Filters.IsVisible = SortButton.IsVisible = CardsButton.IsVisible = NewListButton.IsVisible = !model.Trash;
        // The collapse button also stays hidden in the narrow layout, matching SetNarrow.
        CollapseButton.IsVisible = !LibraryButton.IsVisible && !model.Trash;
        Empty.IsVisible = model.Notes.Count == 0;
        var filtered = !string.IsNullOrWhiteSpace(model.Filter) || model.TagFilter is not null;
        // An active filter wins over the trash case, so a search in an empty-result trash shows
        // the "not found" texts and a clear-filter action.
        EmptyListIcon.Text = filtered ? "\uE155" : model.Trash ? "\uE18E" : "\uE0DC";
        EmptyHeading.Text = filtered ? "Nenhuma nota encontrada" : model.Trash ? "A lixeira está vazia" : model.Context == "folder" ? "Esta pasta está vazia" : "Nenhuma nota nesta lista";
        EmptyMessage.Text = filtered ? "Tente outro termo ou limpe o filtro." : model.Trash ? "Notas excluídas aparecerão aqui." : "Crie uma nota para começar.";
        EmptyAction.Content = filtered ? "Limpar filtro" : "Nova nota";
        // The action is hidden only in the unfiltered trash view, where there is nothing to clear
        // or create.
        EmptyAction.IsVisible = filtered || !model.Trash;
    }

    public void SetCards(bool cards)
    {
        List.Classes.Set("cards", cards);
        // The items panel is replaced with a new template on each call, and the "cards" class is
        // toggled to match it.
        if (cards) List.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel>(() => new GroupedCardPanel());
        else List.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel>(() => new VirtualizingStackPanel());
    }
}
