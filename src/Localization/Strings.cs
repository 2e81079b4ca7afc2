using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.Localization;

/// <summary>
/// 화면 글을 고른 언어로 옮긴다. 열쇠는 한국어 원문이고, 표에 없는 글은 원문 그대로 보인다.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    public static Strings Instance { get; } = new();

    static readonly Dictionary<string, string> English = Load("en"), Japanese = Load("ja");

    // One field, read whole, so any thread sees one language. Korean until the app's first Use.
    volatile AppLanguage _resolved = AppLanguage.Korean;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>지금 쓰는 언어. System 이 아니라 실제 언어다.</summary>
    public AppLanguage Resolved => _resolved;

    /// <summary>XAML 글씨가 묶는 길: Path=[원문].</summary>
    public string this[string korean] => Text(korean);

    public string Text(string korean) =>
        (_resolved switch { AppLanguage.English => English, AppLanguage.Japanese => Japanese, _ => null })
            ?.GetValueOrDefault(korean) ?? korean;

    public string Format(string korean, params object?[] values) =>
        string.Format(CultureInfo.CurrentCulture, Text(korean), values);

    /// <summary>언어를 바꾸고, 묶인 글씨가 다시 읽도록 알린다.</summary>
    public void Use(AppLanguage language)
    {
        _resolved = language != AppLanguage.System ? language
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "ko" => AppLanguage.Korean,
                "ja" => AppLanguage.Japanese,
                _ => AppLanguage.English,
            };
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream(code + ".json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
