namespace Notas.Core;

/// <summary>
/// What a restore produced. PreferencesStatus is left null by the store and filled by the window.
/// </summary>
public sealed record LibraryRestoreResult(string LibraryPath, int NoteCount, int TrashCount, int AttachmentCount, Preferences? BackupPreferences, bool LegacyBackup)
{
    public string? PreferencesStatus { get; init; }
}

public sealed record RestoreProgress(RestorePhase Phase, string Message);

public sealed record TransferItem(string Status, string File, string[] Warnings);

public sealed record TransferReport(TransferItem[] Items, bool Canceled)
{
    /// <summary>
    /// Counts items by status in order of first appearance, e.g. "2 Importado · 1 Ignorado".
    /// </summary>
    public string Summary => (Items.Length == 0 ? "Nenhum item processado." : string.Join(" · ", Items.GroupBy(x => x.Status).Select(x => $"{x.Count()} {x.Key}")) + ".")
        + (Canceled ? " Operação cancelada; os itens concluídos foram mantidos." : "");
}

public sealed record ImportOptions(string? FolderId, ImportConflictPolicy Conflicts, bool CopyAttachments);

public sealed record ExportOptions(bool PreserveFolders, bool IncludeAttachments);
