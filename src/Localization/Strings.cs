using System.Globalization;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.Localization;

/// <summary>Placeholder until the translation tables land.</summary>
public sealed class Strings
{
    public static Strings Instance { get; } = new();
    public AppLanguage Resolved { get; private set; } = AppLanguage.Korean;
    public string Text(string korean) => korean;
    public string Format(string korean, params object?[] values) => string.Format(CultureInfo.CurrentCulture, Text(korean), values);
    public void Use(AppLanguage language) => Resolved = language == AppLanguage.System ? AppLanguage.Korean : language;
}
