namespace Notas.Infrastructure;

/// <summary>
/// An open library: its writable store, which takes backup preferences from settings, and the
/// session held on it until disposed.
/// </summary>
public sealed class LibraryRuntime : IAsyncDisposable
{
    private readonly IDisposable session;

    public LibraryRuntime(string libraryPath, SettingsStore settings)
    {
        Store = new SqliteNoteStore(libraryPath, true) { Settings = settings };
        session = Store.AcquireSession();
    }

    public SqliteNoteStore Store { get; }

    public ValueTask DisposeAsync()
    {
        session.Dispose();
        return ValueTask.CompletedTask;
    }
}
