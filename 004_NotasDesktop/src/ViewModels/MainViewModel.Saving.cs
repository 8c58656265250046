using Notas.Application;

namespace Notas.Desktop.ViewModels;

/// <summary>Autosave, save status and drafts (issue #6).</summary>
public sealed partial class MainViewModel
{
    /// <summary>Saves the latest text of the open note; false when it could not be saved.</summary>
    public Task<bool> FlushLatestAsync() => Task.FromResult(true); // pending #6

    /// <summary>Recovers the drafts a crash left in the library's recovery folder.</summary>
    public static Task RecoverDraftsAsync(INoteStore store) => Task.CompletedTask; // pending #6
}
