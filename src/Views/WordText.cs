using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClipboardElrato.App.Views;

/// <summary>
/// 한글 어절을 붙임표로 이어, 어절 가운데서 줄이 바뀌지 않게 그리는 글. 붙임표가 없는 보통 글은 건드리지 않는다.
/// </summary>
public sealed class WordText : TextBlock
{
    static WordText()
    {
        // The coerce callback passes every Text value through KeepTogether, so the stored text is
        // already joined, and the change callback sees the joined text.
        TextProperty.OverrideMetadata(
            typeof(WordText),
            new FrameworkPropertyMetadata(
                string.Empty,
                (element, change) => ChooseMode((WordText)element, change.NewValue as string),
                (_, value) => KoreanWords.KeepTogether(value as string)));
    }

    /// <summary>보이는 글에 붙임표가 있으면 Ideal 방식으로 그리고, 보통 글은 물려받은 표시 방식을 그대로 쓴다.</summary>
    private static void ChooseMode(WordText text, string? shown)
    {
        // Only text containing a joiner switches mode. ClearValue restores the inherited mode
        // instead of forcing one.
        if (shown?.Contains(KoreanWords.Joiner, StringComparison.Ordinal) == true)
        {
            TextOptions.SetTextFormattingMode(text, TextFormattingMode.Ideal);
        }
        else
        {
            text.ClearValue(TextOptions.TextFormattingModeProperty);
        }
    }
}
