using Notas.Infrastructure;

namespace Notas.Desktop.Controls;

/// <summary>The destination and options chosen for a restore.</summary>
public sealed record RestoreChoice(
    RestoreDestination Destination,
    bool PreBackup,
    bool RestorePreferences = false,
    string? ArchivePath = null,
    BackupPreview? Preview = null,
    Notas.Core.LibraryRestoreMode Mode = Notas.Core.LibraryRestoreMode.Add);
