using Notas.Application;
using Notas.Core;

namespace Notas.Infrastructure;

public sealed class SqliteNoteStore : INoteStore
{
    public SqliteNoteStore(string libraryPath, bool create)
    {
        LibraryPath = Path.GetFullPath(libraryPath);
    }

    public string LibraryPath { get; }
    public string FolderPath => LibraryPath;
    public IDisposable AcquireSession() => throw new NotImplementedException(); // pending #3
    public Task InitializeAsync() => throw new NotImplementedException(); // pending #3
    public Task<IReadOnlyList<Note>> GetNotesAsync(bool trash = false) => throw new NotImplementedException(); // pending #3
    public Task<IReadOnlyList<Folder>> GetFoldersAsync() => throw new NotImplementedException(); // pending #3
    public Task SaveAsync(Note note) => throw new NotImplementedException(); // pending #3
    public Task SaveFolderAsync(Folder folder) => throw new NotImplementedException(); // pending #3
    public Task DeleteFolderAsync(string id) => throw new NotImplementedException(); // pending #3
    public Task RenameTagAsync(string oldName, string newName) => throw new NotImplementedException(); // pending #3
    public Task DeleteTagAsync(string name) => throw new NotImplementedException(); // pending #3
    public Task TrashAsync(string id) => throw new NotImplementedException(); // pending #3
    public Task RestoreAsync(string id) => throw new NotImplementedException(); // pending #3
    public Task DeleteAsync(string id) => throw new NotImplementedException(); // pending #3
    public Task<IReadOnlyList<SearchHit>> SearchAsync(string query, string? folderId = null, string? tag = null) => throw new NotImplementedException(); // pending #3
    public Task<IReadOnlyList<Attachment>> GetAttachmentsAsync(string noteId) => throw new NotImplementedException(); // pending #3
    public Task<Attachment> AttachAsync(string noteId, string source) => throw new NotImplementedException(); // pending #3
    public Task<string> BackupAsync(string destination) => throw new NotImplementedException(); // pending #4
    public Task<Note> RecoverDraftAsync(Note draft) => throw new NotImplementedException(); // pending #3
    public Task<LibraryRestoreResult> RestoreBackupAsync(string archive, LibraryRestoreMode mode, bool preBackup = true, IProgress<RestoreProgress>? progress = null, CancellationToken cancellationToken = default) => throw new NotImplementedException(); // pending #4
    public Task ExportAsync(IEnumerable<Note> notes, string destination) => throw new NotImplementedException(); // pending #4
    public Task<IReadOnlyList<string>> GetTagsAsync() => throw new NotImplementedException(); // pending #3
}
