using Notas.Core;
using Xunit;

namespace Notas.Tests;

public class CoreTests
{
    [Fact]
    public void LibraryDragRoundTripsAndIgnoresPlainText()
    {
        var drag = LibraryDrag.Parse(new LibraryDrag("note", ["a", "b"]).Serialize());
        Assert.Equal("note", drag!.Kind);
        Assert.Equal(["a", "b"], drag.Ids);
        Assert.Null(LibraryDrag.Parse("texto comum"));
        Assert.Null(LibraryDrag.Parse(null));
    }
}
