/*
 * Exercises backup, preview and restore of a library, automatic backups, Markdown import and
 * export on a SqliteNoteStore whose settings are kept in a config folder beside the library. Each
 * test gets a fresh folder from CreateTempSubdirectory, and Dispose deletes it with everything
 * under it. SeededAsync builds the usual starting point, and AllAsync joins the live and trashed
 * lists so that counts cover the whole library. Steps turns a lambda into an IProgress, letting a
 * test record restore phases or react to them, and Clock is a TimeProvider whose time the test
 * moves forward to make automatic backups fall due.
 */
using System.IO.Compression;
using Notas.Core;
using Notas.Infrastructure;
using Xunit;

namespace Notas.Tests;

public sealed class TransferTests : IDisposable
{
    /// <summary>
    /// The folder already exists on creation, so Write can place source files beside the library,
    /// and backups taken before a restore or import end up in root/backups.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("notas-test-").FullName;
    readonly SqliteNoteStore store;

    /// <summary>
    /// Settings points at root/config, outside the library folder; the preferences saved there are
    /// what appears in backups as preferencias.json.
    /// </summary>
    public TransferTests() => store = new SqliteNoteStore(Path.Combine(root, "biblioteca"), true) { Settings = new SettingsStore(Path.Combine(root, "config")) };

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Report runs the lambda directly on the reporting call, unlike Progress&lt;T&gt;, which posts
    /// it; phases are therefore recorded in order, and a cancel issued from Report is already set
    /// when the restore goes on.
    /// </summary>
    sealed class Steps(Action<RestoreProgress> report) : IProgress<RestoreProgress> { public void Report(RestoreProgress value) => report(value); }

    /// <summary>
    /// Now starts at the real current time and is a public field, so the test can move it forward;
    /// GetUtcNow returns it as is.
    /// </summary>
    sealed class Clock : TimeProvider { public DateTimeOffset Now = DateTimeOffset.UtcNow; public override DateTimeOffset GetUtcNow() => Now; }

