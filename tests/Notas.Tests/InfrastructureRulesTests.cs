/*
 * Checks the file-system rules of Notas.Infrastructure, each test in its own temporary folder. The
 * settings tests show how out-of-range values are normalised and how a backup's preferences merge
 * with the current machine's. The other tests cover recovery draft naming, atomic writing and
 * matching, Markdown file import helpers, and the validation of attachment links in a note.
 */
using System.Text.Json;
using Notas.Core;
using Notas.Infrastructure;
using Xunit;

namespace Notas.Tests;

public sealed class InfrastructureRulesTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets a fresh folder, and Dispose deletes
    /// it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("notas-test-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Fixed epoch timestamps make notes comparable; the tags parameter lets MatchesSavedNote be
    /// checked with null, empty and different tags.
    /// </summary>
    static Note Sample(string[]? tags) => new("n1", "Título", "Corpo", null, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, false, false, null, tags);

    [Fact]
    public void SettingsAreNormalisedAndAnUnreadableFileGivesDefaults()
    {
        var settings = new SettingsStore(root);
        // Theme "Roxo" becomes "Sistema", FontSize 40 becomes 24, Width 100 becomes 720 and
        // ProofNumber -3 becomes 0, while "Ler" is kept; the duplicate "a" and the blank folder
        // are dropped.
        File.WriteAllText(Path.Combine(root, "settings.json"), """{"Theme":"Roxo","FontSize":40,"Width":100,"EditorMode":"Ler","ProofNumber":-3,"CollapsedFolders":["a","a"," "]}""");
        var loaded = settings.Load();
        Assert.Equal(("Sistema", 24d, 720d, "Ler", 0), (loaded.Theme, loaded.FontSize, loaded.Width, loaded.EditorMode, loaded.ProofNumber));
        Assert.Equal(["a"], loaded.CollapsedFolders);
        // Malformed JSON does not throw; Load gives default Preferences.
        File.WriteAllText(Path.Combine(root, "settings.json"), "{ quebrado");
        Assert.Equal(new Preferences(), settings.Load());
    }

    [Fact]
    public void MergeTakesAppearanceFromTheBackupAndKeepsMachineSettings()
    {
        var snapshot = new Preferences { Theme = "Escuro", FontSize = 99, LibraryLocation = "/outra", WeeklyBackup = true, TrayEnabled = false, ProofNumber = 9 };
        var current = new Preferences { LibraryLocation = "/minha", AutomaticTrashCleanup = true, ProofNumber = 4 };
        // Appearance comes from the snapshot, with FontSize 99 becoming 24. Machine settings come
        // from the current preferences, including unset defaults: WeeklyBackup false and
        // TrayEnabled true despite the snapshot.
        var merged = BackupPreferencesFile.MergeAppearanceAndEditor(snapshot, current);
        Assert.Equal(("Escuro", 24d), (merged.Theme, merged.FontSize));
        Assert.Equal(("/minha", false, true, true, 4), (merged.LibraryLocation, merged.WeeklyBackup, merged.AutomaticTrashCleanup, merged.TrayEnabled, merged.ProofNumber));
    }

    [Fact]
    public async Task RecoveryJournalNamesFilesSafelyAndWritesAtomically()
    {
        var journal = new RecoveryJournal(Path.Combine(root, "biblioteca"));
        // The recovery folder sits beside the library folder, and a plain id is used as the file
        // name.
        Assert.Equal(Path.Combine(root, "recovery", "n1.json"), journal.PathFor("n1"));
        // An id that is not a safe file name is replaced by 64 hex characters.
        Assert.Matches("^[0-9A-F]{64}\\.json$", Path.GetFileName(journal.PathFor("../fora")));
        await journal.WriteAsync(Sample(["a"]));
        // Tags are cleared before comparing because record equality compares string[] by
        // reference.
        Assert.Equal(Sample(["a"]) with { Tags = null }, JsonSerializer.Deserialize<Note>(File.ReadAllText(journal.PathFor("n1")))! with { Tags = null });
        // Only the final file is left after writing, with no temporary file beside it.
        Assert.Equal(["n1.json"], Directory.GetFiles(journal.DirectoryPath).Select(Path.GetFileName));
        journal.Remove("n1");
        Assert.Empty(Directory.GetFiles(journal.DirectoryPath));

        // Null tags and empty tags count as the same note.
        Assert.True(RecoveryJournal.MatchesSavedNote(Sample(null), Sample([])));
        Assert.True(RecoveryJournal.MatchesSavedNote(Sample(["a"]), Sample(["a"])));
        Assert.False(RecoveryJournal.MatchesSavedNote(Sample(["a"]), Sample(["b"])));
        Assert.False(RecoveryJournal.MatchesSavedNote(Sample(null), Sample(null) with { Markdown = "outro" }));
        Assert.Throws<InvalidDataException>(() => RecoveryJournal.ValidateDraft(Sample(null) with { Id = "a/b" }));
    }

    [Fact]
    public void MarkdownFilesSplitTitlesNameFilesAndRewriteLinks()
    {
        // A leading "# " heading becomes the trimmed title and the blank line after it is dropped;
        // without a heading, the file name minus its extension is used.
        Assert.Equal(("Compras", "- café\n"), MarkdownFiles.SplitTitle("x.md", "# Compras \r\n\r\n- café\n"));
        Assert.Equal(("lista", "texto"), MarkdownFiles.SplitTitle("/a/lista.md", "texto"));
        Assert.Equal("a_b", MarkdownFiles.SafeName("a/b."));
        // Device names are prefixed with "Nota-"; a name of only dots and spaces gives "Sem
        // título", and long names are cut to 80 characters.
        Assert.Equal("Nota-CON", MarkdownFiles.SafeName("CON"));
        Assert.Equal("Nota-nul.txt", MarkdownFiles.SafeName("nul.txt"));
        Assert.Equal("Sem título", MarkdownFiles.SafeName(" ... "));
        Assert.Equal(80, MarkdownFiles.SafeName(new string('x', 100)).Length);
        // Only link targets found in the map are replaced; the http link is left as is.
        Assert.Equal("[a](novo.png) e [b](http://x)\n", MarkdownFiles.Rewrite("[a](velho.png) e [b](http://x)\n", new Dictionary<string, string> { ["velho.png"] = "novo.png" }));
    }

    [Fact]
    public void AttachmentReferencesAcceptOnlyExistingFilesInsideTheLibrary()
    {
        Directory.CreateDirectory(Path.Combine(root, "anexos", "n1"));
        File.WriteAllText(Path.Combine(root, "anexos", "n1", "foto 1.png"), "");
        File.WriteAllText(Path.Combine(root, "fora.png"), "");
        // An existing file under the folder is accepted once %20 is decoded, and the https link is
        // not checked against the folder.
        AttachmentReferences.Validate("![f](anexos/n1/foto%201.png) [s](https://x/anexos/..)", root);
        // A parent step, an encoded "..%2F", a missing file and an empty segment ("//") are each
        // rejected.
        foreach (var url in new[] { "anexos/../fora.png", "anexos/n1/..%2F..%2Ffora.png", "anexos/n1/falta.png", "anexos//n1/foto%201.png" })
            Assert.Throws<InvalidDataException>(() => AttachmentReferences.Validate($"[x]({url})", root));
    }
}
