/*
 * Writes a file by filling a uniquely named temporary file beside the target and then moving it
 * over the target, so the target is replaced in one move rather than written in place. The text
 * overload encodes as UTF-8 without a byte order mark and passes the bytes to the byte overload.
 */
using System.Text;

namespace Gml.Launcher.Core.Services;

internal static class AtomicFileWriter
{
    public static Task WriteTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        return WriteBytesAsync(path, new UTF8Encoding(false).GetBytes(text), cancellationToken);
    }

    public static async Task WriteBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var temporaryPath = path + ".hw-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this mainly removes
            // it when writing, cancellation or the move failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