    /// <summary>
    /// Creates any missing parent folders under root, writes the text and returns the full path.
    /// </summary>
    string Write(string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The demo library, "pao" in the trash and a photo attached to and linked from "semana".</summary>
    async Task<Attachment> SeededAsync()
    {
        await store.InitializeAsync();
        await DemoLibrary.SeedAsync(store);
        await store.TrashAsync("pao");
        var photo = await store.AttachAsync("semana", Write("foto.png", "png"));
        var semana = (await store.GetNotesAsync()).Single(x => x.Id == "semana");
        // The Markdown links the stored photo through a relative anexos/semana/ path, so the
        // attachment counts as in use by the text.
        await store.SaveAsync(semana with { Markdown = $"![foto](anexos/semana/{photo.StoredName})\n" });
        return photo;
    }

    async Task<Note[]> AllAsync() => [.. await store.GetNotesAsync(), .. await store.GetNotesAsync(true)];

    [Fact]
    public async Task BackupPreviewsAndRestoresByAddingAndByReplacing()
    {
        var photo = await SeededAsync();
        // LibraryLocation is set here so that the restore can be shown to hand it back cleared.
        store.Settings!.Save(new Preferences { Theme = "Escuro", LibraryLocation = "/minha" });
        var zip = Path.Combine(root, "backup.zip");
        // The backup is taken while this store holds its session, yet the lock file must stay out
        // of the archive.
        using (store.AcquireSession()) Assert.Equal(zip, await store.BackupAsync(zip));
        using (var archive = ZipFile.OpenRead(zip))
        {
            var names = archive.Entries.Select(x => x.FullName).ToArray();
            Assert.Contains("manifest.json", names);
            Assert.Contains("notas.db", names);
            Assert.Contains("preferencias.json", names);
            Assert.Contains($"anexos/semana/{photo.StoredName}", names);
            Assert.DoesNotContain(names, x => x.Contains("sessao.lock"));
            // Seven notes/ entries match the seven live notes; 'pao', which is in the trash, has
            // no Markdown copy.
            Assert.Equal(7, names.Count(x => x.StartsWith("notes/")));
            using var copy = new StreamReader(archive.GetEntry("notes/Planejamento da semana.md")!.Open());
            // In the Markdown copy the link gains ../, so it resolves from inside notes/ to the
            // anexos folder at the root of the archive.
            Assert.Equal($"# Planejamento da semana\n\n![foto](../anexos/semana/{photo.StoredName})\n", copy.ReadToEnd());
        }
        // Only backup.zip exists afterwards, so no temporary file is left beside it.
        Assert.Single(Directory.GetFiles(root, "backup*"));

        var preview = await BackupPreviewReader.ReadAsync(zip);
        // The tuple reads: 7 live notes, 1 trashed, 8 folders, 1 attachment, preferences present,
        // not a legacy backup.
        Assert.Equal((7, 1, 8, 1, true, false), (preview.NoteCount, preview.TrashCount, preview.FolderCount, preview.AttachmentCount, preview.HasPreferences, preview.LegacyBackup));
        Assert.NotNull(preview.CreatedAt);
        // The untouched file passes; the end of the test appends one byte and expects
        // InvalidDataException from the same check.
        await BackupPreviewReader.EnsureUnchangedAsync(zip, preview);

        var compras = (await AllAsync()).Single(x => x.Id == "compras");
        // Changing 'compras' before an Add restore shows that Add keeps current notes: the result
        // is 16 notes, 8 already present plus 8 from the archive, and 'mudou' survives.
        await store.SaveAsync(compras with { Markdown = "mudou" });
        var phases = new List<RestorePhase>();
        // With true a backup is taken first, leaving one antes-da-restauracao zip in root/backups,
        // and every RestorePhase value is reported in enum order; the Replace below passes false
        // and gets no PreBackup phase.
        var added = await store.RestoreBackupAsync(zip, LibraryRestoreMode.Add, true, new Steps(p => phases.Add(p.Phase)));
        Assert.Equal(Enum.GetValues<RestorePhase>(), phases);
        // The backed-up preferences come back with LibraryLocation cleared and no status, and the
        // library path is unchanged.
        Assert.Equal(("Escuro", (string?)null, (string?)null), (added.BackupPreferences!.Theme, added.BackupPreferences.LibraryLocation, added.PreferencesStatus));
        Assert.Equal(store.LibraryPath, added.LibraryPath);
        Assert.Single(Directory.GetFiles(Path.Combine(root, "backups"), "antes-da-restauracao-*.zip"));
        var notes = await AllAsync();
        Assert.Equal(16, notes.Length);
        Assert.Equal(8, (await store.GetFoldersAsync()).Count);
        Assert.Contains(notes, x => x.Id == "compras" && x.Markdown == "mudou");
        // The added copy of 'semana' gets its own id, and both its link and its attachment folder
        // follow that id.
        var copyOfSemana = notes.Single(x => x.Title == "Planejamento da semana" && x.Id != "semana");
        Assert.Equal($"![foto](anexos/{copyOfSemana.Id}/{photo.StoredName})\n", copyOfSemana.Markdown);
        Assert.True(File.Exists(Path.Combine(store.LibraryPath, "anexos", copyOfSemana.Id, photo.StoredName)));

        phases.Clear();
        // Replace leaves exactly the eight backed-up notes, undoes 'mudou' and removes the
        // attachment folder that the Add created.
        await store.RestoreBackupAsync(zip, LibraryRestoreMode.Replace, false, new Steps(p => phases.Add(p.Phase)));
        Assert.DoesNotContain(RestorePhase.PreBackup, phases);
        notes = await AllAsync();
        Assert.Equal(8, notes.Length);
        Assert.NotEqual("mudou", notes.Single(x => x.Id == "compras").Markdown);
        Assert.False(Directory.Exists(Path.Combine(store.LibraryPath, "anexos", copyOfSemana.Id)));

        // One appended byte changes the file, so it no longer matches the earlier preview.
        File.AppendAllText(zip, "x");
        await Assert.ThrowsAsync<InvalidDataException>(() => BackupPreviewReader.EnsureUnchangedAsync(zip, preview));
    }

    [Fact]
    public async Task ACancelledRestoreLeavesTheLibraryAsItWas()
    {
        var photo = await SeededAsync();
        var zip = await store.BackupAsync(Path.Combine(root, "backup.zip"));
        // A backup whose token is already cancelled leaves neither outro.zip nor any other outro
        // entry in root.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.BackupWithProgressAsync(Path.Combine(root, "outro.zip"), null, new CancellationToken(true)));
        Assert.Empty(Directory.GetFileSystemEntries(root, "outro*"));
        // A note saved after the backup makes the library differ from the archive, so a restore
        // that went through would show up in the comparison.
        await store.SaveAsync(new Note("nova", "Nova", "texto", null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, false, false, null, null));
        var before = await AllAsync();
        foreach (var mode in new[] { LibraryRestoreMode.Add, LibraryRestoreMode.Replace })
        {
            using var cancellation = new CancellationTokenSource();
            // Cancellation happens when the Publishing phase is reported; for both modes the
            // notes, the attachment folders and the photo must be as before.
            var steps = new Steps(p => { if (p.Phase == RestorePhase.Publishing) cancellation.Cancel(); });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.RestoreBackupAsync(zip, mode, false, steps, cancellation.Token));
            Assert.Equal(before.Select(x => (x.Id, x.Markdown)), (await AllAsync()).Select(x => (x.Id, x.Markdown)));
            Assert.Equal(["semana"], Directory.GetDirectories(Path.Combine(store.LibraryPath, "anexos")).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(store.LibraryPath, "anexos", "semana", photo.StoredName)));
            // The cancelled restore leaves no folder in root besides the library.
            Assert.Equal(["biblioteca"], Directory.GetDirectories(root).Select(Path.GetFileName));
        }
    }

    [Fact]
    public async Task AutomaticBackupSavesWhenDueAndKeepsFiveCopies()
    {
        await SeededAsync();
        var clock = new Clock();
        var backups = new AutomaticBackups(store, clock);
        // The first run saves a backup; an immediate second run reports NotDue.
        Assert.Equal(AutomaticBackupOutcome.Saved, (await backups.RunIfDueAsync(true, () => Task.FromResult(true))).Outcome);
        Assert.Equal(AutomaticBackupOutcome.NotDue, (await backups.RunIfDueAsync(true, () => Task.FromResult(true))).Outcome);
        AutomaticBackupResult result = null!;
        // Each of five 8-day steps makes a run due: copies grow to six by the fifth, so that run
        // removes one and five remain, with no warning.
        for (var i = 0; i < 5; i++)
        {
            clock.Now = clock.Now.AddDays(8);
            result = await backups.RunIfDueAsync(true, () => Task.FromResult(true));
        }
        Assert.Equal((AutomaticBackupOutcome.Saved, (string?)null, 1), (result.Outcome, result.Warning, result.RemovedCount));
        Assert.Equal(5, Directory.GetFiles(backups.DirectoryPath, "auto-*.zip").Length);
        // An automatic archive previews like any backup, with the seven live notes.
        Assert.Equal(7, (await BackupPreviewReader.ReadAsync(Directory.GetFiles(backups.DirectoryPath, "auto-*.zip")[0])).NoteCount);
    }

    [Fact]
    public async Task ImportFollowsEachConflictPolicyPerFolder()
    {
        await store.InitializeAsync();
        // Folder 'f' offers a second place to import into, showing that title clashes are looked
        // up per folder.
        await store.SaveFolderAsync(new Folder("f", "F", null));
        // The note links a local image with a %20-escaped space, a file outside the source folder,
        // a missing file, a web address and an in-page anchor; two warnings result, only the image
        // becomes an attachment with its link rewritten, and ../fora.txt stays as written.
        var first = Write("origem/Ideia.md", "# Ideia\n\n![f](img/f%201.png) [o](../fora.txt) [a](falta.png) [w](https://x.y) [s](#parte)\n");
        Write("origem/img/f 1.png", "png");
        Write("fora.txt", "fora");
        // The heading differs from '# Ideia' only in case, and the outcomes below treat the two as
        // the same title.
        var second = Write("origem/b.md", "# IDEIA\n\nSubstituta");
        // Imports one file with the given policy and target folder and returns its single report
        // item.
        async Task<TransferItem> Import(string file, ImportConflictPolicy policy, string? folder = null) => (await store.ImportAsync([file], new ImportOptions(folder, policy, true))).Items.Single();

        var item = await Import(first, ImportConflictPolicy.KeepBoth);
        Assert.Equal("Importado", item.Status);
        Assert.Equal(2, item.Warnings.Length);
        var note = (await store.GetNotesAsync()).Single();
        var attachment = (await store.GetAttachmentsAsync(note.Id)).Single();
        Assert.StartsWith($"![f](anexos/{note.Id}/{attachment.StoredName}) [o](../fora.txt)", note.Markdown);
        // Validate is expected not to throw on the imported text.
        AttachmentReferences.Validate(note.Markdown, store.LibraryPath);

        // Skip ignores the file at top level yet imports it into 'f', where nothing clashes;
        // Replace then overwrites the top-level note, keeping its id, after writing one
        // antes-da-importacao backup.
        Assert.Equal("Ignorado", (await Import(second, ImportConflictPolicy.Skip)).Status);
        Assert.Equal("Importado", (await Import(second, ImportConflictPolicy.Skip, "f")).Status);
        Assert.Equal("Substituído", (await Import(second, ImportConflictPolicy.Replace)).Status);
        Assert.Single(Directory.GetFiles(Path.Combine(root, "backups"), "antes-da-importacao-*.zip"));
        Assert.Equal((note.Id, "Substituta"), (await store.GetNotesAsync()).Where(x => x.FolderId == null).Select(x => (x.Id, x.Markdown)).Single());
        // KeepBoth adds a second top-level note with the same title; with two such notes present,
        // Replace is refused.
        Assert.Equal("Importado", (await Import(second, ImportConflictPolicy.KeepBoth)).Status);
        Assert.Equal("Recusado", (await Import(second, ImportConflictPolicy.Replace)).Status);
        // A missing source file is reported with the status Erro instead of throwing.
        Assert.Equal("Erro", (await Import(Path.Combine(root, "falta.md"), ImportConflictPolicy.KeepBoth)).Status);
        // Three notes remain: the replaced top-level note, its KeepBoth copy and the one in 'f';
        // the source file itself is never modified.
        Assert.Equal(3, (await store.GetNotesAsync()).Count);
        Assert.Equal("# IDEIA\n\nSubstituta", File.ReadAllText(second));
        // With a cancelled token ImportAsync throws.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.ImportAsync([first], new ImportOptions(null, ImportConflictPolicy.KeepBoth, false), new CancellationToken(true)));
    }

    [Fact]
    public async Task FolderImportRecreatesTheTreeUnderImportado()
    {
        await store.InitializeAsync();
        Write("origem/a.md", "# A\n\n![f](f.png) [x](https://x.y)");
        Write("origem/f.png", "png");
        Write("origem/solto.png", "png");
        Write("origem/sub/b.txt", "texto");
        Write("origem/sub/dados.csv", "a,b");
        Write("origem/pagina.html", "<p>");
        // Scan lists a.md and sub/b.txt as notes to import, relative to scan.Root, and flags two
        // other files as unsupported documents.
        var scan = ImportFolderScan.Scan(Path.Combine(root, "origem") + Path.DirectorySeparatorChar);
        Assert.Equal(["a.md", Path.Combine("sub", "b.txt")], scan.MarkdownFiles.Select(x => Path.GetRelativePath(scan.Root, x)));
        Assert.Equal(2, scan.UnsupportedDocuments.Length);
        // Previews follow the input order: the title comes from the heading or else from the file
        // name, a.md counts one local link, and the missing file yields an Error entry instead of
        // an exception.
        var previews = await ImportPreview.ReadAsync([.. scan.MarkdownFiles, Path.Combine(root, "falta.md")]);
        Assert.Equal(("A", 1), (previews[0].Title, previews[0].LocalLinks));
        Assert.Equal(("b", (string?)null), (previews[1].Title, previews[1].Error));
        Assert.NotNull(previews[2].Error);

        // The notes go under a new top-level folder named Importado with sub beneath it, and
        // exactly one attachment results, matching the single local link in a.md.
        var report = await store.ImportFolderAsync(scan.Root, null, true);
        Assert.Equal("2 Importado.", report.Summary);
        var folders = await store.GetFoldersAsync();
        var top = folders.Single(x => x.Name == "Importado");
        Assert.Null(top.ParentId);
        var sub = folders.Single(x => x.Name == "sub");
        Assert.Equal(top.Id, sub.ParentId);
        var notes = await store.GetNotesAsync();
        Assert.Equal([("A", top.Id), ("b", sub.Id)], notes.Select(x => (x.Title, x.FolderId!)).Order());
        Assert.Equal(1, (await store.GetAttachmentCountsAsync()).Values.Sum());
    }

    [Fact]
    public async Task ExportWritesFoldersAndAttachmentsWithoutOverwriting()
    {
        var photo = await SeededAsync();
        // A second note with the same title forces a file-name clash in the export.
        await store.SaveAsync(new Note("outra", "Planejamento da semana", "outra", null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, false, false, null, null));
        var notes = await store.GetNotesAsync();
        var plain = Path.Combine(root, "simples");
        // The plain export writes one file per live note, eight in all, into a single folder; the
        // clashing title gets the suffix ' (2)'.
        await store.ExportAsync(notes, plain);
        Assert.Equal(8, Directory.GetFiles(plain).Length);
        Assert.Equal("# Planejamento da semana\n\noutra", File.ReadAllText(Path.Combine(plain, "Planejamento da semana (2).md")));

        var full = Path.Combine(root, "completo");
        // Each note is written into its own folder named after its title, under the name of its
        // library folder when it has one ('semana' under Pessoal, 'outra' at the top); the photo
        // is copied beside the note as foto.png and the link points to it.
        var report = await store.ExportWithOptionsAsync(notes, full, new ExportOptions(true, true));
        Assert.Equal("8 Exportado.", report.Summary);
        var folder = Path.Combine(full, "Pessoal", "Planejamento da semana");
        Assert.Equal($"# Planejamento da semana\n\n![foto](foto.png)\n", File.ReadAllText(Path.Combine(folder, "Planejamento da semana.md")));
        Assert.Equal("png", File.ReadAllText(Path.Combine(folder, "foto.png")));
        Assert.True(File.Exists(Path.Combine(full, "Planejamento da semana", "Planejamento da semana.md")));

        // Exporting one note to a file that already exists writes unica (2).md instead and leaves
        // the existing text.
        var single = Write("unica.md", "minha");
        var written = (await store.ExportWithOptionsAsync(notes.Where(x => x.Id == "outra"), single, new ExportOptions(false, false))).Items.Single().File;
        Assert.Equal((Path.Combine(root, "unica (2).md"), "minha"), (written, File.ReadAllText(single)));
    }

    [Fact]
    public async Task RestoreCopiesALibraryFolderAndRefusesBadTargetsAndArchives()
    {
        await SeededAsync();
        // The source session stays held throughout, so the copy is made from a library that is in
        // use.
        using var session = store.AcquireSession();
        // Every file path with its write time is captured, to show afterwards that the source
        // library was not modified.
        var before = Directory.GetFiles(store.LibraryPath, "*", SearchOption.AllDirectories).Select(x => (x, File.GetLastWriteTimeUtc(x))).ToArray();
        var destination = Path.Combine(root, "novo", "Notas-biblioteca");
        // A library folder is accepted as the source and copied to a new location, reporting 7
        // notes, 1 trashed, 1 attachment and no preferences; the lock file is not copied.
        var result = await BackupRestore.RestoreAsync(store.LibraryPath, destination);
        Assert.Equal((destination, 7, 1, 1, (Preferences?)null, false), (result.LibraryPath, result.NoteCount, result.TrashCount, result.AttachmentCount, result.BackupPreferences, result.LegacyBackup));
        Assert.Equal(7, Directory.GetFiles(Path.Combine(destination, "notes"), "*.md").Length);
        Assert.False(File.Exists(Path.Combine(destination, "sessao.lock")));
        Assert.Equal(before, Directory.GetFiles(store.LibraryPath, "*", SearchOption.AllDirectories).Select(x => (x, File.GetLastWriteTimeUtc(x))));
        // A second restore into the now existing destination throws IOException and leaves the
        // earlier copy in place.
        await Assert.ThrowsAsync<IOException>(() => BackupRestore.RestoreAsync(store.LibraryPath, destination));
        Assert.True(File.Exists(Path.Combine(destination, "notas.db")));

        var evil = Path.Combine(root, "mau.zip");
        // An entry named ../fora.txt points outside the target; the restore throws IOException,
        // creates no target folder and writes nothing outside.
        using (var archive = ZipFile.Open(evil, ZipArchiveMode.Create)) archive.CreateEntry("../fora.txt");
        await Assert.ThrowsAsync<IOException>(() => BackupRestore.RestoreAsync(evil, Path.Combine(root, "alvo")));
        Assert.False(Path.Exists(Path.Combine(root, "alvo")));
        Assert.False(File.Exists(Path.Combine(root, "fora.txt")));
    }
}
