using System;
using System.Threading.Tasks;
namespace Notas.Desktop.Controls;
/// <summary>
/// Shortcut and Glyph default to empty strings when omitted.
/// </summary>
public sealed record PaletteEntry(
    string Label, string Kind, Func<Task> Execute, string Shortcut = "", string Glyph = "")
{
    /// <summary>
    /// Kind "Note" with Label "Draft" gives "Note · Draft".
    /// </summary>
    public override string ToString() => Kind + " · " + Label;
}
