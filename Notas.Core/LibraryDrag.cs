using System.Text.Json;

namespace Notas.Core;

/// <summary>
/// A drag inside the library ("note" or "folder"), carried as text with a marker so that other
/// dropped text is not mistaken for it.
/// </summary>
public sealed record LibraryDrag(string Kind, string[] Ids)
{
    private const string Marker = "notas-library-drag:";

    public string Serialize() => Marker + JsonSerializer.Serialize(this);

    public static LibraryDrag? Parse(string? text)
    {
        if (text is null || !text.StartsWith(Marker, StringComparison.Ordinal)) return null;
        try
        {
            var drag = JsonSerializer.Deserialize<LibraryDrag>(text[Marker.Length..]);
            return drag is { Kind: not null, Ids: not null } && drag.Ids.All(x => x is not null) ? drag : null;
        }
        catch (JsonException) { return null; }
    }
}
