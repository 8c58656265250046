/*
 * Tests the settings window and library maintenance: theme choice, manual backup with Replace
 * restore, Add restore and restoring preferences, automatic weekly backup, and moving the library
 * to a new folder. OpenSection opens settings with Ctrl+Comma and clicks a section button by its
 * content. Answer drives an awaited window operation while clicking the named button of any dialog
 * it shows.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Notas.Core;
using Notas.Desktop;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;
using Xunit;

namespace Notas.Tests;

public class SettingsTests
{
    /// <summary>Awaits task, clicking the action button of the window's dialog as a user would.</summary>
    static async Task Answer(Window owner, Task task, string action)
    {
        // Polls every 20 ms while the task runs. It clicks the first matching button across all
        // owned dialogs, and does nothing while none exists. The final await rethrows any failure
        // of the task.
        while (!task.IsCompleted)
        {
            owner.OwnedWindows.OfType<AppDialogWindow>().SelectMany(x => x.Actions.Children.OfType<Button>())
                .FirstOrDefault(x => Equals(x.Content, action))?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(20);
        }
        await task;
    }

    static void OpenSection(Window window, string section)
    {
        window.KeyPressQwerty(PhysicalKey.Comma, RawInputModifiers.Control);
        window.GetLogicalDescendants().OfType<Button>().Single(x => Equals(x.Content, section)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task ChoosingTheDarkThemeSavesAndAppliesIt()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        OpenSection(window, "Aparência");
        // Checking the radio button is enough to both persist the theme and apply it to the
        // window.
        window.GetLogicalDescendants().OfType<RadioButton>().Single(x => AutomationProperties.GetName(x) == "Escuro").IsChecked = true;
        Assert.Equal("Escuro", app.Settings.Load().Theme);
        Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
        // Escape closes settings, so no section button is left in the tree.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.DoesNotContain(window.GetLogicalDescendants().OfType<Button>(), x => Equals(x.Content, "Aparência"));
    }

    [AvaloniaFact]
    public async Task ManualBackupWritesAZipThatReplaceModeRestores()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var zip = Path.Combine(app.Root, "manual.zip");
        // A manual backup through the window also records LastBackup in the settings.
        await Answer(app.Window, app.Window.BackupToAsync(zip), "Concluir");
        Assert.NotNull(app.Settings.Load().LastBackup);
        var deleted = app.Model.Notes[0];
        // A note deleted after the backup has to be brought back by the restore.
        await app.Model.Store.DeleteAsync(deleted.Id);
        var preview = await BackupPreviewReader.ReadAsync(zip);
        var result = await app.Window.RestoreChosenAsync(new RestoreChoice(RestoreDestination.CurrentLibrary, true, false, zip, preview, LibraryRestoreMode.Replace));
        Assert.Contains(app.Model.Notes, x => x.Id == deleted.Id);
        Assert.Equal(preview.NoteCount, result!.NoteCount);
        Assert.Equal(preview.NoteCount, app.Model.Notes.Count);
        // Replace first writes exactly one pre-restore zip into the library's backups folder.
        Assert.Single(Directory.GetFiles(Path.Combine(app.Root, "backups"), "antes-da-restauracao-*.zip"));
    }

    [AvaloniaFact]
    public async Task AddRestoresBesideAndPreferencesComeBackOnlyWhenAsked()
    {
        await using var app = await DesktopHarness.OpenAsync();
        // The backup takes the saved preferences; the window keeps its own until a restore brings them.
        app.Settings.Save(new Preferences { Theme = "Escuro" });
        var zip = Path.Combine(app.Root, "backup.zip");
        await app.Model.Store.BackupAsync(zip);
        var add = new RestoreChoice(RestoreDestination.CurrentLibrary, false, false, zip, await BackupPreviewReader.ReadAsync(zip), LibraryRestoreMode.Add);
        var ids = app.Model.Notes.Select(x => x.Id).ToHashSet();
        await app.Window.RestoreChosenAsync(add);
        // Add keeps the existing notes and adds a copy of each, doubling the count while every
        // original id survives.
        Assert.Equal(2 * ids.Count, app.Model.Notes.Count);
        Assert.Subset(app.Model.Notes.Select(x => x.Id).ToHashSet(), ids);
        Assert.NotEqual(ThemeVariant.Dark, app.Window.ActualThemeVariant);
        // Add combined with restoring preferences is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => app.Window.RestoreChosenAsync(add with { RestorePreferences = true }));
        // Replace with preferences brings the count back to the backup's notes and applies the
        // dark theme.
        var result = await app.Window.RestoreChosenAsync(add with { Mode = LibraryRestoreMode.Replace, RestorePreferences = true });
        Assert.Equal(ids.Count, app.Model.Notes.Count);
        Assert.Equal(ThemeVariant.Dark, app.Window.ActualThemeVariant);
        Assert.StartsWith("Aparência e editor recuperados", result!.PreferencesStatus);
    }

    [AvaloniaFact]
    public async Task AutomaticBackupRunsWhenDueAndItsStatusShows()
    {
        await using var app = await DesktopHarness.OpenAsync(new Preferences { WeeklyBackup = true });
        OpenSection(app.Window, "Armazenamento e backup");
        var folder = Path.Combine(app.Root, "backups", "automaticos");
        await app.Window.RunAutomaticBackupAsync();
        // The second run produces no second zip in the automatic folder.
        await app.Window.RunAutomaticBackupAsync();
        Assert.Single(Directory.GetFiles(folder, "auto-*.zip"));
        var texts = app.Window.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text).ToArray();
        Assert.Contains(texts, x => x?.StartsWith("Último backup automático: ") == true);
        // The storage section shows the last automatic backup, the backup folder and the library
        // path as text.
        Assert.Contains(folder, texts);
        Assert.Contains(app.Library, texts);
    }

    [AvaloniaFact]
    public async Task ChangingTheLocationCopiesTheLibraryAndTheNewWindowWorksOnIt()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var destination = Path.Combine(app.Root, "movida");
        var ids = app.Model.Notes.Select(x => x.Id).Order().ToArray();
        MainWindow? next = null;
        // The class handler captures the MainWindow that opens after the move, and disposing it
        // stops the capture.
        using (Window.WindowOpenedEvent.AddClassHandler<MainWindow>((window, _) => next = window))
            await Answer(app.Window, app.Window.ChangeLibraryLocationAsync(destination), "Copiar e alterar");
        Assert.Equal(destination, app.Settings.Load().LibraryLocation);
        app.Window = next!;
        // The harness is pointed at the new window, which must finish starting before its model is
        // read.
        await next!.Starting;
        Assert.Equal(destination, app.Model.Store.LibraryPath);
        Assert.Equal(ids, app.Model.Notes.Select(x => x.Id).Order());
        var created = await app.Model.CreateAsync(MainViewModel.BlankTemplate);
        // A note created in the new window exists only at the destination. The library was copied,
        // and the old store stays unchanged.
        Assert.Contains(await new SqliteNoteStore(destination, false).GetNotesAsync(), x => x.Id == created.Id);
        Assert.DoesNotContain(await new SqliteNoteStore(app.Library, false).GetNotesAsync(), x => x.Id == created.Id);
    }
}
