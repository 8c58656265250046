using System.Data.Common;
using System.Text.Json;
using Notas.Application;
using Notas.Core;
using Notas.Infrastructure;

namespace Notas.Desktop.ViewModels;

/// <summary>Autosave, save status and drafts.</summary>
public sealed partial class MainViewModel
{
    private RecoveryJournal? journal;
    // The latest text of the open note that the store does not hold yet.
    private Note? pending;
    private readonly SemaphoreSlim saving = new(1, 1);
    private string? saveError;

    private RecoveryJournal Journal => journal ??= new RecoveryJournal(Store.LibraryPath);

    /// <summary>True while the open note has text the store does not hold yet.</summary>
    public bool HasPendingChanges => pending is not null;

    /// <summary>
    /// Takes the title and text typed into the open note; a real change gets UpdatedAt = now and
    /// waits for FlushLatestAsync. Notes in the trash are read-only.
    /// </summary>
    public void Edit(string title, string markdown)
    {
        if (Current is null || Trash) return;
        var basis = pending?.Id == Current.Id ? pending : Current;
        if (basis.Title == title && basis.Markdown == markdown) return;
        pending = basis with { Title = title, Markdown = markdown, UpdatedAt = DateTimeOffset.Now };
        Body = markdown;
        SaveStatus = "Salvando…";
    }

    /// <summary>
    /// Saves the latest text of the open note; false when it could not be saved. A draft is kept
    /// in the recovery folder until the store holds the text.
    /// </summary>
    public async Task<bool> FlushLatestAsync()
    {
        await saving.WaitAsync();
        try
        {
            // Edits typed while a save runs are saved by the next round.
            while (pending is { } note)
            {
                SaveStatus = "Salvando…";
                try
                {
                    try { await Journal.WriteAsync(note); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    await Store.SaveAsync(note);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DbException or InvalidOperationException)
                {
                    SaveStatus = "Não salvo — tentando novamente";
                    Error = saveError = "Não foi possível salvar: " + ex.Message;
                    return false;
                }
                try { Journal.Remove(note.Id); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                if (ReferenceEquals(pending, note)) pending = null;
                if (Current?.Id == note.Id) Current = note;
                // The saved note leads its list, as in the store's order by last change.
                if (contextNotes.Any(x => x.Id == note.Id))
                {
                    contextNotes = [note, .. contextNotes.Where(x => x.Id != note.Id)];
                    ApplyFilter();
                }
                SaveStatus = "Salvo";
                if (Error == saveError) Error = "";
            }
            return true;
        }
        finally { saving.Release(); }
    }

    /// <summary>
    /// Recovers the drafts a crash left in the library's recovery folder. A draft the store refuses
    /// (older than the saved note, or unreadable) stays on disk.
    /// </summary>
    public static async Task RecoverDraftsAsync(INoteStore store)
    {
        var journal = new RecoveryJournal(store.LibraryPath);
        if (!Directory.Exists(journal.DirectoryPath)) return;
        foreach (var file in Directory.GetFiles(journal.DirectoryPath, "*.json"))
        {
            try
            {
                var draft = JsonSerializer.Deserialize<Note>(await File.ReadAllTextAsync(file)) ?? throw new InvalidDataException();
                await store.RecoverDraftAsync(draft);
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or DbException) { }
        }
    }
}
