using System.Globalization;

namespace Notas.Core;

/// <summary>
/// A proof is a note file named "Prova &lt;number&gt;"; Parse gives that number, or null for any other name.
/// </summary>
public static class NoteProof
{
    public static int? Parse(string? name) =>
        name is not null && name.StartsWith("Prova ", StringComparison.Ordinal)
        && int.TryParse(name[6..], NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;
}
