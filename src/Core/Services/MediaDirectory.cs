/*
 * Manages a per-account media folder at <parent>/LorriNo-Media/<account uuid>, whose ownership is
 * proven by a small JSON marker holding the account and storage ids. Create makes the folder and
 * marker, Verify checks that the registration and marker match, and Delete empties the folder
 * except for the marker. Each of the three refuses reparse points along the path. Create and
 * Delete both end by calling Verify, so a normal return means the marker still matches the
 * registration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Verify requires ParentDirectory to be fully qualified, StorageId to be a GUID and Epoch to be
/// non-negative; Epoch is checked but never written to the marker.
/// </summary>
public sealed record MediaDirectoryRegistration(string ParentDirectory, string StorageId, long Epoch);

public static class MediaOwnedDirectory
{
    /// <summary>
    /// The marker stays inside the owned folder, and Delete skips it so ownership survives cleanup.
    /// </summary>
    private const string Marker = ".lorrino-media-owner.json";

    /// <summary>
    /// Guid.Parse throws on a non-GUID uuid, and the N format drops hyphens and lowercases, e.g.
    /// 12345678-90AB-CDEF-1234-567890ABCDEF becomes 1234567890abcdef1234567890abcdef.
    /// </summary>
    public static string PathFor(string userUuid, string parent)
        => Path.Combine(parent, "LorriNo-Media", Guid.Parse(userUuid).ToString("N"));

    /// <summary>
    /// Walks from the full path up to the root and throws if any existing component is a reparse
    /// point such as a symbolic link or junction. Components that do not exist yet are skipped, so
    /// the check also works before the folder is created.
    /// </summary>
    public static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked media folders are not supported.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    public static void Create(string userUuid, MediaDirectoryRegistration registration)
    {
        string path = PathFor(userUuid, registration.ParentDirectory);
        RejectLinks(path);
        // A non-empty folder is adopted only if it holds exactly one entry, the marker for this
        // account; any other content means the folder must already verify against this
        // registration, or Verify throws.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any())
        {
            var entries = Directory.EnumerateFileSystemEntries(path).ToArray();
            if (entries.Length != 1 || Path.GetFileName(entries[0]) != Marker)
            {
                Verify(userUuid, registration);
                return;
            }

            RejectLinks(entries[0]);
            // Only the account is compared here, so a marker of the same account with a different
            // storage id is overwritten below with the new one.
            if (ReadMarker(entries[0]).Account != Guid.Parse(userUuid).ToString("N"))
                throw new IOException("Media folder ownership cannot be verified.");
        }

        Directory.CreateDirectory(path);
        // On Unix the folder is limited to owner read, write and execute, mode 0700.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(path, Marker), JsonSerializer.Serialize(new
        {
            account = Guid.Parse(userUuid).ToString("N"),
            storage = registration.StorageId
        }));
        Verify(userUuid, registration);
    }

    public static void Verify(string userUuid, MediaDirectoryRegistration registration)
    {
        if (!Path.IsPathFullyQualified(registration.ParentDirectory)
            || !Guid.TryParse(registration.StorageId, out _)
            || registration.Epoch < 0)
            throw new InvalidDataException("Invalid media directory registration.");
        string path = PathFor(userUuid, registration.ParentDirectory);
        RejectLinks(path);
        string marker = Path.Combine(path, Marker);
        RejectLinks(marker);
        if (!File.Exists(marker) || new FileInfo(marker).Length > 4096)
            throw new IOException("Media folder ownership cannot be verified.");
        var owner = ReadMarker(marker);
        // Both comparisons are ordinal, so StorageId must match the marker exactly, case included,
        // while the account is compared in the N form that Create writes.
        if (owner.Account != Guid.Parse(userUuid).ToString("N") || owner.Storage != registration.StorageId)
            throw new IOException("Media folder owner does not match this account.");
    }

    private static (string Account, string Storage) ReadMarker(string path)
    {
        try
        {
            if (new FileInfo(path).Length > 4096) throw new IOException("Invalid media ownership marker.");
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("account", out var account)
                || !root.TryGetProperty("storage", out var storage)
                || account.ValueKind != JsonValueKind.String
                || storage.ValueKind != JsonValueKind.String
                || !Guid.TryParse(account.GetString(), out _)
                || !Guid.TryParse(storage.GetString(), out _))
                throw new IOException("Invalid media ownership marker.");
            return (account.GetString()!, storage.GetString()!);
        }
        catch (JsonException ex)
        {
            throw new IOException("Invalid media ownership marker.", ex);
        }
    }

    public static void Delete(string userUuid, MediaDirectoryRegistration registration)
    {
        string owned = PathFor(userUuid, registration.ParentDirectory);
        // A missing folder has nothing to delete, but its path is still checked so a linked
        // ancestor is still reported.
        if (!Directory.Exists(owned)) { RejectLinks(owned); return; }
        Verify(userUuid, registration);
        var files = new System.Collections.Generic.List<string>();
        var folders = new System.Collections.Generic.List<string>();
        Scan(owned, files, folders);
        // The marker is excluded so the folder stays owned and the final Verify can pass; the path
        // comparison ignores case only on Windows.
        foreach (var file in files.Where(x => !string.Equals(x, Path.Combine(owned, Marker),
                     OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
        {
            RejectLinks(file);
            File.Delete(file);
        }
        // Ordering by descending length puts every child before its parent, so each
        // Directory.Delete finds its folder already empty.
        foreach (var folder in folders.OrderByDescending(x => x.Length)) { RejectLinks(folder); Directory.Delete(folder); }
        Verify(userUuid, registration);
    }

    /// <summary>
    /// An iterative depth-first walk with an explicit stack collects every file and subfolder below
    /// directory, but not directory itself. It throws on any reparse point, so links are never
    /// followed.
    /// </summary>
    private static void Scan(string directory, System.Collections.Generic.List<string> files,
        System.Collections.Generic.List<string> folders)
    {
        var pending = new System.Collections.Generic.Stack<string>();
        pending.Push(directory);
        while (pending.Count > 0)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Media cleanup rejected a linked entry.");
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    folders.Add(entry);
                    pending.Push(entry);
                }
                else files.Add(entry);
            }
        }
    }
}
