using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gml.Launcher.Core.Services;

public interface IStorageService
{
    Task<T?> GetAsync<T>(string key);

    Task SetAsync<T>(string key, T? value);
}

/// <summary>
/// Keeps every key as JSON in one file of the launcher's data folder.
/// </summary>
public sealed class LocalStorageService(string folder) : IStorageService
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _path = Path.Combine(folder, "storage.json");

    public async Task<T?> GetAsync<T>(string key)
    {
        await _lock.WaitAsync();
        try
        {
            var node = (await ReadAsync())[key];
            return node is null ? default : node.Deserialize<T>();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetAsync<T>(string key, T? value)
    {
        await _lock.WaitAsync();
        try
        {
            var all = await ReadAsync();
            // The runtime type is written, so a value stored through an interface keeps all its fields.
            all[key] = value is null ? null : JsonSerializer.SerializeToNode(value, value.GetType());
            await AtomicFileWriter.WriteTextAsync(_path, all.ToJsonString(), CancellationToken.None);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<JsonObject> ReadAsync() =>
        File.Exists(_path) && JsonNode.Parse(await File.ReadAllTextAsync(_path)) is JsonObject all ? all : [];
}
