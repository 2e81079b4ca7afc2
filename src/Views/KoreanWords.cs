using System.Text;

namespace ClipboardElrato.App.Views;

/// <summary>
/// 어절(한 칸 안의 말)을 보일 때만 떼 올 수 없는 문자로 잇는다.
/// 그러면 그 자리에서 줄이 바뀌지 않고 어절째 다음 줄로 넘어간다.
/// </summary>
public static class KoreanWords
{
    /// <summary>폭이 없고 그 자리의 줄 바꿈을 막는 문자.</summary>
    public const char Joiner = '\u2060';

    /// <summary>한글이 섞인 어절 안에 붙임표를 넣는다.</summary>
    /// <param name="text">보일 글.</param>
    /// <returns>표시할 글.</returns>
    public static string KeepTogether(string? text)
    {
        // Text without Hangul comes back unchanged, and null becomes empty.
        if (string.IsNullOrEmpty(text) || !text.Any(IsHangul))
            return text ?? string.Empty;

        // At most one joiner is added per character, so the builder's capacity stays below twice
        // the length.
        var builder = new StringBuilder(text.Length * 2);
        int index = 0;
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index]))
                builder.Append(text[index++]);
            else
            {
                int end = index;
                while (end < text.Length && !char.IsWhiteSpace(text[end]))
                    end++;

                var word = text.AsSpan(index, end - index);
                // The whole word decides. In "ab한", the Latin letters get joiners too.
                bool hangul = word.ToString().Any(IsHangul);
                for (int position = 0; position < word.Length; position++)
                {
                    builder.Append(word[position]);
                    // No joiner is added next to an existing one, so running this again on joined
                    // text adds nothing. This matters because the coercion can see text that is
                    // already joined. The two halves of a surrogate pair stay together.
                    if (hangul && position + 1 < word.Length && !char.IsSurrogatePair(word[position], word[position + 1])
                        && word[position] != Joiner && word[position + 1] != Joiner)
                        builder.Append(Joiner);
                }

                index = end;
            }
        }

        return builder.ToString();
    }

    /// <summary>음절 글자(가), 자모, 호환 자모(ㄱ)만 한글로 본다. 한자·일본 글자는 잇지 않는다.</summary>
    private static bool IsHangul(char c) =>
        c is (>= '\u1100' and <= '\u11FF') or (>= '\u3130' and <= '\u318F') or (>= '\uAC00' and <= '\uD7A3');
}
