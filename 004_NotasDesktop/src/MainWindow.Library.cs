using Avalonia.Controls;

namespace Notas.Desktop;

/// <summary>Library column: the folder tree and the tag list (issue #8).</summary>
public partial class MainWindow
{
    private void WireLibrary()
    {
        // pending #8: LibraryFolders (FolderTree) events and updates, the TagList buttons
    }

    private void BeginTagRename(Button button, string tag)
    {
        // pending #8
    }
}
