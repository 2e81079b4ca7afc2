using System.Windows;

namespace ClipboardElrato.App.Services;

/// <summary>
/// Windows 테마에 맞춰 색 표를 합성 순서에서 밀어 넣는다.
///
/// 앞서 넣은 표는 빼고 새 표를 맨 앞에 넣어, 앱 리소스에는 색 표가 늘
/// 하나만 남는다.
/// </summary>
public sealed class ThemeSwitcher
{
    static readonly Uri LightPalette = new("Resources/Palette.Light.xaml", UriKind.Relative);
    static readonly Uri DarkPalette = new("Resources/Palette.Dark.xaml", UriKind.Relative);

    readonly Application _application;
    ResourceDictionary? _current;

    public ThemeSwitcher(Application application)
    {
        _application = application;
    }

    public bool IsDark { get; private set; }

    public void Apply(Platform.System.ThemePreference preference)
    {
        Set(Platform.System.WindowsTheme.ShouldUseDark(preference));
    }

    void Set(bool dark)
    {
        // The first call always loads a palette. After that, asking for the current theme again
        // does nothing.
        if (_current is not null && dark == IsDark) return;

        var incoming = new ResourceDictionary { Source = dark ? DarkPalette : LightPalette };
        var merged = _application.Resources.MergedDictionaries;

        // Removes by reference the dictionary this class inserted, leaving other merged
        // dictionaries in place.
        if (_current is not null) merged.Remove(_current);
        // Later merged dictionaries win lookups, so a palette at index 0 yields to every
        // dictionary after it.
        merged.Insert(0, incoming);

        _current = incoming;
        IsDark = dark;
    }
}
