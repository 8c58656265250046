using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;

namespace Notas.Desktop;

/// <summary>Settings, preferences, backups and restore.</summary>
public partial class MainWindow
{
    private static readonly string[] Themes = ["Sistema", "Claro", "Escuro"];
    private static readonly string[] Fonts = ["IBM Plex Sans", "IBM Plex Mono", "Segoe UI"];
    private static readonly string[] Modes = ["Editar", "Dividir", "Ler"];
    // Added to the window's styles while motion is reduced: no control animates its changes.
    private readonly Style reducedMotion = new(x => x.Is<Control>()) { Setters = { new Setter(Animatable.TransitionsProperty, null) } };

    private void WireSettings()
    {
        automaticBackupTimer.Tick += (_, _) => RunAutomaticBackup();
        // The first check runs shortly after start, then every timer tick.
        Opened += (_, _) => DispatcherTimer.RunOnce(RunAutomaticBackup, TimeSpan.FromSeconds(10));
        // Esc closes the settings page also when the focus is outside it (after a dialog).
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !e.Handled && settingsView is not null) { CloseSettings(); e.Handled = true; } };
        // A restore into a new location switches the store: search and automatic backups follow it,
        // and the session this window held on the old library is let go.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.Store)) return;
            search.SwitchStore(vm.Store);
            automaticBackups = new AutomaticBackups(vm.Store);
            automaticBackupStatus = "Nenhum backup automático ainda";
            lastAutomaticBackupWarning = null;
            librarySession?.Dispose();
            librarySession = null;
            // An open settings page shows the new library's paths.
            settingsView?.GetLogicalDescendants().OfType<Button>().FirstOrDefault(x => x.Classes.Contains("active"))?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
        Closed += (_, _) => _ = libraryRuntime?.DisposeAsync();
    }

    /// <summary>
    /// Applies the preferences to the window: light, dark or the system's theme, the editor's font,
    /// size, wrap and highlighting, the interface scale, reduced motion, the tray and the global
    /// hotkey, the trash policy text and the pane widths. The toolbar is rebuilt because its
    /// separators take the theme's brush when built.
    /// </summary>
    private void ApplyPreferences()
    {
        RequestedThemeVariant = preferences.Theme switch { "Claro" => ThemeVariant.Light, "Escuro" => ThemeVariant.Dark, _ => ThemeVariant.Default };
        Editor.FontFamily = preferences.Font switch
        {
            "IBM Plex Mono" => (FontFamily)this.FindResource("Font.Mono")!,
            "Segoe UI" => new FontFamily("Segoe UI"),
            _ => (FontFamily)this.FindResource("Font.UI")!
        };
        Editor.FontSize = preferences.FontSize;
        Editor.WordWrap = preferences.WordWrap;
        highlighting.Enabled = preferences.Highlight;
        Editor.TextArea.TextView.Redraw();
        // The whole window content is scaled, so every pane, font and hit area grows together.
        if (scaledShell is null && Content is Control shell)
        {
            Content = null;
            scaledShell = new LayoutTransformControl { Child = shell };
            Content = scaledShell;
        }
        scaledShell?.LayoutTransform = preferences.InterfaceScale == 1 ? null : new ScaleTransform(preferences.InterfaceScale, preferences.InterfaceScale);
        // Progress bars read ReduceMotion when they are built.
        Styles.Remove(reducedMotion);
        if (preferences.ReduceMotion) Styles.Add(reducedMotion);
        ApplyTray();
        ApplyGlobalHotkey();
        NoteBrowser.SetTrashPolicy(preferences.AutomaticTrashCleanup);
        if (vm.Trash && vm.Current is { } note)
            TrashDescription.Text = TrashPresentation.Description(note, vm.Folders, preferences.AutomaticTrashCleanup, DateTimeOffset.Now);
        BuildToolbar();
        UpdateLayoutMode();
    }

    /// <summary>Saves the edited preferences and applies them; a failed save changes nothing.</summary>
    private void ChangePreferences(Func<Preferences, Preferences> edit)
    {
        var next = edit(preferences);
        try { settings.Save(next); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            vm.Error = "As preferências não puderam ser gravadas: " + ex.Message;
            return;
        }
        preferences = next;
        ApplyPreferences();
    }

    /// <summary>
    /// Opens the settings page over the work area: section buttons on the left, named by their
    /// section, and the section's options on the right. Esc or "Fechar" closes it and focus
    /// returns where it was.
    /// </summary>
    private async void OpenSettings(object? sender, RoutedEventArgs e)
    {
        if (settingsView is not null) return;
        CloseLibraryDrawer();
        settingsReturnFocus = FocusManager?.GetFocusedElement() as Control;
        var completion = settingsCompletion = new TaskCompletionSource<bool>();
        var sections = new StackPanel { Spacing = 2, Margin = new Thickness(8, 18) };
        var page = new StackPanel { Spacing = 10, Margin = new Thickness(36, 28), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        sections.Children.Add(new TextBlock { Text = "Configurações", FontSize = 18, FontWeight = FontWeight.SemiBold, Margin = new Thickness(10, 0, 0, 12) });
        foreach (var name in new[] { "Aparência", "Editor", "Sistema", "Armazenamento e backup" })
        {
            var button = new Button { Content = name, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Classes.Add("nav");
            button.Click += (_, _) =>
            {
                foreach (var other in sections.Children.OfType<Button>()) other.Classes.Set("active", other == button);
                page.Children.Clear();
                BuildSettingsSection(name, page);
            };
            sections.Children.Add(button);
        }
        var close = new Button { Content = "Fechar", Margin = new Thickness(10, 16, 0, 0) };
        close.Classes.Add("secondary");
        ToolTip.SetTip(close, "Fechar configurações (Esc)");
        close.Click += (_, _) => CloseSettings();
        sections.Children.Add(close);
        var side = new Border { Child = sections, BorderThickness = new Thickness(0, 0, 1, 0) };
        side.Bind(Border.BackgroundProperty, this.GetResourceObservable("Bg.Nav"));
        side.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Border.Subtle"));
        var scroll = new ScrollViewer { Content = page };
        Grid.SetColumn(scroll, 1);
        settingsView = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*"), Children = { side, scroll } };
        settingsView.Bind(Panel.BackgroundProperty, this.GetResourceObservable("Bg.Editor"));
        Grid.SetColumnSpan(settingsView, 3);
        settingsView.KeyDown += (_, k) => { if (k.Key == Key.Escape) { CloseSettings(); k.Handled = true; } };
        Workspace.Children.Add(settingsView);
        var first = sections.Children.OfType<Button>().First();
        first.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        first.Focus();
        if (await completion.Task) (settingsReturnFocus ?? Editor.TextArea).Focus();
    }

    /// <summary>Removes the settings page, if open, and returns focus when restoreFocus.</summary>
    private void CloseSettings(bool restoreFocus = true)
    {
        if (settingsView is null) return;
        Workspace.Children.Remove(settingsView);
        settingsView = null;
        automaticBackupStatusView = null;
        locationText = null;
        settingsCompletion?.TrySetResult(restoreFocus);
        settingsCompletion = null;
    }

    private void BuildSettingsSection(string name, Panel page)
    {
        page.Children.Add(new TextBlock { Text = name, FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        switch (name)
        {
            case "Aparência":
                var theme = new ChoiceCards("Tema", [new CardChoice("Sistema", "Acompanha o sistema."), new CardChoice("Claro", "Fundo claro."), new CardChoice("Escuro", "Fundo escuro.")], Array.IndexOf(Themes, preferences.Theme), true);
                theme.Selected += i => ChangePreferences(p => p with { Theme = Themes[i] });
                page.Children.Add(Setting("Tema", null, theme));
                string[] scales = ["100%", "105%", "110%", "115%", "120%", "125%"];
                page.Children.Add(Setting("Escala da interface", "Aumenta toda a janela.", Choice("Escala da interface", scales, (int)Math.Round((preferences.InterfaceScale - 1) / 0.05), i => ChangePreferences(p => p with { InterfaceScale = 1 + i * 0.05 }))));
                page.Children.Add(Option("Reduzir animações", "Sem barras de progresso animadas nem transições.", preferences.ReduceMotion, (p, on) => p with { ReduceMotion = on }));
                break;
            case "Editor":
                page.Children.Add(Setting("Fonte do editor", null, Choice("Fonte do editor", Fonts, Array.IndexOf(Fonts, preferences.Font), i => ChangePreferences(p => p with { Font = Fonts[i] }))));
                var size = new NumericUpDown { Minimum = 12, Maximum = 24, Increment = 1, Value = (decimal)preferences.FontSize, FormatString = "0", Width = 130 };
                size.ValueChanged += (_, v) => { if (v.NewValue is { } value) ChangePreferences(p => p with { FontSize = (double)value }); };
                Avalonia.Automation.AutomationProperties.SetName(size, "Tamanho do texto");
                page.Children.Add(Setting("Tamanho do texto", "De 12 a 24 pontos.", size));
                page.Children.Add(Option("Quebrar linhas longas", null, preferences.WordWrap, (p, on) => p with { WordWrap = on }));
                page.Children.Add(Option("Realçar a sintaxe Markdown", "Títulos, ênfase, listas, links e código em cores.", preferences.Highlight, (p, on) => p with { Highlight = on }));
                page.Children.Add(Setting("Modo ao abrir", "Editar, dividir com a leitura ou só ler.", Choice("Modo ao abrir", Modes, Array.IndexOf(Modes, preferences.EditorMode), i =>
                {
                    ChangePreferences(p => p with { EditorMode = Modes[i] });
                    SetMode(Modes[i]);
                })));
                break;
            case "Sistema":
                page.Children.Add(Option("Ícone na bandeja", "Abre a janela ou uma nota rápida pela bandeja do sistema.", preferences.TrayEnabled, (p, on) => p with { TrayEnabled = on }));
                page.Children.Add(Option("Atalho global para nota rápida", "Abre uma nota rápida de qualquer aplicativo (no Windows).", preferences.GlobalQuickNoteHotkey, (p, on) => p with { GlobalQuickNoteHotkey = on }));
                page.Children.Add(Option("Limpar a lixeira automaticamente", "Ao iniciar, exclui as notas há mais de 30 dias na lixeira.", preferences.AutomaticTrashCleanup, (p, on) => p with { AutomaticTrashCleanup = on }));
                break;
            default:
                page.Children.Add(Caption("Biblioteca"));
                page.Children.Add(locationText = new TextBlock { Text = vm.Store.LibraryPath, TextWrapping = TextWrapping.Wrap });
                page.Children.Add(Actions(("Alterar local…", () => { TakeSessionFromRuntime(); return ChangeLibraryLocationAsync(); }), ("Importar documentos…", ImportDocumentsAsync)));
                page.Children.Add(Caption("Backup"));
                var last = new TextBlock { Text = LastBackupText(), TextWrapping = TextWrapping.Wrap };
                page.Children.Add(last);
                page.Children.Add(Actions(("Fazer backup agora", async () => { await BackupNowAsync(); last.Text = LastBackupText(); }), ("Restaurar backup…", RestoreBackupAsync)));
                page.Children.Add(Caption("Backup automático"));
                page.Children.Add(Option("Backup semanal automático", "Guarda as 5 cópias mais recentes nesta pasta:", preferences.WeeklyBackup, (p, on) => p with { WeeklyBackup = on }, RunAutomaticBackup));
                page.Children.Add(new TextBlock { Text = automaticBackups.DirectoryPath, TextWrapping = TextWrapping.Wrap });
                page.Children.Add(automaticBackupStatusView = new TextBlock { Text = AutomaticBackupText(), TextWrapping = TextWrapping.Wrap });
                break;
        }
    }

    private static TextBlock Caption(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 0) };

    private static Grid Setting(string title, string? help, Control input)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Medium });
        if (help is not null) text.Children.Add(new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap, Classes = { "caption" } });
        Grid.SetColumn(input, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("240,Auto"), Margin = new Thickness(0, 4), Children = { text, input } };
    }

    private static ComboBox Choice(string name, string[] items, int selected, Action<int> changed)
    {
        var box = new ComboBox { ItemsSource = items, SelectedIndex = Math.Max(selected, 0), MinWidth = 170 };
        Avalonia.Automation.AutomationProperties.SetName(box, name);
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) changed(box.SelectedIndex); };
        return box;
    }

    private Control Option(string text, string? help, bool value, Func<Preferences, bool, Preferences> edit, Action? turnedOn = null)
    {
        var box = new CheckBox { Content = text, IsChecked = value };
        box.IsCheckedChanged += (_, _) =>
        {
            ChangePreferences(p => edit(p, box.IsChecked == true));
            if (box.IsChecked == true) turnedOn?.Invoke();
        };
        if (help is null) return box;
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(box);
        panel.Children.Add(new TextBlock { Text = help, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(28, 0, 0, 4), Classes = { "caption" } });
        return panel;
    }

    private StackPanel Actions(params (string Text, Func<Task> Run)[] actions)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (text, run) in actions)
        {
            var button = new Button { Content = text };
            button.Classes.Add("secondary");
            // The error line sits under the page, so a failure shows in the toast too.
            button.Click += async (_, _) => { await Guard(run); if (vm.Error.Length > 0) ShowToast(vm.Error); };
            row.Children.Add(button);
        }
        return row;
    }

    private string LastBackupText() => preferences.LastBackup is { } last ? "Último backup manual: " + last.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "Nenhum backup manual ainda.";

    private string AutomaticBackupText() => automaticBackupStatus + (lastAutomaticBackupWarning is null ? "" : "\n" + lastAutomaticBackupWarning);

    private async void RunAutomaticBackup() => await RunAutomaticBackupAsync();

    /// <summary>
    /// Runs the weekly backup when it is due (after the open note is saved) and shows the outcome
    /// and any warning in the status; a run already going on is not doubled.
    /// </summary>
    internal async Task RunAutomaticBackupAsync()
    {
        if (windowClosed || restoringLibrary || closingPending || !automaticBackupTask.IsCompleted) return;
        var run = automaticBackups.RunIfDueAsync(preferences.WeeklyBackup, vm.FlushLatestAsync);
        automaticBackupTask = run;
        var result = await run;
        if (result.LastSuccess is { } last) automaticBackupStatus = "Último backup automático: " + last.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        if (result.Outcome is not (AutomaticBackupOutcome.AlreadyRunning or AutomaticBackupOutcome.Deferred)) lastAutomaticBackupWarning = result.Warning;
        if (result.Outcome == AutomaticBackupOutcome.Failed) ShowToast(result.Warning!);
        automaticBackupStatusView?.Text = AutomaticBackupText();
    }

    private async Task BackupNowAsync()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Salvar backup",
            SuggestedFileName = "Notas-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip",
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("Backup ZIP") { Patterns = ["*.zip"] }]
        });
        if (file?.TryGetLocalPath() is { } path) await BackupToAsync(path);
    }

    /// <summary>Writes a backup ZIP of the library to path, with progress and Cancelar, and records LastBackup.</summary>
    internal async Task BackupToAsync(string path)
    {
        var done = false;
        await RunCancelableTransfer(async (token, progress) =>
        {
            await vm.Store.BackupWithProgressAsync(path, progress, token);
            done = true;
            return new TransferReport([new TransferItem("Backup criado", path, [])], false);
        }, "Fazer backup");
        if (done) ChangePreferences(p => p with { LastBackup = DateTimeOffset.Now });
    }

    /// <summary>
    /// "Restaurar backup…": picks a ZIP, shows its preview and the restore options, restores as
    /// chosen and reports what came back.
    /// </summary>
    private async Task RestoreBackupAsync()
    {
        if (restoringLibrary || !await vm.FlushLatestAsync()) return;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Escolher backup", FileTypeFilter = [new FilePickerFileType("Backup ZIP") { Patterns = ["*.zip"] }] });
        if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } archive) return;
        if (await AskRestoreAsync(archive, await BackupPreviewReader.ReadAsync(archive)) is not { } choice) return;
        if (await RestoreChosenAsync(choice) is not { } result) return;
        await Dialog("Backup restaurado", new TextBlock
        {
            Text = $"{result.NoteCount} notas, {result.TrashCount} na lixeira e {result.AttachmentCount} anexos vieram do backup."
                + (result.LegacyBackup ? " O backup era de uma versão anterior e foi convertido." : "") + "\n\n" + result.PreferencesStatus,
            TextWrapping = TextWrapping.Wrap
        }, "Concluir");
    }

    /// <summary>
    /// Restores the chosen backup once it is known to be the one previewed: into this library
    /// (adding or replacing), or into a new location the window then switches to (no result).
    /// </summary>
    internal async Task<LibraryRestoreResult?> RestoreChosenAsync(RestoreChoice choice)
    {
        await BackupPreviewReader.EnsureUnchangedAsync(choice.ArchivePath!, choice.Preview!);
        if (choice.Destination == RestoreDestination.NewLocation)
        {
            await RestoreFromBackupAsync(choice.ArchivePath);
            return null;
        }
        TakeSessionFromRuntime();
        return await RestoreLibraryAsync(choice.ArchivePath!, choice.Mode, choice.PreBackup, choice.RestorePreferences);
    }

    /// <summary>
    /// The restore dialog: the backup's preview, where it goes (added to or replacing this library,
    /// or a new location), a backup of this library first, and its preferences (only when replacing).
    /// </summary>
    private Task<RestoreChoice?> AskRestoreAsync(string archive, BackupPreview preview)
    {
        var dialog = new AppDialogWindow("Restaurar backup", 540) { RequestedThemeVariant = ActualThemeVariant };
        var size = preview.ArchiveSize < 1024 * 1024 ? $"{preview.ArchiveSize / 1024d:0.#} KB" : $"{preview.ArchiveSize / 1048576d:0.#} MB";
        dialog.Body.Children.Add(new TextBlock
        {
            Text = $"Criado em {preview.CreatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "data desconhecida"} · {size}\n"
                + $"{preview.NoteCount} notas, {preview.TrashCount} na lixeira, {preview.FolderCount} pastas, {preview.TagCount} etiquetas e {preview.AttachmentCount} anexos.\n"
                + (preview.HasPreferences ? "Inclui preferências de aparência e editor." : "Não inclui preferências.")
                + (preview.LegacyBackup ? "\nBackup de uma versão anterior; será convertido." : ""),
            TextWrapping = TextWrapping.Wrap
        });
        var target = new ChoiceCards("Destino da restauração",
        [
            new CardChoice("Adicionar a esta biblioteca", "As notas do backup entram ao lado das atuais; nada é apagado."),
            new CardChoice("Substituir esta biblioteca", "As notas atuais dão lugar às do backup."),
            new CardChoice("Restaurar em um novo local", "O backup vira uma nova biblioteca, que passa a ser usada.")
        ]);
        var preBackup = new CheckBox { Content = "Fazer antes um backup desta biblioteca", IsChecked = true };
        var restorePreferences = new CheckBox { Content = "Recuperar aparência e editor do backup", IsEnabled = false };
        target.Selected += i =>
        {
            preBackup.IsEnabled = i < 2;
            restorePreferences.IsEnabled = i == 1 && preview.HasPreferences;
            if (!restorePreferences.IsEnabled) restorePreferences.IsChecked = false;
        };
        dialog.Body.Children.Add(target);
        dialog.Body.Children.Add(preBackup);
        dialog.Body.Children.Add(restorePreferences);
        var cancel = dialog.AddAction("Cancelar", () => dialog.Close(), false);
        dialog.AddAction("Restaurar", () => dialog.Close(new RestoreChoice(
            target.SelectedIndex == 2 ? RestoreDestination.NewLocation : RestoreDestination.CurrentLibrary,
            target.SelectedIndex < 2 && preBackup.IsChecked == true, restorePreferences.IsChecked == true, archive, preview,
            target.SelectedIndex == 1 ? LibraryRestoreMode.Replace : LibraryRestoreMode.Add)), true);
        dialog.Opened += delegate { cancel.Focus(); };
        return dialog.ShowDialog<RestoreChoice?>(this);
    }

    /// <summary>
    /// After a restore into a new location the library's session is held by libraryRuntime; the
    /// flows that release and take back librarySession get it there first.
    /// </summary>
    private void TakeSessionFromRuntime()
    {
        if (libraryRuntime is not { } runtime) return;
        libraryRuntime = null;
        _ = runtime.DisposeAsync();
        librarySession ??= runtime.Store.AcquireSession();
    }

    // The names below are used by RestoreFromBackupAsync.

    /// <summary>How a window stands towards its library when a restore starts.</summary>
    private enum WindowStartupState { NoLibrary }

    private static class TextHash
    {
        /// <summary>A SHA-256 of the text, in hex.</summary>
        public static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>When set, keeps the session and tells the restore how the window stands; unset, the session is taken again.</summary>
    private Func<WindowStartupState>? SuppressSessionRelease = null;
    /// <summary>The library a restore into a new location switched to, holding its session.</summary>
    private LibraryRuntime? libraryRuntime;
    /// <summary>The library path on the settings storage page, while it is shown.</summary>
    private TextBlock? locationText;
    /// <summary>The open note's text as last loaded from the library, and its hash.</summary>
    private string savedText = "";
    private string? savedBodyHash;

    /// <summary>
    /// Lets go of the library before a restore into a new location: the work area, the commands
    /// and the timers stop until the new library is open or the old one is taken back.
    /// </summary>
    private void ReleaseLibraryForRestore()
    {
        restoringLibrary = true;
        Workspace.IsEnabled = false;
        CommandsButton.IsEnabled = false;
        automaticBackupTimer.Stop();
        retryTimer.Stop();
        saveTimer.Stop();
        TakeSessionFromRuntime();
        librarySession?.Dispose();
        librarySession = null;
    }

    /// <summary>After a failed restore into a new location, the window takes its library back and works on.</summary>
    private void RecoverFailedLibraryRestoreAttempt(WindowStartupState state)
    {
        if (vm.Store is SqliteNoteStore store) librarySession ??= store.AcquireSession();
        restoringLibrary = false;
        Workspace.IsEnabled = true;
        CommandsButton.IsEnabled = true;
        automaticBackupTimer.Start();
        retryTimer.Start();
    }

    /// <summary>A safety copy of the library just opened: the weekly backup runs now if it is due.</summary>
    private Task SafetyAsync(string reason) => RunAutomaticBackupAsync();
}
