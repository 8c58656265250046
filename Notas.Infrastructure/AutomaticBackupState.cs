/*
 * Data shapes for automatic backups: one run's outcome with its last success time, warning and
 * removed count, and a versioned state for a library path that lists completed backup files with
 * time, size and Sha256.
 */
namespace Notas.Infrastructure;

public enum AutomaticBackupOutcome { NotDue, AlreadyRunning, Deferred, SaveBlocked, Saved, Failed }

public sealed record AutomaticBackupResult(AutomaticBackupOutcome Outcome, DateTimeOffset? LastSuccess, string? Warning, int RemovedCount);

public sealed record AutomaticBackupEntry(string FileName, DateTimeOffset CompletedAt, long Size, string Sha256);

public sealed record AutomaticBackupState(int Version, string LibraryPath, IReadOnlyList<AutomaticBackupEntry> Entries);
