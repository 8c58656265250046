/*
 * Drives the main window through a fixed script of themes, modes, sizes and open panels, calling
 * Capture after each change, and then puts the window back the way it was. Every field and control
 * value the script touches is read into a local before anything changes, and the finally block
 * writes those values back. Partway through, the script writes window-chrome.json into
 * captureDirectory with the window state, shell offsets and the status of each owned
 * QuickNoteWindow. Failures become a toast. If exitAfterCapture is set, the window closes once
 * restoration ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

using Notas.Infrastructure;
using Notas.Desktop.ViewModels;

namespace Notas.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The method is async void, so callers cannot await it. The snapshot taken in the next lines
    /// is the only record used to undo the script.
    /// </summary>
    private async void RunLandingCapture()
    {
        // The timer is stopped here and is not restarted anywhere in this method.
        captureTimer.Stop();
        var oldPreferences = preferences;
        var oldWidth = Width;
        var oldHeight = Height;
        var oldMode = mode;
        var oldState = WindowState;
        var oldFind = FindPanel.IsVisible;
        var oldFindText = FindInput.Text;
        var oldPosition = findPosition;
        var oldFocusMode = focusMode;
        var oldLibraryCollapsed = libraryCollapsed;
        var oldListCollapsed = listCollapsed;
        var oldNarrow = narrowEditor;
        var oldLibraryPinned = libraryPinned;
        var oldSearch = SearchPanel.IsVisible;
        var oldQuery = search.Query;
        var oldFolderId = search.FolderId;
        var oldTag = search.Tag;
        try
        {
            // The inner try/catch only turns an error into a toast. The outer try/finally then
            // restores state whether the script finished, failed or the toast itself threw.
            try
            {
                // ToggleFocus flips the mode, so it is called only when focus mode is on, which
                // guarantees the script starts outside it.
                if (focusMode) ToggleFocus();
                Width = 1280;
                Height = 800;
                libraryCollapsed = listCollapsed = libraryPinned = false;
                // The with expression builds a changed copy, so oldPreferences still holds the
                // untouched value for the finally block.
                preferences = preferences with { Theme = "Claro" };
                ApplyPreferences();
                SetMode("Editar");
                await Capture("implementation-light");
                // The two ToggleCards calls bracket one capture: the first switches cards on and
                // the second switches them back.
                ToggleCards(null, new RoutedEventArgs());
                await Capture("marketing-cards-light-2x", 2);
                ToggleCards(null, new RoutedEventArgs());
                OpenSettings(this, new RoutedEventArgs());
                await Task.Delay(80);
                // The settings page is reached by matching the button's content text. First throws
                // if no button matches, which lands in the catch. If settingsView is null, the
                // click is skipped.
                settingsView?.GetVisualDescendants().OfType<Button>().First(x => Equals(x.Content, "Armazenamento e backup"))
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(150);
                // Any TextBlock containing "landing-capture-" gets a generic label instead. Text
                // that also contains "backups" gets the backup-folder label, and all other matches
                // get the library label.
                foreach (var item in this.GetVisualDescendants().OfType<TextBlock>())
                    if (item.Text?.Contains("landing-capture-", StringComparison.OrdinalIgnoreCase) == true)
                        item.Text = item.Text.Contains("backups", StringComparison.OrdinalIgnoreCase) ? "Pasta de backups automáticos" : "Biblioteca local do aplicativo";
                await Capture("marketing-settings-backup-light-2x", 2);
                CloseSettings();
                preferences = preferences with { Theme = "Escuro" };
                ApplyPreferences();
                await Capture("implementation-dark");
                SetMode("Dividir");
                await Capture("marketing-split-dark-2x", 2);
                SetMode("Editar");
                OpenSettings(this, new RoutedEventArgs());
                await Task.Delay(80);
                await Capture("implementation-settings-dark");
                CloseSettings();
                await Task.Delay(30);
                await Capture("implementation-dark-raster-150", 1.5);
                await Capture("implementation-dark-raster-200", 2);
                // After maximizing, the script waits 300 ms before capturing and before reading
                // Bounds for the JSON.
                WindowState = WindowState.Maximized;
                await Task.Delay(300);
                await Capture("implementation-maximized-dark");
                // TranslatePoint returns null when no common visual exists, so
                // SettingsToggleButton and WindowShellDisplacement are written as null. For
                // example, a button Y of 48 with OffScreenMargin.Top of 8 gives a displacement of
                // 40.
                var point = CommandsButton.TranslatePoint(new Point(), this);
                File.WriteAllText(Path.Combine(captureDirectory, "window-chrome.json"), System.Text.Json.JsonSerializer.Serialize(new {
                    WindowState = WindowState.ToString(),
                    WindowWidth = Bounds.Width, WindowHeight = Bounds.Height, RenderScaling,
                    OpenWindows = OwnedWindows.OfType<QuickNoteWindow>().Count(),
                    Notes = OwnedWindows.OfType<QuickNoteWindow>().Select(x => new { x.IsReady, x.StartupError, x.Model.SaveStatus, x.Model.Error }).ToArray(),
                    InitialWindowShellY = OffScreenMargin.Top, SettingsToggleWindowShellY = WindowShell.Margin.Top, SettingsToggleButton = point?.Y, WindowShellDisplacement = point?.Y - OffScreenMargin.Top
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // The window returns to Normal at 1280×800 before the find captures.
                WindowState = WindowState.Normal;
                Width = 1280;
                Height = 800;
                await Task.Delay(150);
                // The query is set before ShowFind and FindNext is called after a short delay. The
                // sequence runs once in "Editar" mode and again in "Ler" mode.
                FindInput.Text = "caminhar";
                ShowFind();
                await Task.Delay(30);
                FindNext(this, new RoutedEventArgs());
                await Capture("implementation-editor-find-dark");
                CloseFind(this, new RoutedEventArgs());
                SetMode("Ler");
                FindInput.Text = "caminhar";
                ShowFind();
                await Task.Delay(30);
                FindNext(this, new RoutedEventArgs());
                await Capture("implementation-reader-find-dark");
                CloseFind(this, new RoutedEventArgs());
                // Focus mode is switched on for a wide capture and a 800×640 capture, then
                // switched off again.
                ToggleFocus();
                await Capture("implementation-focus-dark");
                Width = 800;
                Height = 640;
                await Capture("implementation-focus-narrow");
                Width = 1280;
                Height = 800;
                ToggleFocus();
                await Capture("implementation-read-dark");
                preferences = preferences with { Theme = "Claro" };
                ApplyPreferences();
                await Capture("implementation-read-light");
                await Capture("marketing-read-light-2x", 2);
                SetMode("Editar");
                preferences = preferences with { Theme = "Escuro" };
                ApplyPreferences();
                await ShowSearchAsync();
                // Filters are cleared before the query so no leftover folder or tag narrows the
                // results. Selected keeps its previous value if no result has id "ideias".
                search.ClearFilters(); search.Query = "horta"; await search.SearchAsync();
                search.Selected = search.Results.FirstOrDefault(x => x.Note.Id == "ideias") ?? search.Selected;
                await Capture("implementation-search-dark");
                await Capture("marketing-search-dark-2x", 2);
                preferences = preferences with { Theme = "Claro" };
                ApplyPreferences();
                await Capture("implementation-search-light");
                Width = 800;
                Height = 640;
                await Capture("implementation-search-narrow");
                Width = 1280;
                Height = 800;
                preferences = preferences with { Theme = "Escuro" };
                ApplyPreferences();
                search.Query = "passaporte";
                // FolderId becomes null when no folder has id "trabalho", and the search then runs
                // without a folder filter.
                search.FolderId = vm.Folders.FirstOrDefault(x => x.Id == "trabalho")?.Id;
                await search.SearchAsync();
                await Capture("implementation-search-empty");
                CloseSearch();
                preferences = preferences with { Theme = "Claro" };
                ApplyPreferences();
                Width = 800;
                Height = 640;
                // narrowEditor is false for the list and drawer captures and true for the final
                // narrow capture.
                narrowEditor = false;
                await Capture("implementation-narrow-list");
                ShowLibraryDrawer();
                await Capture("implementation-narrow-drawer");
                CloseLibraryDrawer();
                narrowEditor = true;
                await Capture("implementation-narrow-editor");
            }
            catch (Exception error)
            {
                // Only the exception message is shown. The stack trace is not kept.
                ShowToast("Captura de QA falhou: " + error.Message);
            }
        }
        finally
        {
            // Fields are restored before ApplyPreferences, SetMode and UpdateLayoutMode run, so
            // those calls see the old values. The search panel is closed first and reopened only
            // if it was visible before.
            CloseLibraryDrawer(); preferences = oldPreferences; Width = oldWidth; Height = oldHeight; CloseSearch();
            search.Query = oldQuery; search.FolderId = oldFolderId; search.Tag = oldTag;
            libraryCollapsed = oldLibraryCollapsed; listCollapsed = oldListCollapsed;
            narrowEditor = oldNarrow; libraryPinned = oldLibraryPinned;
            ApplyPreferences(); SetMode(oldMode); UpdateLayoutMode();
            // Focus mode is toggled only when it differs from the snapshot, because ToggleFocus
            // flips the mode.
            if (focusMode != oldFocusMode) ToggleFocus();
            if (oldSearch) await ShowSearchAsync();
            WindowState = oldState;
            // The find panel's visibility is set directly rather than through ShowFind, and the
            // editor highlight and preview are then redrawn.
            FindInput.Text = oldFindText; FindPanel.IsVisible = oldFind; findPosition = oldPosition; UpdateEditorSearch(); RenderPreview();
            // The window closes only after every value has been restored.
            if (exitAfterCapture) Close();
        }
    }
}
