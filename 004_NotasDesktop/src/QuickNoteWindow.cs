using Avalonia.Controls;

namespace Notas.Desktop;

/// <summary>A quick-note window owned by the main window (issue #12).</summary>
public sealed class QuickNoteWindow : Window // pending #12
{
    public bool IsReady { get; }
    public string? StartupError { get; }
    public QuickNoteModel Model { get; } = new();
    public Task<bool> CloseForOwnerAsync() => Task.FromResult(true);
}

public sealed class QuickNoteModel // pending #12
{
    public string SaveStatus { get; } = "";
    public string Error { get; } = "";
}
