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
    public AppSettings Load() => throw new global::System.NotImplementedException();
    public void Save(AppSettings settings) => throw new global::System.NotImplementedException();
}
