/*
 * Declares the contract for a note library store. Its abstract members cover notes, folders, tags,
 * trash, search, attachments, backup, restore and export, and every implementation must provide
 * them. The members with bodies are defaults that forward to an abstract member, return empty
 * results or throw NotSupportedException, so an implementation overrides only those it supports.
 */
using Notas.Core;
namespace Notas.Application;
public interface INoteStore
{
    string LibraryPath { get; }
    Task InitializeAsync(); Task<IReadOnlyList<Note>> GetNotesAsync(bool trash = false); Task<IReadOnlyList<Folder>> GetFoldersAsync(); Task SaveAsync(Note note); Task SaveFolderAsync(Folder folder); Task DeleteFolderAsync(string id); Task RenameTagAsync(string oldName,string newName); Task DeleteTagAsync(string name); Task TrashAsync(string id); Task RestoreAsync(string id); Task DeleteAsync(string id);
    Task<IReadOnlyList<SearchHit>> SearchAsync(string query,string? folderId=null,string? tag=null);
    Task<IReadOnlyList<Attachment>> GetAttachmentsAsync(string noteId);
    Task<Attachment> AttachAsync(string noteId,string source);
    Task<string> BackupAsync(string destination);
    Task<Note> RecoverDraftAsync(Note draft);
    Task<LibraryRestoreResult> RestoreBackupAsync(string archive,LibraryRestoreMode mode,bool preBackup=true,IProgress<RestoreProgress>? progress=null,CancellationToken cancellationToken=default);
    Task ExportAsync(IEnumerable<Note> notes,string destination);
    /// <summary>
    /// The default ignores expectedUpdatedAt and does a plain SaveAsync, so no concurrency check
    /// happens unless this is overridden.
    /// </summary>
    public Task SaveRevisionAsync(Note note,DateTimeOffset expectedUpdatedAt)=>SaveAsync(note);
    public Task<IReadOnlyList<NoteVersion>> GetNoteVersionsAsync(string noteId)=>Task.FromResult<IReadOnlyList<NoteVersion>>(Array.Empty<NoteVersion>());
    public Task<Note> RestoreNoteVersionAsync(string noteId,string versionId,DateTimeOffset expectedUpdatedAt)=>throw new NotSupportedException();
    /// <summary>
    /// Tags come only from non-trashed notes, and a null Tags counts as none. Case-only duplicates
    /// collapse to the first spelling seen before sorting, so Work, work, Home yields Home, Work.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetTagsAsync()=>(await GetNotesAsync()).SelectMany(x=>x.Tags??[]).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
    public Task AddTagAsync(string name)=>throw new NotSupportedException();
    /// <summary>
    /// Cancellation is checked once, before searching, and the full result list is then paged.
    /// Offset 20 with limit 10 gives hits 21 to 30, and an offset past the end gives an empty
    /// array.
    /// </summary>
    public async Task<IReadOnlyList<SearchHit>> SearchPageAsync(string query,string?folderId,string?tag,int offset,int limit,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();return (await SearchAsync(query,folderId,tag)).Skip(offset).Take(limit).ToArray();}
    public Task<IReadOnlyDictionary<string,int>> GetAttachmentCountsAsync()=>Task.FromResult<IReadOnlyDictionary<string,int>>(new Dictionary<string,int>());
    /// <summary>
    /// The default never reports progress and does not observe the token.
    /// </summary>
    public Task<string> BackupWithProgressAsync(string destination,IProgress<string>? progress=null,CancellationToken cancellationToken=default)=>BackupAsync(destination);
    /// <summary>
    /// This member and every default below it throw NotSupportedException unless an implementation
    /// overrides them.
    /// </summary>
    public Task<Note> DuplicateAsync(Note note)=>throw new NotSupportedException();
    public Task<TransferReport> ImportAsync(IEnumerable<string> files,ImportOptions options,CancellationToken cancellationToken=default)=>throw new NotSupportedException();
    public Task<TransferReport> ImportFolderAsync(string root,string? parentId,bool copyAttachments,CancellationToken cancellationToken=default)=>throw new NotSupportedException();
    public Task<TransferReport> ExportWithOptionsAsync(IEnumerable<Note> notes,string destination,ExportOptions options,CancellationToken cancellationToken=default)=>throw new NotSupportedException();
    public Task RemoveAttachmentAsync(string noteId,string attachmentId)=>throw new NotSupportedException();
    public Task<int> PurgeTrashAsync(DateTimeOffset cutoff)=>throw new NotSupportedException();
}
