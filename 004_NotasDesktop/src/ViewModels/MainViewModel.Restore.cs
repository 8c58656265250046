using AvaloniaEdit.Document;
using Notas.Application;

namespace Notas.Desktop.ViewModels;

/// <summary>Names RestoreFromBackupAsync uses (issue #11, GAPS.md decision 6).</summary>
public sealed partial class MainViewModel
{
    public TextDocument? Editor => null; // pending #11

    public Task SwitchStoreAsync(INoteStore next, bool reload) => Task.CompletedTask; // pending #11
}
