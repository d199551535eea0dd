using System.Text.Json;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Each account's recordings folder and the registration that owns it, kept in one JSON file.
/// </summary>
public sealed class MediaSettingsStore(string settingsPath)
{
    private sealed record Entry(string Folder, string StorageId, long Epoch);

    /// <summary>
    /// The epoch of the last media access state, given to a new registration.
    /// </summary>
    public long AccessEpoch { get; set; }

    public string Load(string userUuid) => Read().TryGetValue(Key(userUuid), out var entry) ? entry.Folder : DefaultFolder();

    public MediaDirectoryRegistration? Registration(string userUuid) =>
        Read().TryGetValue(Key(userUuid), out var entry)
            ? new MediaDirectoryRegistration(entry.Folder, entry.StorageId, entry.Epoch)
            : null;

    /// <summary>
    /// Validates the folder and registers the account's owned recordings folder in it; the same folder keeps its
    /// storage id, so recordings already there stay owned.
    /// </summary>
    public async Task SaveAsync(string userUuid, string folder, string managedRoot)
    {
        var parent = ValidateFolder(folder, managedRoot);
        var all = Read();
        var storageId = all.TryGetValue(Key(userUuid), out var saved) && saved.Folder == parent
            ? saved.StorageId
            : Guid.NewGuid().ToString();
        var registration = new MediaDirectoryRegistration(parent, storageId, AccessEpoch);
        MediaOwnedDirectory.Create(userUuid, registration);
        all[Key(userUuid)] = new Entry(parent, storageId, AccessEpoch);
        await AtomicFileWriter.WriteTextAsync(settingsPath, JsonSerializer.Serialize(all), CancellationToken.None);
    }

    public string RecordingsFolder(string userUuid, string folder) => MediaOwnedDirectory.PathFor(userUuid, folder);

    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LorriNo Media");

    /// <summary>
    /// The full path of the folder; a blank or relative path, or one inside the managed root, is refused.
    /// </summary>
    public static string ValidateFolder(string folder, string managedRoot)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
            throw new ArgumentException("The media folder must be a full path.");
        var full = Path.GetFullPath(folder);
        var relative = Path.GetRelativePath(Path.GetFullPath(managedRoot), full);
        if (relative == "." || !(relative.StartsWith("..") || Path.IsPathRooted(relative)))
            throw new ArgumentException("The media folder must be outside the game folder.");
        return full;
    }

    private static string Key(string userUuid) => Guid.Parse(userUuid).ToString("N");

    private Dictionary<string, Entry> Read() => File.Exists(settingsPath)
        ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(settingsPath)) ?? []
        : [];
}
