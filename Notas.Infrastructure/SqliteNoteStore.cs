using System.Text.Json;
using Microsoft.Data.Sqlite;
using Notas.Application;
using Notas.Core;

namespace Notas.Infrastructure;

/// <summary>
/// The library folder holds notas.db (folders, notes with their tags as a JSON array, attachment
/// records), anexos/&lt;noteId&gt;/&lt;storedName&gt;, manifest.json and the session lock file.
/// Times are stored as UTC ticks, so a note read back is equal to the one saved.
/// </summary>
public sealed partial class SqliteNoteStore : INoteStore
{
    internal const string DatabaseName = "notas.db";
    internal const string SessionLockName = "sessao.lock";
    internal const int FormatVersion = 1;
    private const string NoteColumns = "id,title,markdown,folder_id,created_at,updated_at,favorite,pinned,deleted_at,tags";
    private readonly bool writable;

    /// <summary>
    /// writable is true for a live or new library; false opens the database read-only, as the
    /// backup preview does on a restored copy it only reads and then deletes.
    /// </summary>
    public SqliteNoteStore(string libraryPath, bool writable)
    {
        LibraryPath = Path.GetFullPath(libraryPath);
        this.writable = writable;
    }

    public string LibraryPath { get; }
    internal string DatabasePath => Path.Combine(LibraryPath, DatabaseName);

