/*
 * Keeps rolling automatic backups of the note library in a backups/automaticos folder beside it,
 * recording each copy's name, completion time, size and SHA-256 in state.json. In RunIfDueAsync, a
 * semaphore and an exclusive lock file allow one run at a time, and LoadAsync validates the
 * record. A new copy is made when the newest is missing, a week old, dated in the future or
 * altered. PruneAsync then deletes verified copies beyond the five newest. Listed failures pause
 * attempts for 15 minutes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Notas.Application;
using Notas.Core;

namespace Notas.Infrastructure;

public sealed class AutomaticBackups
{
    /// <summary>
    /// Accepts only the shape built in RunIfDueAsync: "auto-", 8 digits, "T", 9 digits, "Z-", a
    /// 32-char lowercase hex GUID and ".zip"; LoadAsync rejects record entries that do not match.
    /// </summary>
    private static readonly Regex ManagedName = new(
        @"^auto-[0-9]{8}T[0-9]{9}Z-[a-f0-9]{32}\.zip$",
        RegexOptions.CultureInvariant);

    private INoteStore store;
    private readonly TimeProvider clock;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// When set, runs before this instant return Deferred; set 15 minutes ahead after a blocked
    /// save or a caught failure.
    /// </summary>
    private DateTimeOffset? retryAfter;
    /// <summary>
    /// Reading from the previous run; a later reading earlier than this clears retryAfter.
    /// </summary>
    private DateTimeOffset? lastObservedClock;

    public AutomaticBackups(INoteStore store, TimeProvider? clock = null)
    {
        this.store = store;
        this.clock = clock ?? TimeProvider.System;
        DirectoryPath = Path.GetFullPath(Path.Combine(this.store.LibraryPath, "..", "backups", "automaticos"));
    }

    public string DirectoryPath { get; }
    private string StatePath => Path.Combine(DirectoryPath, "state.json");

    public void RetryNow() => retryAfter = null;

    public async Task<AutomaticBackupResult> RunIfDueAsync(
        bool enabled,
        Func<Task<bool>> saveBuffer)
    {
        if (!enabled)
        {
            return new AutomaticBackupResult(AutomaticBackupOutcome.NotDue, null, null, 0);
        }

        // Zero timeout: a concurrent call in this process returns AlreadyRunning at once instead
        // of waiting.
        if (!await gate.WaitAsync(0))
        {
            return new AutomaticBackupResult(AutomaticBackupOutcome.AlreadyRunning, null, null, 0);
        }

        FileStream? lease = null;
        DateTimeOffset? lastSuccess = null;
        var removedCount = 0;
        string? unrecorded = null;
        try
        {
            var now = clock.GetUtcNow();
            if (lastObservedClock is { } observed && now < observed)
            {
                retryAfter = null;
            }

            lastObservedClock = now;
            if (retryAfter is { } pausedUntil && pausedUntil > now)
            {
                return new AutomaticBackupResult(AutomaticBackupOutcome.Deferred, null, null, 0);
            }

            // The lease opened with FileShare.None is the cross-process lock and stays open until
            // finally; links are rejected on the parent, on the folder before and after creation,
            // and on the lease file.
            lease = await Task.Run(() =>
            {
                RejectLink(Path.GetDirectoryName(DirectoryPath));
                RejectLink(DirectoryPath);
                Directory.CreateDirectory(DirectoryPath);
                RejectLink(DirectoryPath);
                var leasePath = Path.Combine(DirectoryPath, "scheduler.lock");
                RejectLink(leasePath);
                try
                {
                    return new FileStream(
                        leasePath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (IOException error) when ((error.HResult & 0xffff) is 32 or 33 or 11)
                {
                    // An IOException whose low 16 bits of HResult are 32, 33 or 11 is read as the
                    // lease being held elsewhere; other IO errors reach the outer catch.
                    return null;
                }
            });
            if (lease is null)
            {
                return new AutomaticBackupResult(AutomaticBackupOutcome.AlreadyRunning, null, null, 0);
            }
            var state = await LoadAsync();
            // Entries are appended in completion order, so the last one whose file still exists is
            // the newest usable copy.
            var newest = state.Entries.LastOrDefault(e =>
                File.Exists(Path.Combine(DirectoryPath, e.FileName)));
            lastSuccess = newest?.CompletedAt;
            // Example: a copy 6 days old is not due, one 7 days old is; a completion time after
            // now also counts as due.
            var due = newest is null ||
                newest.CompletedAt > now ||
                now - newest.CompletedAt >= TimeSpan.FromDays(7);
            // The count includes entries whose files are gone. When nothing is due, the newest
            // copy is verified: if altered, a fresh backup is forced; otherwise old copies are
            // pruned without a new one.
            if (!due && state.Entries.Count > 5)
            {
                var matches = await Task.Run(() => MatchesAsync(newest!));
                if (!matches)
                {
                    due = true;
                }
                else
                {
                    var (resumedState, resumedWarning, resumedRemoved) = await Task.Run(() => PruneAsync(state));
                    removedCount = resumedRemoved;
                    await SaveStateAsync(resumedState);
                    return new AutomaticBackupResult(AutomaticBackupOutcome.NotDue, lastSuccess, resumedWarning, removedCount);
                }
            }

            if (!due)
            {
                return new AutomaticBackupResult(AutomaticBackupOutcome.NotDue, lastSuccess, null, 0);
            }

            // saveBuffer must flush open edits before copying; false pauses runs for 15 minutes
            // and reports SaveBlocked without writing a copy.
            if (!await saveBuffer())
            {
                retryAfter = clock.GetUtcNow().AddMinutes(15);
                return new AutomaticBackupResult(
                    AutomaticBackupOutcome.SaveBlocked,
                    lastSuccess,
                    "O backup automático aguarda o salvamento das alterações abertas.",
                    0);
            }

            var fileName = $"auto-{now.UtcDateTime:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid():N}.zip";
            var path = Path.Combine(DirectoryPath, fileName);
            unrecorded = path;
            await Task.Run(() => store.BackupAsync(path));
            // Size and SHA-256 are taken from the written file so later MatchesAsync checks can
            // detect any change to it.
            var entry = await Task.Run(async () =>
            {
                RejectLink(path);
                await using var stream = File.OpenRead(path);
                return new AutomaticBackupEntry(
                    fileName,
                    clock.GetUtcNow(),
                    stream.Length,
                    Convert.ToHexString(await SHA256.HashDataAsync(stream)));
            });
            state = state with { Entries = state.Entries.Append(entry).ToArray() };
            await SaveStateAsync(state);
            unrecorded = null;
            lastSuccess = entry.CompletedAt;
            retryAfter = null;

            var (prunedState, retentionWarning, pruned) = await Task.Run(() => PruneAsync(state));
            removedCount = pruned;
            await SaveStateAsync(prunedState);
            return new AutomaticBackupResult(AutomaticBackupOutcome.Saved, lastSuccess, retentionWarning, removedCount);
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException or SqliteException or NotSupportedException)
        {
            // Any listed failure pauses retries for 15 minutes; RetryNow or a backwards clock
            // clears the pause. A copy written but not yet recorded is removed, so a retry does
            // not leave another one behind.
            retryAfter = clock.GetUtcNow().AddMinutes(15);
            try { if (unrecorded is not null) File.Delete(unrecorded); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return new AutomaticBackupResult(
                AutomaticBackupOutcome.Failed,
                lastSuccess,
                "Não foi possível concluir o backup automático. A biblioteca original não foi alterada. " + error.Message,
                removedCount);
        }
        finally
        {
            lease?.Dispose();
            gate.Release();
        }
    }

    /// <summary>
    /// Returns an empty version-1 record for this library when state.json is absent; otherwise
    /// throws InvalidDataException for a directory in its place, a file over 2 MiB, a wrong version
    /// or library path, more than 1000 entries, or any entry with a bad name, a name duplicated
    /// ignoring case, a negative size or a hash that is not 64 hex digits.
    /// </summary>
    private async Task<AutomaticBackupState> LoadAsync()
    {
        RejectLink(StatePath);
        if (Directory.Exists(StatePath))
        {
            throw new InvalidDataException("O registro de backups foi substituído por um diretório.");
        }

        if (!File.Exists(StatePath))
        {
            return new(1, Path.GetFullPath(store.LibraryPath), []);
        }

        if (new FileInfo(StatePath).Length > 2 * 1024 * 1024)
        {
            throw new InvalidDataException("Registro de backups grande demais.");
        }
        var state = JsonSerializer.Deserialize<AutomaticBackupState>(await File.ReadAllTextAsync(StatePath));
        if (state is null || state.Version != 1 || state.Entries is null || state.Entries.Count > 1000 ||
            !string.Equals(state.LibraryPath, Path.GetFullPath(store.LibraryPath),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidDataException("Registro de backups inválido ou pertencente a outra biblioteca.");
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in state.Entries)
        {
            if (entry is null || entry.FileName is null || !ManagedName.IsMatch(entry.FileName) ||
                !names.Add(entry.FileName) || entry.Size < 0 || entry.Sha256 is null ||
                !Regex.IsMatch(entry.Sha256, "^[A-Fa-f0-9]{64}$"))
            {
                throw new InvalidDataException("O registro contém uma referência de backup inválida.");
            }
        }

        return state;
    }

    private Task SaveStateAsync(AutomaticBackupState state)
    {
        return RecoveryJournal.WriteTextAtomicallyAsync(StatePath, JsonSerializer.Serialize(state));
    }

    /// <summary>
    /// Entries whose files are missing drop out of the returned record. Of the rest, the five most
    /// recent are kept and each older one is deleted only if its size and hash still match; eight
    /// present copies leave the three oldest as candidates. Altered or undeletable copies stay
    /// listed and set a warning; only the last warning is returned.
    /// </summary>
    private async Task<(AutomaticBackupState State, string? Warning, int Removed)> PruneAsync(
        AutomaticBackupState state)
    {
        var visible = state.Entries
            .Where(e => File.Exists(Path.Combine(DirectoryPath, e.FileName)))
            .ToArray();
        var keep = visible.ToList();
        string? warning = null;
        var removed = 0;
        foreach (var entry in Enumerable.Reverse(visible).Skip(5))
        {
            var path = Path.GetFullPath(Path.Combine(DirectoryPath, entry.FileName));
            // A candidate outside the backup folder aborts the prune with InvalidDataException,
            // which RunIfDueAsync reports as Failed.
            if (Path.GetDirectoryName(path) != DirectoryPath)
            {
                throw new InvalidDataException("Destino de retenção inválido.");
            }
            try
            {
                RejectLink(path);
                if (!File.Exists(path))
                {
                    keep.Remove(entry);
                    continue;
                }
                if (!await MatchesAsync(entry))
                {
                    warning = "Uma cópia antiga foi modificada e não foi removida automaticamente.";
                    continue;
                }
                File.Delete(path);
                keep.Remove(entry);
                removed++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                warning = "Algumas cópias antigas não puderam ser removidas; foram preservadas.";
            }
        }
        return (state with { Entries = keep }, warning, removed);
    }

    /// <summary>
    /// True only when the length equals the recorded size and the SHA-256 hex matches ignoring
    /// case; a size mismatch skips hashing. Throws if the file cannot be opened.
    /// </summary>
    private async Task<bool> MatchesAsync(AutomaticBackupEntry entry)
    {
        var path = Path.Combine(DirectoryPath, entry.FileName);
        RejectLink(path);
        await using var stream = File.OpenRead(path);
        if (stream.Length != entry.Size) return false;
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return string.Equals(digest, entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws IOException for a symbolic link or an existing reparse point, checked as a directory
    /// if one exists there and as a file otherwise; a nonexistent path passes.
    /// </summary>
    private static void RejectLink(string path)
    {
        FileSystemInfo item = Directory.Exists(path)
            ? new DirectoryInfo(path)
            : new FileInfo(path);
        if (item.LinkTarget is not null ||
            (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint)))
        {
            throw new IOException("Links não são permitidos na área de backups automáticos.");
        }
    }
}
