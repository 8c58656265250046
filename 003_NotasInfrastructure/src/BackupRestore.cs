using Notas.Core;

namespace Notas.Infrastructure;

public static class BackupRestore
{
    public static Task<LibraryRestoreResult> RestoreAsync(string source, string destination, CancellationToken cancellationToken = default) => throw new NotImplementedException(); // pending #4
}

public sealed record BackupPreview(DateTimeOffset? CreatedAt, int NoteCount, int TrashCount, int FolderCount, int TagCount, int AttachmentCount, long ArchiveSize, bool HasPreferences, bool LegacyBackup, string ArchiveSha256);

public sealed record BackupManifest(DateTimeOffset CreatedAt, int Version);

/// <summary>
/// Where a backup is restored: into the open library, or into a new library location.
/// </summary>
public enum RestoreDestination { CurrentLibrary, NewLocation }

public sealed record ImportPreview(string File, string Title, long Bytes, int LocalLinks, string? Error);

public sealed record ImportFolderScan(string Root, string[] MarkdownFiles, string[] UnsupportedDocuments);
