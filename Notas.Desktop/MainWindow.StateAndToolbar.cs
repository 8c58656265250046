/*
 * Holds the main window's UI state and builds its toolbar. It also moves keyboard focus between
 * the visible panes, sets up screen-reader names and live regions, and applies Markdown formatting
 * to the editor. Each toolbar button made by Tool runs an action, and most actions go to Wrap or
 * Prefix. Those two send the editor's full text and selection to MarkdownOperations, swap in the
 * returned text, then restore the selection or caret and refocus the text area.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Logging;
using AvaloniaEdit;
using Notas.Application;
using Notas.Core;
using Notas.Desktop.ViewModels;
using Notas.Desktop.Controls;
using Notas.Infrastructure;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace Notas.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel vm;
    private readonly SettingsStore settings;
    private Preferences preferences;
    private readonly DispatcherTimer saveTimer;
    private readonly DispatcherTimer previewTimer;
    private readonly DispatcherTimer retryTimer;
    private readonly MarkdownHighlighting highlighting;
    private readonly EditorSearchHighlighting searchHighlighting;
    private bool changingEditor;
    private bool selecting;
    private bool libraryCollapsed;
    private bool listCollapsed;
    private bool focusMode;
    private bool narrowEditor;
    private bool allowClose;
    private bool libraryPinned;
    private Avalonia.Controls.StackPanel? libraryRail;
    private Control? drawerReturnFocus;
    /// <summary>
    /// Starts as "Ler"; CycleWorkspaceFocus reads it to choose the preview scroller over the text
    /// editor as the editor pane's focus target.
    /// </summary>
    private string mode = "Ler";
    private int findPosition;
    private bool syncingScroll;
    private readonly SearchViewModel search;
    private Control? searchReturnFocus;
    private bool openingSearch;
    private bool closingPending;
    private readonly string libraryPath;
    private AutomaticBackups automaticBackups;
    private readonly DispatcherTimer automaticBackupTimer;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any backup has run returns at
    /// once.
    /// </summary>
    private Task automaticBackupTask = Task.CompletedTask;
    private bool windowClosed;
    private string automaticBackupStatus = "Nenhum backup automático ainda";
    private string? lastAutomaticBackupWarning;
    private TextBlock? automaticBackupStatusView;
    private Note? contextNote;
    private bool cards;
    private bool desktopReady;
    private TrayIcon? tray;
    private WindowsQuickHotkey? globalHotkey;
    private int dropGeneration;
    private string? dropFingerprint;
    private const double MinimumEditorWidth = 420;
    private const double MinimumSplitEditorWidth = 760;
    private bool resizingPanels;
    private Point? noteDragStart;
    private Func<Task>? toastUndo;
    private int toastGeneration;
    private IDisposable? librarySession;
    private bool restoringLibrary;
    private CancellationTokenSource? restoreCancellation;
    private LayoutTransformControl? scaledShell;
    private Grid? settingsView;
    private TaskCompletionSource<bool>? settingsCompletion;
    private Control? settingsReturnFocus;
    /// <summary>
    /// Builds an ordered list of the visible areas (library or its rail, list, editor pane, search
    /// panel), each paired with the control that should receive focus, then steps forward or
    /// backward from the area that currently holds keyboard focus.
    /// </summary>
    private void CycleWorkspaceFocus(bool reverse)
    {
        // While the library drawer is open, focus goes to its first button and pane cycling is
        // skipped.
        if (LibraryDrawer.IsVisible) { AllButton.Focus(); return; }
        var controls = new List<(Control Target, Control Area)>();
        if (LibraryContent.IsEffectivelyVisible) controls.Add((AllButton, LibraryContent));
        else if (libraryRail is { IsEffectivelyVisible: true } rail && rail.Children.OfType<Button>().FirstOrDefault() is { } railButton) controls.Add((railButton, rail));
        if (ListPane.IsEffectivelyVisible) controls.Add((NoteList, ListPane));
        if (EditorPane.IsEffectivelyVisible) controls.Add((mode == "Ler" ? PreviewScroll : Editor, EditorPane));
        if (SearchPanel.IsEffectivelyVisible) controls.Add((SearchPanel, SearchPanel));
        if (controls.Count == 0) return;
        // The index is -1 when focus sits outside every listed area.
        int current = controls.FindIndex(x => x.Area.IsKeyboardFocusWithin);
        // Adding Count keeps the value non-negative before the modulo. With 3 areas and focus in
        // area 1, forward gives (1+1+3)%3=2 and reverse gives (1-1+3)%3=0. From area 0, reverse
        // wraps to (0-1+3)%3=2. With no focused area, forward starts at 0 and reverse at the last
        // area.
        int next = current < 0 ? (reverse ? controls.Count - 1 : 0) : (current + (reverse ? -1 : 1) + controls.Count) % controls.Count;
        // The search panel, the editor and the list need their inner input (the list its selected
        // or first row) focused rather than the outer control.
        if (controls[next].Target == SearchPanel) SearchPanel.FocusQuery();
        else if (controls[next].Target == Editor) Editor.TextArea.Focus();
        else if (controls[next].Target == NoteList)
        {
            // Scrolling the selected row into view lets it get a container. If the lookup still
            // yields null, the first enabled realized row gets focus instead.
            if (NoteList.SelectedIndex >= 0) NoteList.ScrollIntoView(NoteList.SelectedIndex);
            (NoteList.ContainerFromIndex(NoteList.SelectedIndex) ?? NoteList.GetRealizedContainers().FirstOrDefault(x => x.IsEnabled))?.Focus();
        }
        else controls[next].Target.Focus();
    }

    /// <summary>
    /// Gives every button that lacks an automation name the text of its tooltip. Tooltips that are
    /// not plain strings are skipped.
    /// </summary>
    private void ConfigureAccessibility()
    {
        foreach (var button in this.GetLogicalDescendants().OfType<Button>())
            if (string.IsNullOrEmpty(AutomationProperties.GetName(button)) && ToolTip.GetTip(button) is string tip)
                AutomationProperties.SetName(button, tip);
        AutomationProperties.SetName(NoteList, "Lista de notas; Ctrl e Shift para seleção múltipla");
        AutomationProperties.SetName(FindInput, "Buscar texto nesta nota");
        // Polite regions are announced once the reader is idle. The error text is assertive, so it
        // interrupts the current speech.
        AutomationProperties.SetLiveSetting(FindCount, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(ToastText, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(ErrorText, AutomationLiveSetting.Assertive);
        AutomationProperties.SetLiveSetting(SaveStatusButton, AutomationLiveSetting.Polite);
        // The save status and error names are rebuilt from the view model each time those
        // properties change, so announcements follow the current state.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SaveStatus)) AutomationProperties.SetName(SaveStatusButton, "Estado de salvamento: " + vm.SaveStatus);
            if (e.PropertyName == nameof(MainViewModel.Error)) AutomationProperties.SetName(ErrorText, vm.Error);
        };
        // Sets the initial name, because the handler above reacts only to later changes.
        AutomationProperties.SetName(SaveStatusButton, "Estado de salvamento: " + vm.SaveStatus);
    }

    private ListBox NoteList => NoteBrowser.NoteList;
    private static Action<object?> lg = null!;

    /// <summary>
    /// Both stores live under the user's local application data folder: the note store in
    /// "Notas/biblioteca" and the settings in "Notas".
    /// </summary>
    public MainWindow() : this(new SqliteNoteStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Notas", "biblioteca"), true), new SettingsStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Notas")), false, null) { }

    /// <summary>
    /// Resolves the resource for the window's current theme variant. It throws if the key is
    /// missing or the resource is not a brush.
    /// </summary>
    private IBrush Brush(string key) => this.FindResource(ActualThemeVariant, key) as IBrush ?? throw new InvalidOperationException("Recurso de tema ausente: " + key);
    private Avalonia.Controls.TextBlock Glyph(string glyph) { var text = new Avalonia.Controls.TextBlock { Text = glyph }; text.Classes.Add("icon"); return text; }
    /// <summary>
    /// The tip serves as both tooltip and automation name, so these buttons never need the tooltip
    /// fallback in ConfigureAccessibility.
    /// </summary>
    private Button Tool(string glyph, string tip, Action action)
    {
        var button = new Button { Content = Glyph(glyph) };
        button.Classes.Add("tool");
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Clearing first means a second call replaces the buttons instead of appending duplicates.
    /// Separator brushes are resolved from the theme in effect at build time.
    /// </summary>
    private void BuildToolbar()
    {
        Toolbar.Children.Clear();
        Toolbar.Children.Add(Tool("\uE2A1", "Desfazer (Ctrl+Z)", () => Editor.Undo()));
        Toolbar.Children.Add(Tool("\uE2A0", "Refazer (Ctrl+Y)", () => Editor.Redo()));
        Toolbar.Children.Add(new Border { Width = 1, Background = Brush("Border.Subtle"), Margin = new Thickness(4, 5) });
        Toolbar.Children.Add(Tool("\uE38A", "Título (Ctrl+Alt+2)", () => Prefix("## ")));
        Toolbar.Children.Add(Tool("\uE061", "Negrito (Ctrl+B)", () => Wrap("**", "**", "texto em negrito")));
        Toolbar.Children.Add(Tool("\uE100", "Itálico (Ctrl+I)", () => Wrap("*", "*", "texto em itálico")));
        Toolbar.Children.Add(Tool("\uE17B", "Tachado", () => Wrap("~~", "~~", "texto")));
        Toolbar.Children.Add(new Border { Width = 1, Background = Brush("Border.Subtle"), Margin = new Thickness(4, 5) });
        Toolbar.Children.Add(Tool("\uE10C", "Lista", () => Prefix("- ")));
        Toolbar.Children.Add(Tool("\uE1D1", "Lista numerada", () => Prefix("1. ")));
        Toolbar.Children.Add(Tool("\uE1D0", "Checklist (Ctrl+Shift+C)", () => Prefix("- [ ] ")));
        Toolbar.Children.Add(Tool("\uE239", "Citação", () => Prefix("> ")));
        // The newlines inside the prefix and suffix put the code fences on their own lines around
        // the selection or placeholder.
        Toolbar.Children.Add(Tool("\uE097", "Bloco de código", () => Wrap("```\n", "\n```", "código")));
        // Adds a blank line and a horizontal rule with an empty placeholder, so nothing stays
        // selected afterwards.
        Toolbar.Children.Add(Tool("\uE1C8", "Separador", () => Wrap("\n\n---\n", "\n", "")));
        Toolbar.Children.Add(Tool("\uE108", "Link (Ctrl+L)", () => Wrap("[", "](https://)", "texto do link")));
        // Reuses the existing click handlers, passing the window as sender and a new
        // RoutedEventArgs.
        Toolbar.Children.Add(Tool("\uE0F9", "Inserir imagem ou anexar arquivo", () => AttachFiles(this, new RoutedEventArgs())));
        Toolbar.Children.Add(Tool("\uE131", "Anexos desta nota", () => ToggleAttachments(this, new RoutedEventArgs())));
    }

    /// <summary>
    /// Does nothing when no note is open or the trash is being viewed, so deleted notes are never
    /// edited from the toolbar.
    /// </summary>
    private void Wrap(string prefix, string suffix, string placeholder)
    {
        if (vm.Current is null || vm.Trash) return;
        // The result holds the new full text plus the start and length to select, typically the
        // wrapped selection or the inserted placeholder.
        var result = MarkdownOperations.Wrap(Editor.Text, Editor.SelectionStart, Editor.SelectionLength, prefix, suffix, placeholder);
        // The whole-document replace is made inside one Begin/EndUpdate pair, so the editor sees a
        // single change.
        Editor.Document.BeginUpdate();
        Editor.Document.Replace(0, Editor.Document.TextLength, result.Text);
        Editor.Document.EndUpdate();
        Editor.Select(result.Start, result.Length);
        Editor.TextArea.Focus();
    }

    /// <summary>
    /// Toggles the prefix on the selected lines, using the same guard as Wrap.
    /// </summary>
    private void Prefix(string prefix)
    {
        if (vm.Current is null || vm.Trash) return;
        int caret = Editor.CaretOffset;
        var text = MarkdownOperations.ToggleLinePrefix(Editor.Text, Editor.SelectionStart, Editor.SelectionLength, prefix);
        Editor.Document.Replace(0, Editor.Document.TextLength, text);
        // Moves the caret forward by the prefix length, clamped to the text length. For example,
        // caret 10 with "- [ ] " (6 characters) lands at 16, unless the new text is shorter than
        // that.
        Editor.CaretOffset = Math.Min(caret + prefix.Length, Editor.Text.Length);
        Editor.TextArea.Focus();
    }
}
