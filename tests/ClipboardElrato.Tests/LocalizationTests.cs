/*
 * Checks the app's localization against the shared Strings instance and against the source tree
 * itself. Two tests switch the language and compare the text they look up. Each restores Korean in
 * a finally block so the shared instance is left as the other tests expect. One test gathers every
 * Korean key passed to Text, Format or SetUpdateNote, or bound through the indexer in XAML, and
 * checks the English and Japanese JSON tables. Another walks each view's XAML and resolves every
 * binding path by reflection, starting from ShellViewModel.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClipboardElrato.App.Localization;
using ClipboardElrato.App.ViewModels;
using ClipboardElrato.Platform.System;
using Xunit;

namespace ClipboardElrato.Tests;

// Strings is one process-wide instance: these tests switch its language, so none runs beside them.
[CollectionDefinition("Strings", DisableParallelization = true)]
public sealed class StringsCollection;

[Collection("Strings")]
public sealed class LocalizationTests
{
    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so two levels up from its
    /// folder (tests/ClipboardElrato.Tests) is the repository root, whatever working directory the
    /// runner uses.
    /// </summary>
    static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    [Fact]
    public void TextFollowsTheLanguageFallsBackToKoreanAndFormats()
    {
        var strings = Strings.Instance;
        var raised = new List<string?>();
        // Records each PropertyChanged name so the test can count the notifications raised by the
        // three Use calls.
        PropertyChangedEventHandler note = (_, e) => raised.Add(e.PropertyName);
        strings.PropertyChanged += note;
        try
        {
            strings.Use(AppLanguage.English);
            Assert.Equal(AppLanguage.English, strings.Resolved);
            Assert.Equal("Connected", strings.Text("연결됨"));
            // The indexer is expected to give the same lookup as Text, and it is the form that
            // XAML binds to.
            Assert.Equal("Connect", strings["연결"]);
            Assert.Equal("Sending to the phone · a.png (2 KB)", strings.Format("폰으로 보내는 중 · {0} ({1})", "a.png", "2 KB"));
            // Format with no arguments still translates a key that has no placeholder.
            Assert.Equal("Current · Free · 1 computer", strings.Format("현재 · 무료 · 컴퓨터 1대"));
            // A key missing from the table comes back unchanged, and Format still fills its
            // placeholders, here {0} with 7.
            Assert.Equal("표에 없는 글", strings.Text("표에 없는 글"));
            Assert.Equal("표에 없는 글 7", strings.Format("표에 없는 글 {0}", 7));

            strings.Use(AppLanguage.Japanese);
            Assert.Equal("接続済み", strings.Text("연결됨"));
            // The translated entry keeps {0}, so the argument 3 lands in the Japanese text.
            Assert.Equal("今日は 3 件をやり取りしました。", strings.Format("오늘 {0}건을 주고받았습니다.", 3));

            strings.Use(AppLanguage.Korean);
            // Korean is the key language, so each key is its own text.
            Assert.Equal("연결됨", strings.Text("연결됨"));
            Assert.Equal("오늘 3건을 주고받았습니다.", strings.Format("오늘 {0}건을 주고받았습니다.", 3));
            // Each switch tells the bound captions to read again.
            Assert.Equal(["Item[]", "Item[]", "Item[]"], raised);
        }
        finally
        {
            strings.PropertyChanged -= note;
            // Puts the shared instance back to Korean even when an assertion failed, since the
            // other tests start from it.
            strings.Use(AppLanguage.Korean);
        }
    }

    [Theory]
    [InlineData("ko-KR", AppLanguage.Korean)]
    [InlineData("ja-JP", AppLanguage.Japanese)]
    [InlineData("fr-FR", AppLanguage.English)]
    public void SystemResolvesFromTheUiCulture(string culture, AppLanguage expected)
    {
        // CurrentUICulture belongs to the running thread, so it is saved here and restored so the
        // change does not leak into later tests.
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            // The culture is set before Use so that System resolves against it; fr-FR has no table
            // and is expected to resolve to English.
            Strings.Instance.Use(AppLanguage.System);
            Assert.Equal(expected, Strings.Instance.Resolved);
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
            Strings.Instance.Use(AppLanguage.Korean);
        }
    }

    [Fact]
    public void EveryKoreanKeyTheCodeAndViewsPassIsTranslatedWithItsPlaceholders()
    {
        var keys = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(Root(), "src"), "*.*", SearchOption.AllDirectories))
        {
            // PanelUpdateRow.cs is left out of the build.
            if (file.EndsWith("PanelUpdateRow.cs")) continue;
            // The .cs pattern captures the first string-literal argument and lets escaped
            // characters such as \" stay inside it. The .xaml pattern captures the text between
            // the brackets of a {Binding [...]} path. Only captures that contain a Hangul syllable
            // are kept, so Latin literals are ignored.
            var pattern = file.EndsWith(".cs") ? @"\b(?:Text|Format|SetUpdateNote)\(\s*""((?:[^""\\]|\\.)*)"""
                : file.EndsWith(".xaml") ? @"\{Binding \[([^\]]+)\]" : null;
            if (pattern is null) continue;
            foreach (Match match in Regex.Matches(File.ReadAllText(file), pattern))
                if (Regex.IsMatch(match.Groups[1].Value, @"\p{IsHangulSyllables}"))
                    keys.Add(match.Groups[1].Value);
        }
        // The floor guards against the patterns quietly matching nothing. The count is shown as
        // the failure message.
        Assert.True(keys.Count > 170, keys.Count.ToString());

        var holes = new Regex(@"\{\d+\}");
        // Holes reduces a text to its sorted, comma-joined placeholders, so "{1} a {0}" and "{0} b
        // {1}" both give "{0},{1}". A reordered translation therefore passes, while a dropped or
        // repeated placeholder such as "{0} {0}" against "{0}" fails.
        string Holes(string text) => string.Join(',', holes.Matches(text).Select(m => m.Value).Order());
        foreach (var code in new[] { "en", "ja" })
        {
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(Root(), "src", "Localization", code + ".json")))!;
            // Every key found in the code must be in each table, and failures name the language
            // and the key.
            Assert.Empty(keys.Where(key => !table.ContainsKey(key)).Select(key => code + ": " + key));
            // Every table entry is checked, including entries the code no longer uses.
            Assert.Empty(table.Where(pair => Holes(pair.Key) != Holes(pair.Value)).Select(pair => code + ": " + pair.Key));
        }
    }

    [Theory]
    [InlineData("FlyoutWindow")]
    [InlineData("TrayPanel")]
    public void EveryBindingPathNamesAMemberOfItsSource(string view)
    {
        var bad = new List<string>();
        // The view's root element binds against ShellViewModel, and Check descends from there.
        Check(XElement.Load(Path.Combine(Root(), "src", "Views", view + ".xaml")), typeof(ShellViewModel), bad);
        Assert.Empty(bad);
    }

    /// <summary>
    /// KeepTogether is expected to put U+2060 word joiners between the Hangul syllables and before
    /// the emoji, keep the emoji's surrogate pair whole, and leave the space and the Latin word
    /// alone.
    /// </summary>
    [Fact]
    public void WordsAreJoinedButASurrogatePairIsNotSplit() =>
        Assert.Equal("좋\u2060아\u2060😀 ok", ClipboardElrato.App.Views.KoreanWords.KeepTogether("좋아😀 ok"));

    /// Walks the view: bindings read the element's source; inside an ItemsControl, its items.
    static void Check(XElement element, Type source, List<string> bad)
    {
        // inner starts as the element's own source and changes only on an ItemsSource binding.
        // Children of an ItemsControl are then checked against the item type, while the element's
        // other attributes still use the outer source.
        var inner = source;
        foreach (var attribute in element.Attributes())
        {
            // Captures the path of a {Binding ...} with or without Path=, ending at a comma, a
            // brace or whitespace, so "{Binding Status.Title, Mode=OneWay}" gives Status.Title. A
            // bare {Binding} captures nothing and is skipped.
            var match = Regex.Match(attribute.Value, @"^\{Binding\s*(?:Path=)?([^,}\s]*)");
            if (!match.Success || match.Groups[1].Value is not { Length: > 0 } path) continue;
            if (path.StartsWith('['))
            {
                // Captions go through the Strings indexer.
                if (!attribute.Value.Contains("Source={StaticResource L}")) bad.Add(path + " is not bound to Strings");
                continue;
            }
            // Only the types along the path are read: a final Brush type is not loadable here.
            var names = path.Split('.');
            Type? type = source;
            foreach (var name in names[..^1]) type = type?.GetProperty(name)?.PropertyType;
            var property = type?.GetProperty(names[^1]);
            // A missing segment anywhere makes type null and the final lookup null, which is
            // reported as Source.path. IsChecked and any TextBox binding count as two-way, so they
            // need a public setter. For ItemsSource, the item type comes from the IEnumerable<T>
            // found among the property type's interfaces or the type itself:
            // ObservableCollection<Row> gives Row.
            if (property is null)
                bad.Add($"{source.Name}.{path}");
            else if ((attribute.Name.LocalName == "IsChecked" || element.Name.LocalName == "TextBox")
                     && property.SetMethod?.IsPublic != true)
                bad.Add(path + " is read-only but bound two-way");
            else if (attribute.Name.LocalName == "ItemsSource")
                inner = property.PropertyType.GetInterfaces().Append(property.PropertyType)
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .GetGenericArguments()[0];
        }
        // Recurses with inner, so item templates nested anywhere below an ItemsControl see the
        // item type.
        foreach (var child in element.Elements()) Check(child, inner, bad);
    }
}
