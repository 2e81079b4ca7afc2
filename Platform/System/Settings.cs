using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClipboardElrato.Platform.System;

public enum ClipboardTransport { Wifi, Bluetooth, Automatic }

public enum ThemePreference { System, Light, Dark }

public enum AppLanguage { System, Korean, English, Japanese }

/// <summary>The user's choices, saved as settings.json.</summary>
public sealed record AppSettings
{
    public string? LastRunVersion { get; init; }
    public bool AutoUpdate { get; init; } = true;
    public bool AutoReceive { get; init; } = true;
    public bool AutoSend { get; init; } = true;
    public ClipboardTransport Transport { get; init; } = ClipboardTransport.Wifi;
    public bool ShowNotifications { get; init; } = true;
    public bool AskWhereToSaveEachTime { get; init; }
    public string? PhoneFileFolder { get; init; }
    public AppLanguage Language { get; init; }
    public ThemePreference Theme { get; init; }
    public string? LastManualHost { get; init; }
}

/// <summary>Reads and writes settings.json in the storage folder.</summary>
public sealed class AppSettingsStore(string? storageDirectory)
{
    private readonly string _path = JsonFile.In(storageDirectory, "settings.json");

    /// <summary>The saved settings; defaults when the file is missing or broken.</summary>
    public AppSettings Load() => JsonFile.Read<AppSettings>(_path) ?? new AppSettings();

    public void Save(AppSettings settings)
    {
        try
        {
            JsonFile.Write(_path, settings);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Called from setters: a choice that cannot be written still holds for this run.
        }
    }
}

/// <summary>The JSON files in the storage folder (default %LOCALAPPDATA%\clipboard-elrato).</summary>
internal static class JsonFile
{
    /// <summary>One reader or writer at a time: a file being replaced reads as missing otherwise.</summary>
    private static readonly Lock Gate = new();
    // Enums as names; a missing or null value where the type has none makes the file broken.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string In(string? directory, string name) => Path.Combine(
        directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipboard-elrato"),
        name);

    /// <summary>The file's value, or null when it is missing, unreadable or broken.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            lock (Gate)
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes beside the file and then replaces it, so a crash leaves the old or the new file whole.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        lock (Gate)
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
            File.Move(temporary, path, overwrite: true);
        }
    }

    public static void Delete(string path)
    {
        lock (Gate)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
