using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media;

namespace Notas.Desktop.Controls;

/// <summary>A search match inside a reader control, given by start offset and length.</summary>
public sealed record ReaderMatch(Control Host, int Start, int Length);
