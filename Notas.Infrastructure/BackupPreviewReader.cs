/*
 * Builds a preview of a backup archive by hashing it, restoring it into a uniquely named temporary
 * directory, and querying the restored database and manifest for counts and the creation time. The
 * temporary directory is removed however ReadAsync exits. The preview carries the archive's
 * SHA-256, and EnsureUnchangedAsync recomputes the hash later, so a caller can detect that the
 * file changed between preview and restore.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Notas.Infrastructure;

/// <summary>Reads manifest, database and attachment metadata without touching the live library.</summary>
public static class BackupPreviewReader
{
    public static async Task<BackupPreview> ReadAsync(string archivePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The "N" format gives 32 hex digits without hyphens, so concurrent previews get separate
        // directories.
        var temporary = Path.Combine(
            Path.GetTempPath(),
            "notas-preview-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The stream stays open through the restore with FileShare.Read, which denies writers
            // meanwhile; its Length is reported in the preview.
            await using var source = new FileStream(
                archivePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            var hash = Convert.ToHexString(
                await SHA256.HashDataAsync(source, cancellationToken));
            var restored = await BackupRestore.RestoreAsync(
                archivePath,
                Path.Combine(temporary, "library"),
                cancellationToken);
            var database = new SqliteNoteStore(
                restored.LibraryPath,
                false);
            var folders = await database.GetFoldersAsync();
            var tags = await database.GetTagsAsync();
            var manifest = System.Text.Json.JsonSerializer.Deserialize<BackupManifest>(
                await File.ReadAllTextAsync(
                    Path.Combine(restored.LibraryPath, "manifest.json"),
                    cancellationToken),
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            cancellationToken.ThrowIfCancellationRequested();
            // A default CreatedAt is reported as null, meaning the manifest carried no date.
            return new BackupPreview(
                manifest.CreatedAt == default ? null : manifest.CreatedAt,
                restored.NoteCount, restored.TrashCount, folders.Count, tags.Count,
                restored.AttachmentCount, source.Length, restored.BackupPreferences is not null,
                restored.LegacyBackup, hash);
        }
        finally
        {
            // Runs on success, exception and cancellation, and deletes recursively because the
            // restore fills the directory with files.
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
        }
    }

    public static async Task EnsureUnchangedAsync(
        string archivePath, BackupPreview preview, CancellationToken token = default)
    {
        await using var file = new FileStream(
            archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
        // An ordinal comparison is enough because both hashes come from Convert.ToHexString in the
        // same uppercase form.
        if (!string.Equals(hash, preview.ArchiveSha256, StringComparison.Ordinal))
            throw new InvalidDataException(
                "O arquivo de backup mudou depois da prévia. Selecione-o novamente antes de restaurar.");
    }
}
