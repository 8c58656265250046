using System.IO.Compression;
using System.Text.Json;
using Notas.Core;

namespace Notas.Infrastructure;

/// <summary>
/// Backups, restores, imports and exports. A backup ZIP is a whole library: manifest.json,
/// notas.db (a VACUUM INTO snapshot), anexos/, preferencias.json when Settings is set, and
/// notes/&lt;title&gt;.md, a readable copy of each note outside the trash. The session lock stays out.
/// </summary>
public sealed partial class SqliteNoteStore
{
    internal const string PreferencesName = "preferencias.json";

    /// <summary>
    /// Where a backup takes its preferences snapshot from; without it the backup carries none.
    /// </summary>
    public SettingsStore? Settings { get; set; }

    internal long Size => Directory.EnumerateFiles(LibraryPath, "*", SearchOption.AllDirectories).Sum(x => new FileInfo(x).Length);

    public Task<string> BackupAsync(string destination) => BackupWithProgressAsync(destination);

    /// <summary>
    /// Writes the library copy into a folder beside destination, zips it into a temporary file
    /// there and moves that onto destination, so a failed or cancelled backup leaves no partial file.
    /// </summary>
    public async Task<string> BackupWithProgressAsync(string destination, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        destination = Path.GetFullPath(destination);
        var staging = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var archive = staging + ".zip";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            DiskSpace.Require(destination, 2 * Size);
            await WriteCopyAsync(staging, progress, cancellationToken);
            progress?.Report("Compactando o backup…");
            await ZipFile.CreateFromDirectoryAsync(staging, archive, CompressionLevel.Optimal, false, cancellationToken);
            File.Move(archive, destination, true);
            progress?.Report("Backup concluído.");
            return destination;
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (File.Exists(archive)) File.Delete(archive);
        }
    }

    /// <summary>
    /// Writes a complete library into target: a consistent snapshot of the database, anexos/, the
    /// preferences snapshot, the notes/ copies and a manifest dated now.
    /// </summary>
    internal async Task WriteCopyAsync(string target, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.Combine(target, "anexos"));
        progress?.Report("Copiando o banco de dados…");
        await using (var connection = await OpenAsync())
            await ExecuteAsync(connection, "VACUUM INTO $path", ("$path", Path.Combine(target, DatabaseName)));
        progress?.Report("Copiando os anexos…");
        var attachments = Path.Combine(LibraryPath, "anexos");
        foreach (var file in Directory.Exists(attachments) ? Directory.EnumerateFiles(attachments, "*", SearchOption.AllDirectories) : [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            var copy = Path.Combine(target, Path.GetRelativePath(LibraryPath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        if (Settings is not null)
        {
            progress?.Report("Salvando as preferências…");
            await BackupPreferencesFile.WriteAsync(Path.Combine(target, PreferencesName), Settings, cancellationToken);
        }
        progress?.Report("Gerando as cópias em Markdown…");
        await new SqliteNoteStore(target, false).WriteMarkdownCopiesAsync(cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(target, "manifest.json"), JsonSerializer.Serialize(new BackupManifest(DateTimeOffset.UtcNow, FormatVersion)), cancellationToken);
    }

    /// <summary>
    /// notes/&lt;SafeName(title)&gt;.md for each note outside the trash, with its anexos/ links made
    /// relative to notes/ so images show in any Markdown reader.
    /// </summary>
    internal async Task WriteMarkdownCopiesAsync(CancellationToken cancellationToken)
    {
        var folder = Directory.CreateDirectory(Path.Combine(LibraryPath, "notes")).FullName;
        foreach (var note in await GetNotesAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var links = MarkdownFiles.Links(note.Markdown).Where(x => x.StartsWith("anexos/", StringComparison.Ordinal)).ToDictionary(x => x, x => "../" + x);
            await File.WriteAllTextAsync(UniquePath(Path.Combine(folder, MarkdownFiles.SafeName(note.Title)), ".md"), MarkdownCopy(note, MarkdownFiles.Rewrite(note.Markdown, links)), cancellationToken);
        }
    }

    /// <summary>
    /// A backup of this library in backups/ beside it, taken before a restore or an import that
    /// replaces notes.
    /// </summary>
    private Task<string> SafetyBackupAsync(string prefix, CancellationToken cancellationToken) =>
        BackupWithProgressAsync(Path.Combine(LibraryPath, "..", "backups", $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmssfff}.zip"), null, cancellationToken);

    /// <summary>
    /// The archive is first restored and validated into a temporary library beside this one. Add
    /// then moves its attachment folders in and inserts its notes in one transaction: a note whose
    /// id is taken gets a new one and its anexos/ links follow, and a folder whose id exists is the
    /// library's own and stays as it is. Replace moves notas.db and anexos/ aside and the restored
    /// ones in. Until Completed, a cancellation or failure undoes what was done, so the library is
    /// left as it was. The backup's preferences are returned, not applied.
    /// </summary>
    public async Task<LibraryRestoreResult> RestoreBackupAsync(string archive, LibraryRestoreMode mode, bool preBackup = true, IProgress<RestoreProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        void Step(RestorePhase phase, string message)
        {
            progress?.Report(new RestoreProgress(phase, message));
            cancellationToken.ThrowIfCancellationRequested();
        }
        var temporary = LibraryPath + ".restauracao-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            Step(RestorePhase.Validating, "Validando o backup…");
            var restored = await BackupRestore.RestoreAsync(archive, temporary, cancellationToken);
            Step(RestorePhase.Preparing, "Preparando a biblioteca…");
            await InitializeAsync();
            if (preBackup)
            {
                Step(RestorePhase.PreBackup, "Criando um backup da biblioteca atual…");
                await SafetyBackupAsync("antes-da-restauracao", cancellationToken);
            }
            if (mode == LibraryRestoreMode.Add) await AddLibraryAsync(new SqliteNoteStore(temporary, false), Step);
            else ReplaceLibrary(temporary, Step);
            progress?.Report(new RestoreProgress(RestorePhase.Completed, "Restauração concluída."));
            return restored with { LibraryPath = LibraryPath };
        }
        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
    }

    private async Task AddLibraryAsync(SqliteNoteStore backup, Action<RestorePhase, string> step)
    {
        var notes = (await backup.GetNotesAsync()).Concat(await backup.GetNotesAsync(true)).ToArray();
        await using var connection = await OpenAsync();
        var taken = (await ReadNotesAsync(connection, "1")).Select(x => x.Id).ToHashSet();
        var ids = notes.ToDictionary(x => x.Id, x => taken.Contains(x.Id) || Directory.Exists(Path.Combine(LibraryPath, "anexos", x.Id)) ? Guid.NewGuid().ToString("N") : x.Id);
        var moved = new List<string>();
        try
        {
            step(RestorePhase.Applying, "Copiando os anexos do backup…");
            foreach (var note in notes.Where(x => Directory.Exists(Path.Combine(backup.LibraryPath, "anexos", x.Id))))
            {
                moved.Add(Path.Combine(LibraryPath, "anexos", ids[note.Id]));
                Directory.Move(Path.Combine(backup.LibraryPath, "anexos", note.Id), moved[^1]);
            }
            step(RestorePhase.Publishing, "Gravando as notas do backup…");
            await using var transaction = connection.BeginTransaction();
            await ExecuteAsync(connection, "PRAGMA defer_foreign_keys=ON");
            foreach (var folder in await backup.GetFoldersAsync())
                await ExecuteAsync(connection, "INSERT INTO folders(id,name,parent_id) VALUES($id,$name,$parent) ON CONFLICT(id) DO NOTHING",
                    ("$id", folder.Id), ("$name", folder.Name), ("$parent", folder.ParentId));
            foreach (var note in notes)
            {
                var id = ids[note.Id];
                var links = MarkdownFiles.Links(note.Markdown).Where(x => x.StartsWith($"anexos/{note.Id}/", StringComparison.Ordinal))
                    .ToDictionary(x => x, x => $"anexos/{id}" + x[(7 + note.Id.Length)..]);
                await SaveNoteAsync(connection, id == note.Id ? note : note with { Id = id, Markdown = MarkdownFiles.Rewrite(note.Markdown, links) });
                foreach (var attachment in await backup.GetAttachmentsAsync(note.Id))
                    await InsertAttachmentAsync(connection, id, attachment with { Id = Guid.NewGuid().ToString("N") });
            }
            step(RestorePhase.Committing, "Concluindo a restauração…");
            await transaction.CommitAsync();
        }
        catch
        {
            foreach (var folder in moved.Where(Directory.Exists)) Directory.Delete(folder, true);
            throw;
        }
    }

    /// <summary>
    /// The current database and anexos/ wait in a folder beside the library until the restored
    /// ones are in place; a failure moves them back, and if even that fails they stay there.
    /// </summary>
    private void ReplaceLibrary(string restored, Action<RestorePhase, string> step)
    {
        string[] names = [DatabaseName, "anexos"];
        var aside = Directory.CreateDirectory(LibraryPath + ".anterior-" + Guid.NewGuid().ToString("N")[..8]).FullName;
        static void Move(string from, string to) { if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to); }
        try
        {
            step(RestorePhase.Applying, "Separando o conteúdo atual da biblioteca…");
            foreach (var name in names) Move(Path.Combine(LibraryPath, name), Path.Combine(aside, name));
            step(RestorePhase.Publishing, "Publicando o conteúdo do backup…");
            foreach (var name in names) Move(Path.Combine(restored, name), Path.Combine(LibraryPath, name));
            step(RestorePhase.Committing, "Concluindo a restauração…");
        }
        catch
        {
            foreach (var name in names.Where(x => Path.Exists(Path.Combine(aside, x))))
            {
                var live = Path.Combine(LibraryPath, name);
                if (Directory.Exists(live)) Directory.Delete(live, true); else File.Delete(live);
                Move(Path.Combine(aside, name), live);
            }
            Directory.Delete(aside, true);
            throw;
        }
        Directory.Delete(aside, true);
    }

    /// <summary>
    /// Titles are compared ignoring case with the notes outside the trash in the target folder as
    /// each file is imported, so earlier files of the batch count. Replace writes a safety backup
    /// first, then replaces the one note with that title and refuses a title held by several.
    /// Originals are only read. A cancellation keeps the notes already imported and throws.
    /// </summary>
    public async Task<TransferReport> ImportAsync(IEnumerable<string> files, ImportOptions options, CancellationToken cancellationToken = default)
    {
        if (options.Conflicts == ImportConflictPolicy.Replace) await SafetyBackupAsync("antes-da-importacao", cancellationToken);
        var items = new List<TransferItem>();
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(await ImportFileAsync(file, options.FolderId, options.Conflicts, options.CopyAttachments));
        }
        return new TransferReport(items.ToArray(), false);
    }

    /// <summary>
    /// Creates a folder "Importado" under parentId and, inside it, the subfolders that hold
    /// documents; each .md, .markdown or .txt file becomes a new note. Other files are not copied
    /// unless a document links to them.
    /// </summary>
    public async Task<TransferReport> ImportFolderAsync(string root, string? parentId, bool copyAttachments, CancellationToken cancellationToken = default)
    {
        var scan = ImportFolderScan.Scan(root);
        var folders = new Dictionary<string, string>();
        async Task<string> FolderAsync(string directory)
        {
            if (folders.TryGetValue(directory, out var id)) return id;
            var top = directory == scan.Root;
            var folder = new Folder(Guid.NewGuid().ToString("N"), top ? "Importado" : Path.GetFileName(directory), top ? parentId : await FolderAsync(Path.GetDirectoryName(directory)!));
            await SaveFolderAsync(folder);
            return folders[directory] = folder.Id;
        }
        await FolderAsync(scan.Root);
        var items = new List<TransferItem>();
        foreach (var file in scan.MarkdownFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(await ImportFileAsync(file, await FolderAsync(Path.GetDirectoryName(file)!), ImportConflictPolicy.KeepBoth, copyAttachments));
        }
        return new TransferReport(items.ToArray(), false);
    }

    /// <summary>
    /// Local links to files inside the Markdown file's folder are attached and rewritten to their
    /// anexos/ form; any other local link is reported as a warning.
    /// </summary>
    private async Task<TransferItem> ImportFileAsync(string file, string? folderId, ImportConflictPolicy conflicts, bool copyAttachments)
    {
        try
        {
            var (title, markdown) = MarkdownFiles.SplitTitle(file, await File.ReadAllTextAsync(file));
            var same = (await GetNotesAsync()).Where(x => x.FolderId == folderId && string.Equals(x.Title, title, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (same.Length > 0 && conflicts == ImportConflictPolicy.Skip) return new("Ignorado", file, ["Já existe uma nota com este título nesta pasta."]);
            if (same.Length > 1 && conflicts == ImportConflictPolicy.Replace) return new("Recusado", file, [$"Título ambíguo: {same.Length} notas com este título nesta pasta; nenhuma foi substituída."]);
            var now = DateTimeOffset.UtcNow;
            var replaced = conflicts == ImportConflictPolicy.Replace ? same.FirstOrDefault() : null;
            var note = replaced is null ? new Note(Guid.NewGuid().ToString("N"), title, markdown, folderId, now, now, false, false, null, null) : replaced with { Markdown = markdown, UpdatedAt = now };
            await SaveAsync(note);
            var directory = Path.GetDirectoryName(Path.GetFullPath(file))!;
            var urls = new Dictionary<string, string>();
            var warnings = new List<string>();
            foreach (var url in copyAttachments ? ImportPreview.LocalUrls(markdown) : [])
            {
                var source = Path.GetFullPath(Path.Combine(directory, Uri.UnescapeDataString(url)));
                if (!source.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.Ordinal)) warnings.Add($"Anexo fora da pasta do Markdown, não copiado: {url}");
                else if (!File.Exists(source)) warnings.Add($"Anexo ausente: {url}");
                else urls[url] = $"anexos/{note.Id}/{(await AttachAsync(note.Id, source)).StoredName}";
            }
            if (urls.Count > 0) await SaveAsync(note with { Markdown = MarkdownFiles.Rewrite(markdown, urls) });
            return new(replaced is null ? "Importado" : "Substituído", file, warnings.ToArray());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new("Erro", file, [error.Message]);
        }
    }

    public Task ExportAsync(IEnumerable<Note> notes, string destination) => ExportWithOptionsAsync(notes, destination, new ExportOptions(false, false));

    /// <summary>
    /// destination is a directory for several notes and the file itself for one. Each file is
    /// "# Title" then the body, named with SafeName. PreserveFolders recreates the note's folder
    /// path; IncludeAttachments puts each note in a folder of its own (a single note: beside its
    /// file) with its attachments, its links rewritten to them. A taken name gets " (2)", " (3)"…;
    /// nothing is overwritten.
    /// </summary>
    public async Task<TransferReport> ExportWithOptionsAsync(IEnumerable<Note> notes, string destination, ExportOptions options, CancellationToken cancellationToken = default)
    {
        var list = notes.ToArray();
        destination = Path.GetFullPath(destination);
        var folders = (await GetFoldersAsync()).ToDictionary(x => x.Id);
        string Under(string? id) => options.PreserveFolders && id is not null && folders.TryGetValue(id, out var folder) ? Path.Combine(Under(folder.ParentId), MarkdownFiles.SafeName(folder.Name)) : "";
        var items = new List<TransferItem>();
        foreach (var note in list)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = MarkdownFiles.SafeName(note.Title);
            var directory = Path.Combine(destination, Under(note.FolderId));
            var file = list.Length == 1 ? UniquePath(Path.ChangeExtension(destination, null), Path.GetExtension(destination))
                : UniquePath(Path.Combine(options.IncludeAttachments ? UniquePath(Path.Combine(directory, name), "") : directory, name), ".md");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var urls = new Dictionary<string, string>();
            foreach (var attachment in options.IncludeAttachments ? await GetAttachmentsAsync(note.Id) : [])
            {
                var safe = MarkdownFiles.SafeName(attachment.Name);
                var copy = UniquePath(Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(safe)), Path.GetExtension(safe));
                File.Copy(Path.Combine(LibraryPath, "anexos", note.Id, attachment.StoredName), copy);
                urls[$"anexos/{note.Id}/{attachment.StoredName}"] = Uri.EscapeDataString(Path.GetFileName(copy));
            }
            await File.WriteAllTextAsync(file, MarkdownCopy(note, MarkdownFiles.Rewrite(note.Markdown, urls)), cancellationToken);
            items.Add(new("Exportado", file, []));
        }
        return new TransferReport(items.ToArray(), false);
    }

    private static string MarkdownCopy(Note note, string markdown) => $"# {note.Title}\n\n{markdown}";

    /// <summary>
    /// path + extension, or path + " (2)" + extension and so on when that name is taken. Names are
    /// compared ignoring case, so the files also fit side by side on a case-insensitive disk.
    /// </summary>
    private static string UniquePath(string path, string extension)
    {
        var directory = Path.GetDirectoryName(path)!;
        var taken = Directory.Exists(directory) ? Directory.EnumerateFileSystemEntries(directory).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
        for (var i = 1; ; i++)
        {
            var candidate = path + (i == 1 ? "" : $" ({i})") + extension;
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
