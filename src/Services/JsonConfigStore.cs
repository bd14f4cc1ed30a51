/*
 * Reads and writes one settings object as indented JSON at a fixed path; reading falls back to a
 * new T, and saving creates the folder first.
 */
using System.IO;
using System.Text.Json;

namespace PikiTTS.Services;

public sealed class JsonConfigStore<T> where T : new()
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string path;

    public JsonConfigStore(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// A missing or unreadable file gives a new T with its defaults.
    /// </summary>
    public T Load()
    {
        try
        {
            // A file holding JSON null also gives a new T. Missing files and folders throw
            // IOException subtypes, which are caught below.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch (IOException) { return new T(); }
        catch (JsonException) { return new T(); }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
