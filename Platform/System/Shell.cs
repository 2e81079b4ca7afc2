using Microsoft.Win32;

namespace ClipboardElrato.Platform.System;

public enum TrayStatus { Idle, NotConnected, Connected, Disconnected, Waiting }

/// <summary>
/// The notification-area icon: one icon per <see cref="TrayStatus"/> from <c>&lt;assets&gt;\&lt;status&gt;.ico</c>.
/// Built on the UI thread; its events are raised there, and Show and Notify may be called from any thread.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly NotifyIcon _icon = new();
    private readonly Dictionary<TrayStatus, Icon> _icons;
    private bool _disposed;

    public TrayIcon(string assetDirectory)
    {
        _icons = Enum.GetValues<TrayStatus>().ToDictionary(
            status => status, status => new Icon(Path.Combine(assetDirectory, status + ".ico")));
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                OnUi(() => Activated?.Invoke(this, EventArgs.Empty));
            else if (e.Button == MouseButtons.Right)
                OnUi(() => MenuRequested?.Invoke(this, EventArgs.Empty));
        };
    }

    /// <summary>Left click.</summary>
    public event EventHandler? Activated;

    /// <summary>Right click.</summary>
    public event EventHandler? MenuRequested;

    public void Show(TrayStatus status, string tooltip) => OnUi(() =>
    {
        _icon.Icon = _icons[status];
        // Windows keeps at most 127 characters.
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
        _icon.Visible = true;
    });

    /// <summary>A balloon from the icon.</summary>
    public void Notify(string title, string text) =>
        OnUi(() => _icon.ShowBalloonTip(5000, title, text.Length == 0 ? " " : text, ToolTipIcon.None));

    // A posted call that arrives after Dispose does nothing, so no icon comes back.
    private void OnUi(Action action)
    {
        void Run()
        {
            if (!_disposed)
                action();
        }
        if (_ui is null)
            Run();
        else
            _ui.Post(_ => Run(), null);
    }

    public void Dispose()
    {
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        foreach (Icon icon in _icons.Values)
            icon.Dispose();
    }
}

/// <summary>Windows' light or dark app theme.</summary>
public sealed class WindowsTheme : IDisposable
{
    private const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public WindowsTheme() => SystemEvents.UserPreferenceChanged += OnPreferenceChanged;

    /// <summary>Raised when Windows' settings that hold the light/dark choice change.</summary>
    public event EventHandler? SystemThemeChanged;

    /// <summary>With <see cref="ThemePreference.System"/>, Windows' "apps use light theme" value (light when unset).</summary>
    public static bool ShouldUseDark(ThemePreference preference) => preference switch
    {
        ThemePreference.Light => false,
        ThemePreference.Dark => true,
        _ => Registry.GetValue(Personalize, "AppsUseLightTheme", 1) is 0,
    };

    private void OnPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.General)
            SystemThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
}

/// <summary>Starts the app at logon: a value under HKCU\...\Run holding the quoted path and the arguments.</summary>
public sealed class StartupRegistration(string name)
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Run);
        return key?.GetValue(name) is string;
    }

    public void Enable(string executablePath, string arguments)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(Run);
        key.SetValue(name, $"\"{executablePath}\" {arguments}");
    }

    public void Disable()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Run, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
