/*
 * Keeps crash-recovery drafts of notes as JSON files in a "recovery" folder beside the library
 * folder, one file per note id. Writes go to a temporary file that is flushed and then moved over
 * the target, so a reader sees either the old or the new whole file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Notas.Core;

namespace Notas.Infrastructure;

public sealed class RecoveryJournal
{
    public RecoveryJournal(string libraryPath)
    {
        DirectoryPath = Path.GetFullPath(Path.Combine(libraryPath, "..", "recovery"));
    }

    public string DirectoryPath { get; }

    public string PathFor(string id)
    {
        // Ids of 1 to 128 ASCII letters, digits, '-' or '_' are used as they are; any other id
        // maps to the 64-character hex SHA-256 of its UTF-8 bytes.
        string name = id is { Length: > 0 and <= 128 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? id : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
        return Path.Combine(DirectoryPath, name + ".json");
    }

    public Task WriteAsync(Note note) => WriteTextAtomicallyAsync(PathFor(note.Id), JsonSerializer.Serialize(note));

    public void Remove(string id)
    {
        string path = PathFor(id);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Tags are nulled for the record comparison and then compared element by element, with a null
    /// list counting as empty.
    /// </summary>
    public static bool MatchesSavedNote(Note draft, Note saved) => draft with { Tags = null } == saved with { Tags = null }
        && (draft.Tags ?? []).SequenceEqual(saved.Tags ?? []);

    public static void ValidateDraft(Note draft)
    {
        if (draft.Id is null || draft.Title is null || draft.Markdown is null || draft.Tags?.Any(t => t is null) == true)
            throw new InvalidDataException("O rascunho contém campos inválidos.");
        StorageNames.RequireSegment(draft.Id);
    }

    public static async Task WriteTextAtomicallyAsync(string path, string text)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                await stream.WriteAsync(data);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // The temporary file is left behind only when the write or move failed; cleanup errors
            // are swallowed so they don't replace the original exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
