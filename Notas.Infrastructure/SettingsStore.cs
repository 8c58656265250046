/*
 * Loads and saves user preferences as settings.json under a root folder, and every loaded or saved
 * value passes through Normalize, which replaces unknown choices and clamps sizes. Load is
 * forgiving and returns defaults on read or parse errors. Save writes indented JSON through a
 * flushed temporary file that is then moved over the target. LoadForBackupAsync is strict: it
 * refuses links, oversized files and invalid JSON instead of substituting defaults.
 */
using System.Text.Json;
using Notas.Core;

namespace Notas.Infrastructure;

public sealed class SettingsStore(string root)
{
    public string RootPath { get; } = Path.GetFullPath(root);

    public Preferences Load()
    {
        try
        {
            string path = Path.Combine(RootPath, "settings.json");
            return Normalize(JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path))
                ?? new Preferences());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Preferences();
        }
    }

    public void Save(Preferences value)
    {
        Directory.CreateDirectory(RootPath);
        string destination = Path.Combine(RootPath, "settings.json");
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, Normalize(value), new JsonSerializerOptions { WriteIndented = true });
                stream.Flush(true);
            }
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal async Task<Preferences> LoadForBackupAsync(CancellationToken cancellationToken)
    {
        string path = Path.Combine(RootPath, "settings.json");
        if (Directory.Exists(path)) throw new IOException("O caminho das preferências é um diretório, não um arquivo.");
        // The walk checks the file and every ancestor up to the root, so a symbolic link or
        // reparse point anywhere on the path stops the backup.
        for (string? directory = path; directory is not null; directory = Path.GetDirectoryName(directory))
        {
            FileSystemInfo info = Directory.Exists(directory) ? new DirectoryInfo(directory) : new FileInfo(directory);
            if (info.LinkTarget is not null || (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                throw new IOException("As preferências contêm um vínculo de arquivo; backup recusado.");
        }
        // A missing file is not an error for backup; defaults are returned instead.
        if (!File.Exists(path)) return new Preferences();
        if (new FileInfo(path).Length > BackupPreferencesFile.MaximumBytes)
            throw new IOException("Arquivo de preferências grande demais para o backup.");
        try
        {
            // A JSON null literal is treated like malformed JSON and surfaces as
            // InvalidDataException.
            return Normalize(JsonSerializer.Deserialize<Preferences>(await File.ReadAllTextAsync(path, cancellationToken))
                ?? throw new JsonException("Preferências vazias."));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("O arquivo de preferências está inválido; corrija-o antes de criar o backup.", ex);
        }
    }

    /// <summary>
    /// An unknown theme, font or editor mode string becomes the first listed choice, a ProofNumber
    /// below zero becomes 0, and CollapsedFolders loses blank and duplicate entries.
    /// </summary>
    internal static Preferences Normalize(Preferences value) => value with
    {
        Theme = value.Theme is "Sistema" or "Claro" or "Escuro" ? value.Theme : "Sistema",
        Font = value.Font is "IBM Plex Sans" or "IBM Plex Mono" or "Segoe UI" ? value.Font : "IBM Plex Sans",
        FontSize = Bound(value.FontSize, 12, 24, 16),
        InterfaceScale = Bound(value.InterfaceScale, 1.0, 1.25, 1.0),
        Width = Bound(value.Width, 720, 10000, 1280),
        Height = Bound(value.Height, 560, 10000, 800),
        LibraryWidth = Bound(value.LibraryWidth, 160, 500, 236),
        ListWidth = Bound(value.ListWidth, 234, 650, 308),
        TextWidth = Bound(value.TextWidth, 400, 1200, 720),
        CardListWidth = Bound(value.CardListWidth, 234, 650, 520),
        EditorMode = value.EditorMode is "Editar" or "Dividir" or "Ler" ? value.EditorMode : "Editar",
        ProofNumber = Math.Max(value.ProofNumber, 0),
        CollapsedFolders = value.CollapsedFolders?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray() ?? []
    };

    /// <summary>
    /// Clamps finite numbers into the range and replaces NaN or infinity with the fallback:
    /// FontSize 30 becomes 24, 8 becomes 12 and NaN becomes 16.
    /// </summary>
    internal static double Bound(double number, double minimum, double maximum, double fallback) => double.IsFinite(number) ? Math.Clamp(number, minimum, maximum) : fallback;
}
