/*
 * ToTelegramHtml walks the text line by line: a fenced code block or a run of quoted lines becomes
 * one element, a # header becomes a bold line, and other lines go through ConvertInline.
 * ConvertInline escapes the text and then applies regex rules in a fixed order, hiding link URLs
 * and inline code behind numbered placeholders until the end.
 */
using System.Text.RegularExpressions;

namespace Code.Services.Telegram;

/// <summary>
/// Converts Markdown text to Telegram-compatible HTML.
/// Telegram supports: <b>, <i>, <u>, <s>, <code>, <pre>, <a href="..."> tags.
/// </summary>
public static class TelegramMarkdownConverter
{
    public static string ToTelegramHtml(string markdown)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(markdown))
            return markdown;

        var lines = markdown.Split('\n');
        var result = new List<string>();

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // Code blocks
            if (IsCodeBlockStart(line))
            {
                var codeLines = new List<string>();
                // If no closing fence follows, all remaining lines become code; otherwise i stops
                // on the closing fence and the loop's i++ steps past it.
                i++;
                while (i < lines.Length && !IsCodeBlockStart(lines[i]))
                {
                    codeLines.Add(lines[i]);
                    i++;
                }
                var lang = ExtractLanguage(line);
                // Code is escaped but never passed through ConvertInline, so Markdown in it stays
                // literal.
                var codeContent = EscapeHtml(string.Join("\n", codeLines));
                var preTag = !string.IsNullOrEmpty(lang)
                    ? $"<pre><code class=\"language-{lang}\">{codeContent}</code></pre>"
                    : $"<pre><code>{codeContent}</code></pre>";
                result.Add(preTag);
                continue;
            }

            // Blockquotes
            if (IsBlockquote(line))
            {
                var quoteLines = new List<string>();
                while (i < lines.Length && IsBlockquote(lines[i]))
                {
                    // All leading > and spaces are removed, so ">> text" becomes "text".
                    quoteLines.Add(lines[i].TrimStart('>', ' '));
                    i++;
                }
                i--; // Back up one since we over-shot
                var quoteContent = ConvertInline(string.Join("\n", quoteLines));
                result.Add("<blockquote>" + quoteContent + "</blockquote>");
                continue;
            }

            // Headers → bold + line
            if (line.Trim().StartsWith("# ") || line.Trim().StartsWith("## ") || line.Trim().StartsWith("### "))
            {
                // Only one to three # plus a space count as a header; "#### x" is treated as a
                // regular line.
                result.Add("<b>" + ConvertInline(line.TrimStart('#', ' ')) + "</b>");
                continue;
            }

            // Regular lines
            result.Add(ConvertInline(line));
        }

        return string.Join("\n", result);
    }

    private static string ConvertInline(string text)
    {
        // Escape HTML first (but preserve our tags)
        var escaped = EscapeHtml(text).Replace("\u0000", "");
        // Link URLs and inline code are stored here and replaced by placeholders, so the bold and
        // italic rules cannot change a _ or * inside them; link text stays exposed.
        var protectedParts = new List<string>();

        // Links: [text](url)
        escaped = Regex.Replace(escaped, @"\[([^\]]+)\]\(([^)]+)\)", m => "<a href=\"" + Protect(protectedParts, m.Groups[2].Value) + "\">" + m.Groups[1].Value + "</a>", RegexOptions.None, TimeSpan.FromSeconds(2));

        // Inline code: `text`
        escaped = Regex.Replace(escaped, @"`([^`]+)`", m => Protect(protectedParts, "<code>" + m.Groups[1].Value + "</code>"), RegexOptions.None, TimeSpan.FromSeconds(2));

        // Bold: **text** or __text__
        escaped = RegexReplace(escaped, @"\*\*(.+?)\*\*", "<b>$1</b>");
        escaped = RegexReplace(escaped, @"__(.+?)__", "<b>$1</b>");

        // Italic: *text* or _text_
        escaped = RegexReplace(escaped, @"(?<!\*)\*(?!\*)(.+?)(?<!\*)\*(?!\*)", "<i>$1</i>");
        // The lookarounds stop a single _ from matching either half of __, and bold already ran,
        // so "__a__ _b_" ends as "<b>a</b> <i>b</i>".
        escaped = RegexReplace(escaped, @"(?<!_)_(?!_)(.+?)(?<!_)_(?!_)", "<i>$1</i>");

        // Strikethrough: ~~text~~
        escaped = RegexReplace(escaped, @"~~(.+?)~~", "<s>$1</s>");

        // Spoiler: ||text||
        escaped = RegexReplace(escaped, @"\|\|(.+?)\|\|", "<span class=\"spoiler\">$1</span>");

        // Placeholders are restored from the highest index down: in `[a](b)` the URL becomes part
        // 0 and the code span wrapping its placeholder becomes part 1, so part 1 must expand
        // first.
        for (var i = protectedParts.Count - 1; i >= 0; i--)
            escaped = escaped.Replace("\u0000" + i + "\u0000", protectedParts[i]);

        return escaped;
    }

    private static string Protect(List<string> parts, string value)
    {
        parts.Add(value);
        return "\u0000" + (parts.Count - 1) + "\u0000";
    }

    private static string RegexReplace(string input, string pattern, string replacement)
    {
        return Regex.Replace(input, pattern, replacement, RegexOptions.None, TimeSpan.FromSeconds(2));
    }

    private static string EscapeHtml(string text)
    {
        // & goes first, or the & in each &lt; and &gt; made next would be escaped again.
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    private static bool IsCodeBlockStart(string line)
    {
        return line.TrimStart().StartsWith("```");
    }

    private static string ExtractLanguage(string line)
    {
        var trimmed = line.TrimStart();
        // A bare fence gives ""; "```python" gives "python".
        if (trimmed.Length <= 3) return "";
        var lang = trimmed.Substring(3).Trim();
        return lang;
    }

    private static bool IsBlockquote(string line)
    {
        return line.TrimStart().StartsWith(">");
    }
}
