using Avalonia.Interactivity;
using Notas.Core;

namespace Notas.Desktop;

/// <summary>Attachments, importing and exporting (issue #10).</summary>
public partial class MainWindow
{
    private void WireTransfers()
    {
        // pending #10: dropping files on the editor
    }

    private void AttachFiles(object? sender, RoutedEventArgs e)
    {
        // pending #10
    }

    private void ToggleAttachments(object? sender, RoutedEventArgs e)
    {
        // pending #10
    }

    private Task LoadAttachments() => Task.CompletedTask; // pending #10

    private Task RemoveAttachmentAsync(Attachment file) => Task.CompletedTask; // pending #10

    private void ClearDropPreview()
    {
        // pending #10
    }

    private Task ImportFilesAsync() => Task.CompletedTask; // pending #10

    private Task ImportExportedFolderAsync() => Task.CompletedTask; // pending #10

    /// <summary>The export dialog, scoped to folderId when given (the folder tree's export).</summary>
    private Task ExportAsync(string? folderId) => Task.CompletedTask; // pending #10
}
