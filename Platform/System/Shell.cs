namespace ClipboardElrato.Platform.System;

public enum TrayStatus { Idle, NotConnected, Connected, Disconnected, Waiting }

/// <summary>The notification-area icon.</summary>
public sealed class TrayIcon(string assetDirectory) : IDisposable
{
    public event EventHandler? Activated;
    public event EventHandler? MenuRequested;
    public void Show(TrayStatus status, string tooltip) => throw new global::System.NotImplementedException();
    public void Notify(string title, string text) => throw new global::System.NotImplementedException();
    public void Dispose() => throw new global::System.NotImplementedException();
}

/// <summary>Windows' light or dark app theme.</summary>
public sealed class WindowsTheme : IDisposable
{
    public event EventHandler? SystemThemeChanged;
    public static bool ShouldUseDark(ThemePreference preference) => throw new global::System.NotImplementedException();
    public void Dispose() => throw new global::System.NotImplementedException();
}

/// <summary>Starts the app at logon with <c>--startup</c>.</summary>
public sealed class StartupRegistration(string name)
{
    public bool IsEnabled() => throw new global::System.NotImplementedException();
    public void Enable(string executablePath, string arguments) => throw new global::System.NotImplementedException();
    public void Disable() => throw new global::System.NotImplementedException();
}
