using System.IO.Compression;
using System.Text.Json;
using Notas.Core;

namespace Notas.Infrastructure;

public static class BackupRestore
{
    /// <summary>
    /// Builds a new library at destination from a backup ZIP or from a library folder (a location
    /// change), then validates it: the database opens, every note's anexos/ links resolve and
    /// notes/ holds the Markdown copies. The source is only read. An existing non-empty destination
    /// is refused, and a failure removes the partial one. An archive whose manifest.json is missing
    /// or of an older version restores as a legacy backup and gets a current manifest; a newer
    /// version is refused.
    /// </summary>
    public static async Task<LibraryRestoreResult> RestoreAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        destination = Path.GetFullPath(destination);
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            throw new IOException("O destino da restauração já existe e não está vazio.");
        try
        {
            if (Directory.Exists(source))
            {
                var library = new SqliteNoteStore(source, false);
                DiskSpace.Require(destination, library.Size);
                await library.WriteCopyAsync(destination, null, cancellationToken);
            }
            else
            {
                await using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                await using var archive = await ZipArchive.CreateAsync(stream, ZipArchiveMode.Read, false, null, cancellationToken);
                DiskSpace.Require(destination, archive.Entries.Sum(x => x.Length));
                // Extraction refuses an entry that would land outside destination ("../x").
                await archive.ExtractToDirectoryAsync(destination, cancellationToken);
            }
            var manifestPath = Path.Combine(destination, "manifest.json");
            var manifest = File.Exists(manifestPath) ? JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : null;
            if (manifest?.Version > SqliteNoteStore.FormatVersion) throw new InvalidDataException("Este backup foi criado por uma versão mais nova e não pode ser restaurado.");
            if (!File.Exists(Path.Combine(destination, SqliteNoteStore.DatabaseName))) throw new InvalidDataException("O arquivo escolhido não é um backup de biblioteca válido.");
            var legacy = manifest?.Version != SqliteNoteStore.FormatVersion;
            if (legacy) await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(new BackupManifest(manifest?.CreatedAt ?? default, SqliteNoteStore.FormatVersion)), cancellationToken);
            var store = new SqliteNoteStore(destination, true);
            await store.InitializeAsync();
            var notes = await store.GetNotesAsync();
            var trash = await store.GetNotesAsync(true);
            foreach (var note in notes.Concat(trash)) AttachmentReferences.Validate(note.Markdown, destination);
            if (!Directory.Exists(Path.Combine(destination, "notes"))) await store.WriteMarkdownCopiesAsync(cancellationToken);
            var preferencesPath = Path.Combine(destination, SqliteNoteStore.PreferencesName);
            return new LibraryRestoreResult(destination, notes.Count, trash.Count, (await store.GetAttachmentCountsAsync()).Values.Sum(),
                File.Exists(preferencesPath) ? await BackupPreferencesFile.ReadAsync(preferencesPath, cancellationToken) : null, legacy);
        }
        catch
        {
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            throw;
        }
    }
}

public sealed record BackupPreview(DateTimeOffset? CreatedAt, int NoteCount, int TrashCount, int FolderCount, int TagCount, int AttachmentCount, long ArchiveSize, bool HasPreferences, bool LegacyBackup, string ArchiveSha256);

public sealed record BackupManifest(DateTimeOffset CreatedAt, int Version);

/// <summary>
/// Where a backup is restored: into the open library, or into a new library location.
/// </summary>
public enum RestoreDestination { CurrentLibrary, NewLocation }
