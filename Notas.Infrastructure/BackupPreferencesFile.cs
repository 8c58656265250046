/*
 * Writes the user's preferences into a backup as versioned JSON and reads them back, with a size
 * limit checked on both sides. The library location and last-backup fields are cleared when
 * writing, and cleared again after reading. MergeAppearanceAndEditor combines a restored snapshot
 * with the live preferences: the listed machine and behaviour fields come from the current
 * preferences, and everything else comes from the normalized snapshot.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Notas.Core;

namespace Notas.Infrastructure;
/// <summary>
/// Serializes preferences into a backup library. Machine paths and
/// backup history never travel inside a backup library.
/// </summary>
public static class BackupPreferencesFile
{
    /// <summary>
    /// 262144 bytes (256 KiB). The writer compares this with the UTF-8 byte count of the JSON, and
    /// the reader compares it with the file length.
    /// </summary>
    public const long MaximumBytes = 262144L;

    internal static async Task WriteAsync(string destination, SettingsStore settings, CancellationToken cancellationToken)
    {
        var current = await settings.LoadForBackupAsync(cancellationToken);
        // The `with` expression copies the loaded record with the two machine-specific fields
        // nulled, leaving the loaded record itself unchanged.
        var portable = current with
        {
            LibraryLocation = null,
            LastBackup = null
        };
        var json = JsonSerializer.Serialize(new Snapshot(1, portable), Options);
        // Counts encoded bytes rather than characters, so a character such as "ç" counts as two
        // bytes.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes)
            throw new IOException("As preferências excedem o limite do formato de backup.");
        // Checked before the write, so a cancellation that arrives after serialization never
        // starts the atomic write.
        cancellationToken.ThrowIfCancellationRequested();
        await RecoveryJournal.WriteTextAtomicallyAsync(destination, json);
    }

    internal static async Task<Preferences> ReadAsync(string path, CancellationToken cancellationToken)
    {
        // The length is checked before reading, so an oversized file is rejected without being
        // loaded into memory.
        if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes)
            throw new InvalidDataException("Preferências ausentes ou grandes demais no backup.");
        var json = await File.ReadAllTextAsync(path, cancellationToken);
        var snapshot = JsonSerializer.Deserialize<Snapshot>(json, Options);
        // Only version 1 is accepted, which is exactly what WriteAsync emits.
        if (snapshot is null || snapshot.Version != 1 || snapshot.Preferences is null)
            throw new InvalidDataException("Versão de preferências não suportada no backup.");
        // The fields are cleared again because the file could hold values the writer never put
        // there.
        return SettingsStore.Normalize(snapshot.Preferences) with
        {
            LibraryLocation = null,
            LastBackup = null
        };
    }

    public static Preferences MergeAppearanceAndEditor(Preferences snapshot, Preferences current)
        => SettingsStore.Normalize(snapshot) with
        {
            LibraryLocation = current.LibraryLocation,
            LastBackup = current.LastBackup,
            WeeklyBackup = current.WeeklyBackup,
            AutomaticTrashCleanup = current.AutomaticTrashCleanup,
            GlobalQuickNoteHotkey = current.GlobalQuickNoteHotkey,
            TrayEnabled = current.TrayEnabled,
            ProofNumber = current.ProofNumber
        };

    /// <summary>
    /// Property names are written in camelCase and matched case-insensitively on read, so
    /// PascalCase names also bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
    private sealed record Snapshot(int Version, Preferences Preferences);
}
