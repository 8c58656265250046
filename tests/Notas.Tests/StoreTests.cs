/*
 * Exercises SqliteNoteStore against its own library under the system temp folder: demo seeding,
 * trash and purge, accent-insensitive search with filters and paging, attachments, tags, folder
 * deletion, draft recovery and the single-session lock. xUnit builds a new instance per test, so
 * each test gets its own GUID-named root, and Dispose removes that whole tree recursively. Most
 * tests start from SeededAsync, which initializes the shared store and loads the demo library.
 * They read single notes back through NoteAsync, which looks in both the live and the trashed
 * lists.
 */
using Notas.Core;
using Notas.Infrastructure;
using Xunit;

namespace Notas.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so every instance gets a distinct root
    /// name.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "notas-test-" + Guid.NewGuid().ToString("N"));
    readonly SqliteNoteStore store;

    /// <summary>
    /// The library sits in a subfolder of root, so Dispose removes it together with scratch files
    /// such as receita.txt; the second argument is true here and false for the read-only preview
    /// further down.
    /// </summary>
    public StoreTests() => store = new SqliteNoteStore(Path.Combine(root, "biblioteca"), true);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Initializes before seeding and returns the same shared store, so callers can go on using the
    /// field.
    /// </summary>
    async Task<SqliteNoteStore> SeededAsync()
    {
        await store.InitializeAsync();
        await DemoLibrary.SeedAsync(store);
        return store;
    }

    /// <summary>
    /// Concatenates the default list with the trashed list (argument true), so a note is found in
    /// either state; Single throws if the id is absent or appears twice.
    /// </summary>
    async Task<Note> NoteAsync(string id) => (await store.GetNotesAsync()).Concat(await store.GetNotesAsync(true)).Single(x => x.Id == id);

    [Fact]
    public async Task DemoSeedsOnceAndReadsBackReadOnly()
    {
        await SeededAsync();
        var first = await store.GetNotesAsync();
        // Initializing and seeding a second time must leave the same eight notes, so seeding an
        // existing library is expected to add nothing.
        await store.InitializeAsync();
        await DemoLibrary.SeedAsync(store);
        var notes = await store.GetNotesAsync();
        Assert.Equal(8, notes.Count);
        // Tags are set to null on both sides, so the record comparison covers only the remaining
        // fields.
        Assert.Equal(first.Select(x => x with { Tags = null }), notes.Select(x => x with { Tags = null }));
        Assert.Equal(["Planejamento da semana", "Lista de compras"], notes.Take(2).Select(x => x.Title));
        Assert.Equal(["planejamento"], notes[0].Tags!);
        // A note with no tags reads back as null rather than as an empty collection.
        Assert.Null(notes.Single(x => x.Id == "pao").Tags);
        // The preview opens a copy read-only, without InitializeAsync.
        var preview = new SqliteNoteStore(store.LibraryPath, false);
        // The second store is never initialized and still reads folders and tags from the library
        // written by the first.
        var folders = await preview.GetFoldersAsync();
        Assert.Equal(8, folders.Count);
        Assert.Equal(new Folder("reunioes", "Reuniões", "trabalho"), folders[2]);
        // Tags come back once each, in alphabetical order.
        Assert.Equal(["compras", "estudo", "ideias", "leitura", "planejamento", "reunião"], await preview.GetTagsAsync());
        // Writing through the store opened with false fails inside SQLite, and the test takes this
        // as the store being read-only.
        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => preview.TrashAsync("pao"));
        Assert.True(File.Exists(Path.Combine(store.LibraryPath, "manifest.json")));
    }

    [Fact]
    public async Task TrashRestoreAndPurgeByDateWithAttachments()
    {
        await SeededAsync();
        // Trashing moves 'pao' into the list returned for true and out of the default list;
        // restoring empties the trash again.
        await store.TrashAsync("pao");
        Assert.Equal(["pao"], (await store.GetNotesAsync(true)).Select(x => x.Id));
        Assert.DoesNotContain(await store.GetNotesAsync(), x => x.Id == "pao");
        await store.RestoreAsync("pao");
        Assert.Empty(await store.GetNotesAsync(true));

        var source = Path.Combine(root, "receita.txt");
        File.WriteAllText(source, "farinha");
        await store.AttachAsync("pao", source);
        // SaveAsync with DeletedAt backdated by 31 days puts 'pao' in the trash past the 30-day
        // cutoff, while 'livros', trashed just now, stays newer than the cutoff.
        await store.SaveAsync(await NoteAsync("pao") with { DeletedAt = DateTimeOffset.UtcNow.AddDays(-31) });
        await store.TrashAsync("livros");
        // PurgeTrashAsync returns how many notes it removed: here 1, 'pao', whose attachment
        // folder and count entry go with it.
        Assert.Equal(1, await store.PurgeTrashAsync(DateTimeOffset.UtcNow.AddDays(-30)));
        Assert.Equal(["livros"], (await store.GetNotesAsync(true)).Select(x => x.Id));
        Assert.False(Directory.Exists(Path.Combine(store.LibraryPath, "anexos", "pao")));
        Assert.Empty(await store.GetAttachmentCountsAsync());
        // DeleteAsync removes 'livros' straight from the trash.
        await store.DeleteAsync("livros");
        Assert.Empty(await store.GetNotesAsync(true));
    }

    [Fact]
    public async Task SearchIgnoresAccentsAndHonoursFiltersAndPages()
    {
        await SeededAsync();
        // Local helper that keeps only the note ids of the hits, in the order SearchAsync returns
        // them.
        async Task<string[]> Ids(string query, string? folder = null, string? tag = null) => (await store.SearchAsync(query, folder, tag)).Select(x => x.Note.Id).ToArray();
        // Upper case with an accent still finds 'compras', the unaccented 'reuniao' still matches,
        // and the fragment 'ransporte' finds nothing.
        Assert.Equal(["compras"], await Ids("CAFÉ"));
        Assert.Equal(["reuniao"], await Ids("reuniao"));
        Assert.Empty(await Ids("ransporte"));
        // Every term must match: 'tcp camada' finds one note and 'tcp horta' none.
        Assert.Equal(["redes-nota"], await Ids("tcp camada"));
        Assert.Empty(await Ids("tcp horta"));
        // The folder filter 'trabalho' also returns 'ideias', which lives in its subfolder
        // 'horta', so the filter reaches into subfolders.
        Assert.Equal(["reuniao", "ideias"], await Ids("horta", "trabalho"));
        Assert.Empty(await Ids("horta", "estudos"));
        // The tag filter ignores case.
        Assert.Equal(["ideias"], await Ids("horta", tag: "IDEIAS"));
        await store.TrashAsync("ideias");
        // Once 'ideias' is trashed it leaves the results, and the unfiltered search returns
        // 'semana' before 'reuniao'.
        Assert.Equal(["semana", "reuniao"], await Ids("horta"));
        // With 1 and 1 as the last two arguments only the second hit, 'reuniao', is returned.
        Assert.Equal(["reuniao"], (await store.SearchPageAsync("horta", null, null, 1, 1)).Select(x => x.Note.Id));
        // A token that is already cancelled makes the page query throw OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => store.SearchPageAsync("horta", null, null, 0, 10, new CancellationToken(true)));
    }

    [Fact]
    public async Task AttachmentRemovalIsRefusedWhileLinked()
    {
        await SeededAsync();
        var source = Path.Combine(root, "foto da horta.PNG");
        // 1536 zero bytes, so the stored size can be checked against a known length.
        File.WriteAllBytes(source, new byte[1536]);
        var file = await store.AttachAsync("semana", source);
        var stored = Path.Combine(store.LibraryPath, "anexos", "semana", file.StoredName);
        // Name keeps the original file name, while the stored file keeps its extension in lower
        // case.
        Assert.Equal(("foto da horta.PNG", 1536L, ".png"), (file.Name, file.Size, Path.GetExtension(file.StoredName)));
        Assert.True(File.Exists(stored));
        Assert.Equal([file], await store.GetAttachmentsAsync("semana"));
        Assert.Equal(1, (await store.GetAttachmentCountsAsync())["semana"]);

        var note = await NoteAsync("semana");
        // Linking the stored file from the Markdown makes removal throw InvalidOperationException
        // and leaves the file in place; saving the original text drops the link, and removal then
        // deletes both the file and the record.
        await store.SaveAsync(note with { Markdown = $"Veja ![{file.Name}](anexos/semana/{file.StoredName}) aqui." });
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.RemoveAttachmentAsync("semana", file.Id));
        Assert.True(File.Exists(stored));
        await store.SaveAsync(note);
        await store.RemoveAttachmentAsync("semana", file.Id);
        Assert.False(File.Exists(stored));
        Assert.Empty(await store.GetAttachmentsAsync("semana"));
    }

    [Fact]
    public async Task TagsAreRenamedAndDeletedIgnoringCase()
    {
        await SeededAsync();
        // Gives 'ideias' both tags, so the rename and the delete each touch it.
        await store.SaveAsync(await NoteAsync("ideias") with { Tags = ["ideias", "Reunião"] });
        // Rename and delete match tag names ignoring case, including the accented letter;
        // afterwards both 'reuniao' and 'ideias' carry only 'encontros'.
        await store.RenameTagAsync("REUNIÃO", "encontros");
        await store.DeleteTagAsync("Ideias");
        Assert.Equal(["encontros"], (await NoteAsync("reuniao")).Tags!);
        Assert.Equal(["encontros"], (await NoteAsync("ideias")).Tags!);
        Assert.Equal(["compras", "encontros", "estudo", "leitura", "planejamento"], await store.GetTagsAsync());
    }

    [Fact]
    public async Task DeletingAFolderMovesItsNotesAndSubfoldersUp()
    {
        await SeededAsync();
        // Making 'trabalho' a child of its own subfolder 'horta' is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveFolderAsync(new Folder("trabalho", "Trabalho", "horta")));
        // 'ideias' is trashed first, so the move to the parent folder is shown to apply to trashed
        // notes as well.
        await store.TrashAsync("ideias");
        await store.DeleteFolderAsync("horta");
        Assert.Equal("trabalho", (await NoteAsync("ideias")).FolderId);
        // With 'trabalho' deleted as well, its notes have no folder and its subfolder 'reunioes'
        // moves to the top level.
        await store.DeleteFolderAsync("trabalho");
        var folders = await store.GetFoldersAsync();
        Assert.DoesNotContain(folders, x => x.Id is "trabalho" or "horta");
        Assert.Null(folders.Single(x => x.Id == "reunioes").ParentId);
        Assert.Null((await NoteAsync("ideias")).FolderId);
        // No note is deleted along with a folder: live plus trashed notes still total eight.
        Assert.Equal(8, (await store.GetNotesAsync()).Count + (await store.GetNotesAsync(true)).Count);
    }

    [Fact]
    public async Task DraftIsRecoveredUnlessStaleOrInvalid()
    {
        await SeededAsync();
        var saved = await NoteAsync("compras");
        // A draft one minute newer than the saved note is written to the store and returned
        // unchanged.
        var draft = saved with { Markdown = "Café e pão", UpdatedAt = saved.UpdatedAt.AddMinutes(1) };
        Assert.Equal(draft, await store.RecoverDraftAsync(draft));
        Assert.Equal("Café e pão", (await NoteAsync("compras")).Markdown);
        // A draft that is not newer than the saved note, or whose id is 'CON', throws
        // InvalidDataException and leaves the saved text as it was.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.RecoverDraftAsync(saved with { Markdown = "antigo" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.RecoverDraftAsync(saved with { Id = "CON" }));
        Assert.Equal("Café e pão", (await NoteAsync("compras")).Markdown);
    }

    [Fact]
    public async Task ASecondSessionIsRefusedUntilTheFirstEnds()
    {
        // Both stores point at the same library; while the first holds its session, the second
        // gets an IOException mentioning 'outra janela', and once the using block ends the second
        // can take and release its own session.
        await store.InitializeAsync();
        var other = new SqliteNoteStore(store.LibraryPath, true);
        using (store.AcquireSession())
            Assert.Contains("outra janela", Assert.Throws<IOException>(() => other.AcquireSession()).Message);
        other.AcquireSession().Dispose();
    }
}
