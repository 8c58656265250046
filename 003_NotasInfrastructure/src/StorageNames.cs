namespace Notas.Infrastructure;

public static class StorageNames
{
    public static void RequireSegment(string name) => throw new NotImplementedException(); // pending #3
}

public static class AttachmentPaths
{
    public static string? Resolve(string directory, string url) => throw new NotImplementedException(); // pending #3
}
