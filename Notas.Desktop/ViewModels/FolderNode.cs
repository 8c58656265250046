using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Notas.Core;

namespace Notas.Desktop.ViewModels;

/// <summary>
/// One folder in the library tree; the count covers the notes directly in it, not in subfolders.
/// </summary>
public sealed partial class FolderNode(Folder folder, int noteCount) : ObservableObject
{
    [ObservableProperty] private bool isExpanded;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowLabel))] private bool isEditing;
    [ObservableProperty] private string editingName = "";

    public Folder Folder { get; } = folder;
    public ObservableCollection<FolderNode> Children { get; } = [];
    public string Name => Folder.Name;
    public bool ShowLabel => !IsEditing;
    public string CountLabel => noteCount == 0 ? "" : noteCount.ToString();
    public event Action<FolderNode>? ExpansionChanged;

    partial void OnIsExpandedChanged(bool value) => ExpansionChanged?.Invoke(this);
}
