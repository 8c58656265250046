/*
 * Holds the state of a note search view: the query, optional folder and tag filters, the result
 * list, the selected result, and the labels derived from them for the empty and detail panels. A
 * change to the query or a filter calls Schedule, which runs SearchAsync with a 200 ms delay. Each
 * run increments a generation counter and cancels the run before it. Results are applied only
 * while the run is still the latest and the view is active. LoadMoreAsync appends further pages of
 * 200 under the same generation. TrashPresentation formats folder paths and deletion ages for
 * trashed notes.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Notas.Application;
using Notas.Core;

namespace Notas.Desktop.ViewModels;

public sealed partial class SearchViewModel(INoteStore store) : ObservableObject {
    private INoteStore _store = store;
    [ObservableProperty] private string query = "";
    [ObservableProperty] private string? folderId;
    [ObservableProperty] private string? tag;
    [ObservableProperty] private SearchResult? selected;
    [ObservableProperty] private string status = "Busque por título ou conteúdo.";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool hasMore;
    [ObservableProperty] private string error = "";
    /// <summary>
    /// SearchAsync and Deactivate increment this counter. A run compares its captured value after
    /// each await and drops its work on a mismatch, so a slow older search cannot overwrite newer
    /// results.
    /// </summary>
    private long generation;
    /// <summary>
    /// This stays false until Activate is called, and both search methods return early while it is
    /// false.
    /// </summary>
    private bool active;
    /// <summary>
    /// This is the source of the run in flight. Starting a new run cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? searchCancellation;
    public ObservableCollection<SearchResult> Results { get; } = [];
    public IReadOnlyList<Folder> Folders { get; private set; } = Array.Empty<Folder>();
    public IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();

    public string FolderLabel => FolderId is null ? "Todas as pastas" : Folders.FirstOrDefault(x => x.Id == FolderId)?.Name ?? "Pasta";
    public string TagLabel => Tag is null ? "Todas as etiquetas" : "#" + Tag;
    public string FolderPath(string? id) => GetFolderPath(id, Folders);
    public bool HasFilters => FolderId is not null || Tag is not null;
    public bool Empty => !Busy && Results.Count == 0;
    public bool HasError => Error.Length > 0;
    public string EmptyTitle => HasError ? Error : string.IsNullOrWhiteSpace(Query) ? "Pesquisar em todas as notas" : $"Nenhuma nota encontrada para “{Query}”";
    public string EmptyDescription => HasError ? "Tente novamente. Suas notas continuam na biblioteca." : !HasFilters ? "Busque por palavras no título ou no conteúdo das notas. A lixeira não é pesquisada." : $"A pesquisa está limitada {(FolderId is null ? $"pela etiqueta “{TagLabel}”" : $"à pasta “{FolderLabel}” e suas subpastas")}. Remova os filtros para procurar em toda a biblioteca.";
    public string DetailCaption => Selected is null ? "" : Selected.Path + " · editada " + Selected.Note.UpdatedLabel;
    /// <summary>
    /// BuildResult keeps at most 100 lines, so exactly 100 means more lines may have matched.
    /// </summary>
    public string DetailCount => Selected is null ? "" : $"{Selected.Occurrences} ocorrências nesta nota" + (Selected.Lines.Count == 100 ? " · até 100 linhas exibidas" : "");
    public bool HasSelected => Selected is not null;

    partial void OnQueryChanged(string value) => Schedule();
    partial void OnFolderIdChanged(string? value) { OnPropertyChanged(nameof(FolderLabel)); FiltersChanged(); }
    partial void OnTagChanged(string? value) { OnPropertyChanged(nameof(TagLabel)); FiltersChanged(); }
    partial void OnSelectedChanged(SearchResult? value) { OnPropertyChanged(nameof(DetailCaption)); OnPropertyChanged(nameof(DetailCount)); OnPropertyChanged(nameof(HasSelected)); }
    partial void OnErrorChanged(string value) { OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(EmptyTitle)); OnPropertyChanged(nameof(EmptyDescription)); }
    private void FiltersChanged() { OnPropertyChanged(nameof(HasFilters)); Schedule(); }

    public void Activate(IReadOnlyList<Folder> folders, IReadOnlyList<Note> notes) {
        Folders = folders;
        // Tags that differ only in case collapse into the first one seen, and the result is sorted
        // with the default comparer.
        Tags = notes.SelectMany(x => x.Tags ?? []).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
        active = true;
        // A filter that no longer exists is cleared. Clearing it schedules its own search, which
        // the Schedule call below then supersedes.
        if (FolderId is not null && !folders.Any(x => x.Id == FolderId)) FolderId = null;
        if (Tag is not null && !Tags.Contains(Tag)) Tag = null;
        OnPropertyChanged(nameof(FolderLabel));
        Schedule();
    }
    /// <summary>
    /// Incrementing the generation makes runs in flight skip their own Busy reset, so Busy is
    /// cleared here.
    /// </summary>
    public void Deactivate() { active = false; generation++; searchCancellation?.Cancel(); Busy = false; HasMore = false; NotifyState(); }
    /// <summary>
    /// Each setter schedules a search, and the second one supersedes the first through the
    /// generation counter.
    /// </summary>
    public void ClearFilters() { FolderId = null; Tag = null; }
    /// <summary>Searches another library from now on; results of the old one are dropped.</summary>
    public void SwitchStore(INoteStore next) {
        _store = next;
        Results.Clear();
    }
    /// <summary>
    /// Property-change handlers cannot await, so the debounced search runs fire-and-forget.
    /// </summary>
    private async void Schedule() => await SearchAsync(true);
    public async Task SearchAsync(bool debounce = false) {
        var token = ++generation;
        if (!active) return;
        searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        // These inputs are captured so the background work uses this run's values even if the
        // properties change meanwhile.
        var text = Query;
        var folder = FolderId;
        var label = Tag;
        var folders = Folders;
        Error = "";
        Results.Clear();
        Selected = null;
        HasMore = false;
        // When SearchText.Terms finds no term, the store is not queried: the try block returns at
        // once, and finally clears Busy.
        Busy = SearchText.Terms(text).Length > 0;
        Status = Busy ? "Pesquisando…" : "Busque por título ou conteúdo.";
        NotifyState();
        try {
            if (!Busy) return;
            // Every keystroke starts a new run, which cancels the pending delay, so only the last
            // change within 200 ms reaches the store. The resulting OperationCanceledException is
            // swallowed below.
            if (debounce) await Task.Delay(200, cancellation.Token);
            if (token != generation || !active) return;
            // Task.Run keeps the store query and result building off the calling thread. The
            // per-hit token check stops building results soon after a newer run cancels this one.
            var results = (await Task.Run(async () => {
                var hits = await _store.SearchPageAsync(text, folder, label, 0, 200, cancellation.Token);
                return hits.Select(hit => {
                    cancellation.Token.ThrowIfCancellationRequested();
                    return BuildResult(hit.Note, text, folders);
                }).ToArray();
            }, cancellation.Token));
            if (token != generation || !active) return;
            foreach (var result in results) Results.Add(result);
            // A full page of 200 means more may exist. A total that is an exact multiple of 200
            // therefore offers one more load, which returns nothing.
            HasMore = results.Length == 200;
            Selected = Results.FirstOrDefault();
            Status = $"{Results.Count} notas encontradas" + (HasMore ? " · carregue mais resultados" : "");
        } catch (OperationCanceledException) { } catch {
            if (token == generation && active) Error = Status = "Não foi possível pesquisar. Tente novamente.";
        } finally {
            // The field is cleared only if it still holds this run's source, because a newer run
            // may already have replaced it.
            if (ReferenceEquals(searchCancellation, cancellation)) searchCancellation = null;
            if (token == generation && active) { Busy = false; NotifyState(); }
        }
    }
    public async Task LoadMoreAsync() {
        // The generation is reused rather than incremented, so a search started meanwhile makes
        // these results be dropped.
        if (Busy || !HasMore || !active) return;
        searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        searchCancellation = cancellation;
        var token = generation;
        var text = Query;
        var folder = FolderId;
        var label = Tag;
        // The offset is the number of results already shown. Example: after a first page of 200,
        // the next request starts at 200 and can bring the total to 400.
        var offset = Results.Count;
        var folders = Folders;
        Busy = true;
        try {
            var more = await Task.Run(async () => {
                var hits = await _store.SearchPageAsync(text, folder, label, offset, 200, cancellation.Token);
                return hits.Select(hit => {
                    cancellation.Token.ThrowIfCancellationRequested();
                    return BuildResult(hit.Note, text, folders);
                }).ToArray();
            }, cancellation.Token);
            if (token != generation || !active) return;
            foreach (var result in more) Results.Add(result);
            HasMore = more.Length == 200;
            Status = Results.Count + " notas carregadas";
        } catch (OperationCanceledException) { } catch {
            if (token == generation && active) Error = "Não foi possível carregar mais resultados.";
        } finally {
            if (ReferenceEquals(searchCancellation, cancellation)) searchCancellation = null;
            if (token == generation && active) Busy = false;
        }
    }
    private static SearchResult BuildResult(Note note, string text, IReadOnlyList<Folder> folders) {
        // Lines are numbered from 1 and have a trailing CR removed. Only lines containing a search
        // term are kept, and at most the first 100 of them.
        var lines = note.Markdown.Split('\n').Select((line, i) => new SearchLine(i + 1, line.TrimEnd('\r'), text)).Where(line => SearchText.FindTerms(line.Text, text).Count > 0).Take(100).ToArray();
        var plain = MarkdownText.PlainText(note.Markdown);
        // The occurrence count adds the term matches in the title and in the Markdown body.
        return new(note, SearchText.Snippet(plain, text, 170), GetFolderPath(note.FolderId, folders), SearchText.FindTerms(note.Title, text).Count + SearchText.FindTerms(note.Markdown, text).Count, lines, text);
    }
    /// <summary>
    /// The method walks ParentId links upward and inserts each name at the front, so the path reads
    /// from the root. Example: folder B under A gives "A › B". The seen set stops on a cycle, a
    /// missing folder ends the walk, and no name at all yields "Sem pasta".
    /// </summary>
    private static string GetFolderPath(string? id, IReadOnlyList<Folder> folders) {
        var names = new List<string>();
        var seen = new HashSet<string>();
        string? current = id;
        while (current is not null && seen.Add(current)) {
            var folder = folders.FirstOrDefault(x => x.Id == current);
            if (folder is null) break;
            names.Insert(0, folder.Name);
            current = folder.ParentId;
        }
        return names.Count == 0 ? "Sem pasta" : string.Join(" › ", names);
    }

    private void NotifyState() { OnPropertyChanged(nameof(Empty)); OnPropertyChanged(nameof(EmptyTitle)); OnPropertyChanged(nameof(EmptyDescription)); }
}
public static class TrashPresentation {
    /// <summary>
    /// This uses the same parent walk as SearchViewModel.GetFolderPath: root first, stopping on
    /// cycles or missing folders.
    /// </summary>
    public static string FolderPath(string? id, IReadOnlyList<Folder> folders) {
        var names = new List<string>();
        var seen = new HashSet<string>();
        while (id is not null && seen.Add(id)) {
            var folder = folders.FirstOrDefault(x => x.Id == id);
            if (folder is null) break;
            names.Insert(0, folder.Name);
            id = folder.ParentId;
        }
        return names.Count == 0 ? "Sem pasta" : string.Join(" › ", names);
    }

    public static string Age(Note note, DateTimeOffset now) {
        // The value counts local calendar days, not elapsed 24-hour periods. A note deleted at
        // 23:50 and viewed at 00:10 gives 1. A null DeletedAt or a future date gives 0.
        var days = Math.Max(0, (now.LocalDateTime.Date - (note.DeletedAt ?? now).LocalDateTime.Date).Days);
        return days switch { 0 => "Excluída hoje", 1 => "Excluída ontem", _ => $"Excluída há {days} dias" };
    }
    public static string Description(Note note, IReadOnlyList<Folder> folders, bool automaticCleanup, DateTimeOffset now) {
        var basic = Age(note, now) + $" · de {FolderPath(note.FolderId, folders)}.";
        if (!automaticCleanup) return basic + " Restaure para editar. Limpeza automática desativada.";
        // Days left until 30 days after deletion, rounded up. Deleted 29.5 days ago gives 1. At or
        // past 30 days, the value clamps to 0 and the next-startup message is shown.
        var days = Math.Max(0, (int)Math.Ceiling(((note.DeletedAt ?? now).AddDays(30) - now).TotalDays));
        return basic + (days == 0 ? " Será excluída definitivamente na próxima inicialização." : $" Limpeza na inicialização após completar 30 dias ({days} dia(s) restantes).");
    }
}
