/*
 * Throws IOException when the drive holding a path cannot fit a given byte count plus a fixed
 * reserve.
 */
using System.IO;

namespace Notas.Infrastructure;

internal static class DiskSpace
{
    public static void Require(string path, long bytes)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
        // The reserve is 16 MiB, so a 100 MiB request needs 116 MiB free.
        const long margin = 16L * 1024 * 1024;
        if (!drive.IsReady || drive.AvailableFreeSpace < bytes + margin)
        {
            throw new IOException("Espaço livre insuficiente para concluir a operação. Escolha outro disco ou libere espaço.");
        }
    }
}
