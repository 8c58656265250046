/*
 * Routes window key presses to note, search, layout and formatting commands, and loads a chosen
 * note into the editor and its panels. Key handling checks guard flags first: during a library
 * restore every key is consumed, a pending close lets keys pass untouched, and keys already
 * handled elsewhere are ignored. Shortcuts are tested in a fixed order, so a narrower combination
 * must sit above a broader one that shares its key. OpenNote asks the view model to open the note,
 * then copies its body, read-only state and trash details into the editor, header, preview and
 * attachments, holding a selecting flag so calls cannot overlap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using Notas.Application;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;

namespace Notas.Desktop;
public partial class MainWindow
{
    private async void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Marking the key handled before returning means no branch below runs for any key while
        // the restore is in progress.
        if (this.restoringLibrary)
        {
            e.Handled = true;
            return;
        }
        if (this.closingPending)
            return;
        if (e.Handled)
            return;
        // With search open, Ctrl+D and Ctrl+P, with or without Shift, are consumed here, before
        // the favorite and pin branches further down can see them.
        if (this.SearchPanel.IsVisible && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.Key == Key.D || e.Key == Key.P)
            {
                e.Handled = true;
                return;
            }
        }
        // Escape closes search only while the library drawer is shut; with the drawer open it
        // falls through to the general Escape branch, which closes the drawer first.
        if (this.SearchPanel.IsVisible && e.Key == Key.Escape && !this.LibraryDrawer.IsVisible)
        {
            this.CloseSearch(true);
            e.Handled = true;
            return;
        }
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (control && e.Key == Key.N)
        {
            this.NewNote(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.K)
        {
            this.OpenCommands(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.F)
        {
            // Ctrl+Shift+F opens global search; plain Ctrl+F closes any open search and shows the
            // in-note find bar instead.
            if (shift)
            {
                this.GlobalSearch(this, new RoutedEventArgs());
            }
            else
            {
                this.CloseSearch(false);
                this.ShowFind();
            }
            e.Handled = true;
            return;
        }
        if (control && shift && e.Key == Key.B)
        {
            this.ToggleLibrary(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (control && shift && e.Key == Key.L)
        {
            this.ToggleList(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.OemComma)
        {
            this.OpenSettings(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Formatting keys need keyboard focus inside the editor. Ctrl+Shift+B and Ctrl+Shift+L
        // were taken above by the library and list toggles, so these branches only see Ctrl+B and
        // Ctrl+L without Shift.
        if (control && this.Editor.IsKeyboardFocusWithin && e.Key == Key.B)
        {
            this.Wrap("**", "**", "texto");
            e.Handled = true;
            return;
        }
        if (control && this.Editor.IsKeyboardFocusWithin && e.Key == Key.I)
        {
            this.Wrap("*", "*", "texto");
            e.Handled = true;
            return;
        }
        if (control && this.Editor.IsKeyboardFocusWithin && shift && e.Key == Key.X)
        {
            this.Wrap("~~", "~~", "texto");
            e.Handled = true;
            return;
        }
        if (control && this.Editor.IsKeyboardFocusWithin && e.Key == Key.L)
        {
            this.Wrap("[", "](https://)", "texto do link");
            e.Handled = true;
            return;
        }
        if (control && this.Editor.IsKeyboardFocusWithin && shift && e.Key == Key.C)
        {
            this.Prefix("- [ ] ");
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.D)
        {
            this.ToggleFavorite(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (control && shift && e.Key == Key.P)
        {
            this.TogglePin(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.D1)
        {
            this.SetMode("Editar");
            e.Handled = true;
            return;
        }
        // Ctrl+Alt+2 is the heading shortcut the toolbar names; like the other formatting keys it
        // acts only with focus in the editor.
        if (control && e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key == Key.D2)
        {
            if (this.Editor.IsKeyboardFocusWithin)
                this.Prefix("## ");
            e.Handled = true;
            return;
        }
        // This test does not exclude Alt, so it must stay below the Ctrl+Alt+2 branch or the
        // heading shortcut would switch modes.
        if (control && e.Key == Key.D2)
        {
            this.SetMode("Dividir");
            e.Handled = true;
            return;
        }
        if (control && e.Key == Key.D3)
        {
            this.SetMode("Ler");
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F11)
        {
            this.ToggleFocus();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F6)
        {
            // The Shift state is passed on, so F6 and Shift+F6 reach the same method with a
            // different argument.
            this.CycleWorkspaceFocus(shift);
            e.Handled = true;
            return;
        }
        // Escape closes one layer per press, in the order drawer, find panel, focus mode, and
        // leaves the key unhandled so it keeps routing.
        if (e.Key == Key.Escape)
        {
            if (this.LibraryDrawer.IsVisible)
                this.CloseLibraryDrawer();
            else if (this.FindPanel.IsVisible)
                this.CloseFind(this, new RoutedEventArgs());
            else if (this.focusMode)
                this.ExitFocus(this, new RoutedEventArgs());
            return;
        }
        // Delete only acts while focus is in the note list; Guard wraps the trash-or-restore
        // operation.
        if (e.Key == Key.Delete && this.NoteList.IsKeyboardFocusWithin)
        {
            await this.Guard(this.TrashOrRestore);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs the note search through Guard each time the search text changes.
    /// </summary>
    private async void OnSearchChanged()
    {
        await this.Guard(this.NoteSearch);
    }

    private async Task OpenNote(Note? note)
    {
        // A call made while another open is running returns at once rather than queueing;
        // disabling the list blocks new picks until finally re-enables it.
        if (this.selecting)
            return;
        this.selecting = true;
        this.NoteList.IsEnabled = false;
        try
        {
            await this.vm.OpenAsync(note);
            this.ClearDropPreview();
            if (note is not null)
            {
                // Matches by Id rather than by reference, so Selected is set to the object held in
                // Notes; if none matches, Selected is left as it was.
                var current = this.vm.Notes.FirstOrDefault(candidate => candidate.Id == note.Id);
                if (current is not null)
                    this.vm.Selected = current;
            }
            this.findPosition = 0;
            // changingEditor marks the text assignment as programmatic, and clearing the undo
            // stack stops Ctrl+Z from bringing back the previous note's text.
            this.changingEditor = true;
            this.Editor.Text = this.vm.Body;
            this.Editor.Document.UndoStack.ClearAll();
            this.changingEditor = false;
            // Notes in the trash are read-only in body and title and are forced into Ler mode
            // below.
            this.Editor.IsReadOnly = this.vm.Trash;
            this.TitleInput.IsReadOnly = this.vm.Trash;
            this.EmptyPanel.IsVisible = note is null;
            this.TrashNotice.IsVisible = this.vm.Trash && note is not null;
            if (note is not null && this.vm.Trash)
                this.TrashDescription.Text = TrashPresentation.Description(note, this.vm.Folders, this.preferences.AutomaticTrashCleanup, DateTimeOffset.Now);
            if (this.vm.Trash)
                this.SetMode("Ler");
            this.UpdateHeader();
            this.RenderPreview();
            // Attachments are reloaded only when their panel is showing.
            if (this.AttachmentsPanel.IsVisible)
                await this.LoadAttachments();
        }
        catch
        {
            // On failure, Selected falls back to the list entry with the requested Id, or null
            // when there is none or note was null, and the exception is rethrown.
            this.vm.Selected = this.vm.Notes.FirstOrDefault(candidate => candidate.Id == note?.Id);
            throw;
        }
        finally
        {
            this.selecting = false;
            this.NoteList.IsEnabled = true;
        }
    }
}