    /// <summary>
    /// Holds the lock file open with FileShare.None until disposed, so a second window of this
    /// library, in this process or another, is refused.
    /// </summary>
    public IDisposable AcquireSession()
    {
        Directory.CreateDirectory(LibraryPath);
        try { return new FileStream(Path.Combine(LibraryPath, SessionLockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) when ((error.HResult & 0xffff) is 32 or 33 or 11)
        {
            throw new IOException("A biblioteca já está aberta em outra janela. Feche outras janelas desta biblioteca.", error);
        }
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(LibraryPath, "anexos"));
        await using (var connection = await OpenAsync())
            await ExecuteAsync(connection, $"""
                CREATE TABLE IF NOT EXISTS folders(id TEXT PRIMARY KEY, name TEXT NOT NULL, parent_id TEXT REFERENCES folders(id));
                CREATE TABLE IF NOT EXISTS notes(id TEXT PRIMARY KEY, title TEXT NOT NULL, markdown TEXT NOT NULL, folder_id TEXT REFERENCES folders(id),
                    created_at INTEGER NOT NULL, updated_at INTEGER NOT NULL, favorite INTEGER NOT NULL, pinned INTEGER NOT NULL, deleted_at INTEGER, tags TEXT);
                CREATE TABLE IF NOT EXISTS attachments(id TEXT PRIMARY KEY, note_id TEXT NOT NULL REFERENCES notes(id) ON DELETE CASCADE,
                    name TEXT NOT NULL, stored_name TEXT NOT NULL, size INTEGER NOT NULL);
                CREATE INDEX IF NOT EXISTS attachments_note ON attachments(note_id);
                PRAGMA user_version = {FormatVersion};
                """);
        var manifest = Path.Combine(LibraryPath, "manifest.json");
        if (!File.Exists(manifest))
            await RecoveryJournal.WriteTextAtomicallyAsync(manifest, JsonSerializer.Serialize(new BackupManifest(DateTimeOffset.UtcNow, FormatVersion)));
    }

    /// <summary>
    /// Pooling is off, so no file stays open after the connection is disposed and the library
    /// folder can be moved or deleted right away.
    /// </summary>
    internal async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = writable ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadOnly,
            Pooling = false,
            ForeignKeys = true
        }.ToString());
        await connection.OpenAsync();
        return connection;
    }

    internal static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    internal static async Task<int> ExecuteAsync(SqliteConnection connection, string sql, params (string, object?)[] values)
    {
        await using var command = Command(connection, sql, values);
        return await command.ExecuteNonQueryAsync();
    }

    internal static async Task<List<Note>> ReadNotesAsync(SqliteConnection connection, string where, params (string, object?)[] values)
    {
        await using var command = Command(connection, $"SELECT {NoteColumns} FROM notes WHERE {where} ORDER BY updated_at DESC, id", values);
        await using var reader = await command.ExecuteReaderAsync();
        var notes = new List<Note>();
        while (await reader.ReadAsync())
            notes.Add(new Note(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3),
                Time(reader.GetInt64(4)), Time(reader.GetInt64(5)), reader.GetBoolean(6), reader.GetBoolean(7),
                reader.IsDBNull(8) ? null : Time(reader.GetInt64(8)), reader.IsDBNull(9) ? null : JsonSerializer.Deserialize<string[]>(reader.GetString(9))));
        return notes;
    }

    private static DateTimeOffset Time(long ticks) => new(ticks, TimeSpan.Zero);

    private static async Task<Note?> FindNoteAsync(SqliteConnection connection, string id) => (await ReadNotesAsync(connection, "id=$id", ("$id", id))).FirstOrDefault();

    public async Task<IReadOnlyList<Note>> GetNotesAsync(bool trash = false)
    {
        await using var connection = await OpenAsync();
        return await ReadNotesAsync(connection, trash ? "deleted_at IS NOT NULL" : "deleted_at IS NULL");
    }

    public async Task<IReadOnlyList<Folder>> GetFoldersAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = Command(connection, "SELECT id,name,parent_id FROM folders ORDER BY rowid");
        await using var reader = await command.ExecuteReaderAsync();
        var folders = new List<Folder>();
        while (await reader.ReadAsync()) folders.Add(new Folder(reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
        return folders;
    }

    /// <summary>
    /// The id names the note's attachment folder, so it must be one safe path segment.
    /// </summary>
    public async Task SaveAsync(Note note)
    {
        await using var connection = await OpenAsync();
        await SaveNoteAsync(connection, note);
    }

    private static async Task SaveNoteAsync(SqliteConnection connection, Note note)
    {
        StorageNames.RequireSegment(note.Id);
        await ExecuteAsync(connection, $"""
            INSERT INTO notes({NoteColumns}) VALUES($id,$title,$markdown,$folder,$created,$updated,$favorite,$pinned,$deleted,$tags)
            ON CONFLICT(id) DO UPDATE SET title=excluded.title, markdown=excluded.markdown, folder_id=excluded.folder_id, created_at=excluded.created_at,
                updated_at=excluded.updated_at, favorite=excluded.favorite, pinned=excluded.pinned, deleted_at=excluded.deleted_at, tags=excluded.tags
            """, ("$id", note.Id), ("$title", note.Title), ("$markdown", note.Markdown), ("$folder", note.FolderId), ("$created", note.CreatedAt.UtcTicks),
            ("$updated", note.UpdatedAt.UtcTicks), ("$favorite", note.Favorite), ("$pinned", note.Pinned), ("$deleted", note.DeletedAt?.UtcTicks),
            ("$tags", note.Tags is null ? null : JsonSerializer.Serialize(note.Tags)));
    }

    /// <summary>
    /// Refuses a blank name and a parent inside the folder itself, which would cut the folder
    /// and everything in it off the tree.
    /// </summary>
    public async Task SaveFolderAsync(Folder folder)
    {
        if (string.IsNullOrWhiteSpace(folder.Name)) throw new InvalidOperationException("O nome da pasta não pode ficar vazio.");
        await using var connection = await OpenAsync();
        await using (var command = Command(connection, "WITH RECURSIVE up(id) AS (SELECT $parent UNION SELECT parent_id FROM folders JOIN up ON folders.id=up.id) SELECT 1 FROM up WHERE id=$id",
                         ("$parent", folder.ParentId), ("$id", folder.Id)))
            if (await command.ExecuteScalarAsync() is not null) throw new InvalidOperationException("Uma pasta não pode ficar dentro dela mesma.");
        await ExecuteAsync(connection, "INSERT INTO folders(id,name,parent_id) VALUES($id,$name,$parent) ON CONFLICT(id) DO UPDATE SET name=excluded.name, parent_id=excluded.parent_id",
            ("$id", folder.Id), ("$name", folder.Name.Trim()), ("$parent", folder.ParentId));
    }

    /// <summary>
    /// Deleting a folder loses no note: its notes (trashed ones too) and subfolders move up to its
    /// parent, or to the library root ("Sem pasta") for a top-level folder.
    /// </summary>
    public async Task DeleteFolderAsync(string id)
    {
        await using var connection = await OpenAsync();
        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, """
            UPDATE folders SET parent_id=(SELECT parent_id FROM folders WHERE id=$id) WHERE parent_id=$id;
            UPDATE notes SET folder_id=(SELECT parent_id FROM folders WHERE id=$id) WHERE folder_id=$id;
            DELETE FROM folders WHERE id=$id;
            """, ("$id", id));
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Tags match ignoring case, as in GetTagsAsync; a rename that meets a tag the note already has
    /// keeps one of them. Trashed notes change too, so a restored note brings no old tag back.
    /// </summary>
    public Task RenameTagAsync(string oldName, string newName) => string.IsNullOrWhiteSpace(newName)
        ? throw new InvalidOperationException("O nome da etiqueta não pode ficar vazio.")
        : EditTagsAsync(oldName, tags => tags.Select(x => x.Equals(oldName, StringComparison.OrdinalIgnoreCase) ? newName.Trim() : x).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());

    public Task DeleteTagAsync(string name) => EditTagsAsync(name, tags => tags.Where(x => !x.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray());

    private async Task EditTagsAsync(string name, Func<string[], string[]> edit)
    {
        await using var connection = await OpenAsync();
        await using var transaction = connection.BeginTransaction();
        foreach (var note in await ReadNotesAsync(connection, "tags IS NOT NULL"))
            if (note.Tags!.Contains(name, StringComparer.OrdinalIgnoreCase))
                await ExecuteAsync(connection, "UPDATE notes SET tags=$tags WHERE id=$id", ("$tags", JsonSerializer.Serialize(edit(note.Tags!))), ("$id", note.Id));
        await transaction.CommitAsync();
    }

    public async Task TrashAsync(string id)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, "UPDATE notes SET deleted_at=$now WHERE id=$id AND deleted_at IS NULL", ("$now", DateTimeOffset.UtcNow.UtcTicks), ("$id", id));
    }

    public async Task RestoreAsync(string id)
    {
        await using var connection = await OpenAsync();
        await ExecuteAsync(connection, "UPDATE notes SET deleted_at=NULL WHERE id=$id", ("$id", id));
    }

    public async Task DeleteAsync(string id)
    {
        await using var connection = await OpenAsync();
        await DeleteNoteAsync(connection, id);
    }

    /// <summary>
    /// Deletes the trashed notes whose DeletedAt is before cutoff, with their attachments.
    /// </summary>
    public async Task<int> PurgeTrashAsync(DateTimeOffset cutoff)
    {
        await using var connection = await OpenAsync();
        var expired = await ReadNotesAsync(connection, "deleted_at < $cutoff", ("$cutoff", cutoff.UtcTicks));
        foreach (var note in expired) await DeleteNoteAsync(connection, note.Id);
        return expired.Count;
    }

    /// <summary>
    /// The row goes first (its attachment records cascade), then the anexos/&lt;id&gt; folder.
    /// </summary>
    private async Task DeleteNoteAsync(SqliteConnection connection, string id)
    {
        StorageNames.RequireSegment(id);
        await ExecuteAsync(connection, "DELETE FROM notes WHERE id=$id", ("$id", id));
        var files = Path.Combine(LibraryPath, "anexos", id);
        if (Directory.Exists(files)) Directory.Delete(files, true);
    }

    public async Task<IReadOnlyDictionary<string, int>> GetAttachmentCountsAsync()
    {
        await using var connection = await OpenAsync();
        await using var command = Command(connection, "SELECT note_id, COUNT(*) FROM attachments GROUP BY note_id");
        await using var reader = await command.ExecuteReaderAsync();
        var counts = new Dictionary<string, int>();
        while (await reader.ReadAsync()) counts[reader.GetString(0)] = reader.GetInt32(1);
        return counts;
    }

    /// <summary>
    /// Reads only notes outside the trash and treats null Tags as empty. Duplicates are removed
    /// ignoring case, keeping the first spelling seen. The sort then uses the default string
    /// comparer, not the case-insensitive one.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetTagsAsync() => (await GetNotesAsync()).SelectMany(x => x.Tags ?? []).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();

    public Task<IReadOnlyList<SearchHit>> SearchAsync(string query, string? folderId = null, string? tag = null) => SearchPageAsync(query, folderId, tag, 0, int.MaxValue);

    /// <summary>
    /// SQL narrows the candidates to notes outside the trash in the folder or its subfolders; each
    /// one then needs every term of the query at a word start in its title or Markdown, matched as
    /// SearchText.FindTerms does, so accents and case make no difference. Newest first, then by id.
    /// </summary>
    public async Task<IReadOnlyList<SearchHit>> SearchPageAsync(string query, string? folderId, string? tag, int offset, int limit, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        List<Note> candidates;
        await using (var connection = await OpenAsync())
            candidates = await ReadNotesAsync(connection, folderId is null ? "deleted_at IS NULL" : """
                deleted_at IS NULL AND folder_id IN (WITH RECURSIVE tree(id) AS (SELECT $folder UNION SELECT folders.id FROM folders JOIN tree ON folders.parent_id=tree.id) SELECT id FROM tree)
                """, ("$folder", folderId));
        var terms = SearchText.Terms(query);
        var hits = new List<SearchHit>();
        foreach (var note in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (tag is not null && !(note.Tags ?? []).Contains(tag, StringComparer.OrdinalIgnoreCase)) continue;
            if (!terms.All(term => SearchText.FindTerms(note.Title, term).Count > 0 || SearchText.FindTerms(note.Markdown, term).Count > 0)) continue;
            if (offset-- > 0) continue;
            hits.Add(new SearchHit(note));
            if (hits.Count == limit) break;
        }
        return hits;
    }

    public async Task<IReadOnlyList<Attachment>> GetAttachmentsAsync(string noteId)
    {
        await using var connection = await OpenAsync();
        await using var command = Command(connection, "SELECT id,name,stored_name,size FROM attachments WHERE note_id=$note ORDER BY rowid", ("$note", noteId));
        await using var reader = await command.ExecuteReaderAsync();
        var attachments = new List<Attachment>();
        while (await reader.ReadAsync()) attachments.Add(new Attachment(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3)));
        return attachments;
    }

    /// <summary>
    /// Copies source to anexos/&lt;noteId&gt;/&lt;StoredName&gt;, where StoredName is a new id plus the
    /// source's extension when it is short and plain ("3f…e1.png"), so it needs no escaping in a
    /// link. The link the window inserts for it is [Name](anexos/&lt;noteId&gt;/&lt;StoredName&gt;), or
    /// ![Name](anexos/&lt;noteId&gt;/&lt;StoredName&gt;) for an image; RemoveAttachmentAsync looks for
    /// that URL.
    /// </summary>
    public async Task<Attachment> AttachAsync(string noteId, string source)
    {
        StorageNames.RequireSegment(noteId);
        var id = Guid.NewGuid().ToString("N");
        var extension = Path.GetExtension(source).ToLowerInvariant();
        var attachment = new Attachment(id, Path.GetFileName(source), id + (extension.Length <= 10 && extension.Skip(1).All(char.IsAsciiLetterOrDigit) ? extension : ""), new FileInfo(source).Length);
        var target = Path.Combine(LibraryPath, "anexos", noteId, attachment.StoredName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target);
        try
        {
            await using var connection = await OpenAsync();
            await InsertAttachmentAsync(connection, noteId, attachment);
        }
        catch { File.Delete(target); throw; }
        return attachment;
    }

    private static Task<int> InsertAttachmentAsync(SqliteConnection connection, string noteId, Attachment attachment) =>
        ExecuteAsync(connection, "INSERT INTO attachments(id,note_id,name,stored_name,size) VALUES($id,$note,$name,$stored,$size)",
            ("$id", attachment.Id), ("$note", noteId), ("$name", attachment.Name), ("$stored", attachment.StoredName), ("$size", attachment.Size));

    /// <summary>
    /// Refused while any anexos/ link in the note's current text resolves to the file.
    /// </summary>
    public async Task RemoveAttachmentAsync(string noteId, string attachmentId)
    {
        await using var connection = await OpenAsync();
        var attachment = (await GetAttachmentsAsync(noteId)).FirstOrDefault(x => x.Id == attachmentId);
        if (attachment is null) return;
        var file = Path.Combine(LibraryPath, "anexos", noteId, attachment.StoredName);
        var note = await FindNoteAsync(connection, noteId);
        if (note is not null && MarkdownFiles.Links(note.Markdown).Any(url => url.StartsWith("anexos/", StringComparison.Ordinal) && AttachmentPaths.Resolve(LibraryPath, url) == file))
            throw new InvalidOperationException($"O anexo “{attachment.Name}” ainda é usado no texto da nota. Remova o link antes de excluí-lo.");
        await ExecuteAsync(connection, "DELETE FROM attachments WHERE id=$id", ("$id", attachmentId));
        File.Delete(file);
    }

    /// <summary>
    /// A draft equal to the stored note changes nothing and gives the stored note. A draft older
    /// than the stored note is refused, so it never overwrites later work; otherwise it is saved.
    /// </summary>
    public async Task<Note> RecoverDraftAsync(Note draft)
    {
        RecoveryJournal.ValidateDraft(draft);
        Note? saved;
        await using (var connection = await OpenAsync()) saved = await FindNoteAsync(connection, draft.Id);
        if (saved is not null && RecoveryJournal.MatchesSavedNote(draft, saved)) return saved;
        if (saved is not null && saved.UpdatedAt > draft.UpdatedAt)
            throw new InvalidDataException("O rascunho é mais antigo que a nota salva e não foi aplicado.");
        await SaveAsync(draft);
        return draft;
    }
}
