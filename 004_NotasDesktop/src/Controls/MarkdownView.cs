using System.Diagnostics;

namespace Notas.Desktop.Controls;

/// <summary>Markdown preview and opening files (issue #6).</summary>
public static class MarkdownView
{
    /// <summary>Opens a file with the system's handler for its type.</summary>
    public static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
