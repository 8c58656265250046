namespace Notas.Infrastructure;

public static class StorageNames
{
    private static readonly string[] Reserved = ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i })];

    /// <summary>
    /// Accepts a name only when it is one path segment that is safe on every system: not empty,
    /// "." or "..", no control characters or &lt;&gt;:"/\|?*, no trailing dot or space, and no Windows
    /// device name, with or without an extension ("CON", "nul.txt").
    /// </summary>
    public static void RequireSegment(string name)
    {
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c))
            || name.EndsWith('.') || name.EndsWith(' ') || Reserved.Contains(name.Split('.')[0].TrimEnd(), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"Nome de arquivo inválido: “{name}”.");
    }
}

public static class AttachmentPaths
{
    /// <summary>
    /// Decodes the URL and joins its '/'-separated segments under directory. Any segment that
    /// RequireSegment rejects ("..", "", "C:", …) makes the path unsafe, so it gives null.
    /// </summary>
    public static string? Resolve(string directory, string url)
    {
        var segments = Uri.UnescapeDataString(url).Split('/');
        try { foreach (var segment in segments) StorageNames.RequireSegment(segment); }
        catch (InvalidDataException) { return null; }
        return Path.GetFullPath(Path.Combine([directory, .. segments]));
    }
}
