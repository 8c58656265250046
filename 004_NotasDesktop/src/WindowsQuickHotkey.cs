namespace Notas.Desktop;

/// <summary>The global quick-note hotkey (issue #12, GAPS.md decision 11).</summary>
public sealed class WindowsQuickHotkey : IDisposable // pending #12
{
    public void Dispose() { }
}
