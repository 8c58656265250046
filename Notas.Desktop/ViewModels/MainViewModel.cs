using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Notas.Application;
using Notas.Core;

namespace Notas.Desktop.ViewModels;

/// <summary>
/// The main window's library state: the notes of the current context ("all", "folder", "tag" or
/// "trash"), the filtered list with its rows, and the open note.
/// </summary>
public sealed partial class MainViewModel(INoteStore store) : ObservableObject
{
    /// <summary>The template id of a note created empty.</summary>
    public const string BlankTemplate = "blank";

    private IReadOnlyList<Note> contextNotes = [];
    private IReadOnlyDictionary<string, int> attachmentCounts = new Dictionary<string, int>();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Trash))] private string context = "all";
    [ObservableProperty] private string? contextId;
    [ObservableProperty] private string listTitle = "Todas as notas";
    [ObservableProperty] private string countLabel = "";
    [ObservableProperty] private string filter = "";
    [ObservableProperty] private string? tagFilter;
    [ObservableProperty] private NoteListRow? selectedRow;
    [ObservableProperty] private Note? selected;
    [ObservableProperty] private Note? current;
    [ObservableProperty] private string body = "";
    [ObservableProperty] private string saveStatus = "Salvo";
    [ObservableProperty] private string error = "";

    public INoteStore Store { get; private set; } = store;
    /// <summary>The notes listed after the text and tag filters, in list order.</summary>
    public ObservableCollection<Note> Notes { get; } = [];
    /// <summary>The list's rows: notes, with the pinned ones first under a "Fixadas" heading.</summary>
    public ObservableCollection<NoteListRow> Rows { get; } = [];
    public IReadOnlyList<Folder> Folders { get; private set; } = [];
    public IReadOnlyList<string> Tags { get; private set; } = [];
    public bool Trash => Context == "trash";
    public int TrashCount { get; private set; }
    /// <summary>The notes the last trash or restore moved, for the toast's undo.</summary>
    public Note[] LastRemovedNotes { get; set; } = [];
    /// <summary>True when that last action restored notes from the trash.</summary>
    public bool UndoRestores { get; set; }
    /// <summary>Awaited at the end of each refresh, so the library column follows the store.</summary>
    public event Func<Task>? Refreshed;
    /// <summary>The list order within the pinned and other notes: "updated" (the store's, last edited first), "created" (newest first) or "title".</summary>
    public string SortOrder { get; set; } = "updated";

    // The list selects rows and the window works with notes, so each follows the other.
    partial void OnSelectedRowChanged(NoteListRow? value)
    {
        if (value?.Note is { } note) Selected = note;
    }

    partial void OnSelectedChanged(Note? value) =>
        SelectedRow = value is null ? null : Rows.FirstOrDefault(row => row.Note?.Id == value.Id);

    /// <summary>
    /// Reloads folders, tags, the trash count and the context's notes from the store, then filters.
    /// </summary>
    public async Task RefreshAsync()
    {
        Folders = await Store.GetFoldersAsync();
        Tags = await Store.GetTagsAsync();
        var trash = await Store.GetNotesAsync(true);
        TrashCount = trash.Count;
        attachmentCounts = await Store.GetAttachmentCountsAsync();
        contextNotes = Context switch
        {
            "trash" => trash,
            "folder" => (await Store.GetNotesAsync()).Where(note => note.FolderId == ContextId).ToArray(),
            "tag" => (await Store.GetNotesAsync()).Where(note => note.Tags?.Contains(ContextId, StringComparer.OrdinalIgnoreCase) == true).ToArray(),
            _ => await Store.GetNotesAsync()
        };
        ApplyFilter();
        if (Refreshed is { } refreshed) await refreshed();
    }

    /// <summary>
    /// Fills Notes and Rows from the context's notes that hold every term of Filter (in the title
    /// or the text) and the TagFilter tag.
    /// </summary>
    public void ApplyFilter()
    {
        var terms = SearchText.Terms(Filter);
        var notes = contextNotes
            .Where(note => TagFilter is null || note.Tags?.Contains(TagFilter, StringComparer.OrdinalIgnoreCase) == true)
            .Where(note => terms.All(term => SearchText.FindTerms(note.Title, term).Count > 0 || SearchText.FindTerms(note.Markdown, term).Count > 0))
            .OrderBy(note => SortOrder == "title" ? note.DisplayTitle : "", StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(note => SortOrder == "created" ? note.CreatedAt : default)
            // Pinned notes lead outside the trash; the sort order is kept otherwise.
            .OrderBy(note => !Trash && !note.Pinned)
            .ToArray();
        var selectedId = Selected?.Id ?? Current?.Id;
        var now = DateTimeOffset.Now;
        Notes.Clear();
        Rows.Clear();
        foreach (var note in notes)
        {
            if (!Trash && note.Pinned && Rows.Count == 0) Rows.Add(new NoteListRow(null!, "Fixadas"));
            if (!Trash && !note.Pinned && Rows.Count > 0 && Rows[^1].Note?.Pinned == true) Rows.Add(new NoteListRow(null!, "Notas"));
            Notes.Add(note);
            Rows.Add(new NoteListRow(note, null, attachmentCounts.GetValueOrDefault(note.Id), Trash ? TrashPresentation.Age(note, now) : null));
        }
        CountLabel = notes.Length == 1 ? "1 nota" : notes.Length + " notas";
        // Rebuilding the rows drops the list's selection; the same note is selected again.
        Selected = Notes.FirstOrDefault(note => note.Id == selectedId);
        OnSelectedChanged(Selected);
    }

    /// <summary>Makes note the open note (or none) and loads its text.</summary>
    public async Task OpenAsync(Note? note)
    {
        // The open note's latest text is saved first; while it can't be, the note stays open.
        if (!await FlushLatestAsync()) throw new IOException("As alterações da nota aberta ainda não foram salvas.");
        Current = note;
        Body = note?.Markdown ?? "";
    }

    /// <summary>
    /// Saves a new note in the current folder (and tag) context; templateId is BlankTemplate or
    /// an id of NoteTemplates.All.
    /// </summary>
    public async Task<Note> CreateAsync(string templateId)
    {
        var now = DateTimeOffset.Now;
        var (title, markdown) = templateId == BlankTemplate ? ("", "") : NoteTemplates.Create(templateId, now);
        var note = new Note(Guid.NewGuid().ToString("N"), title, markdown, Context == "folder" ? ContextId : null, now, now, false, false, null,
            Context == "tag" && ContextId is not null ? [ContextId] : []);
        await Store.SaveAsync(note);
        await RefreshAsync();
        return Notes.FirstOrDefault(x => x.Id == note.Id) ?? note;
    }
}
