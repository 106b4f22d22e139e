// A small replacement for the GitignoreParserNet package, which is not served here, written from its caller (src/Services/GitIgnoreParser.cs).
using System.Text;
using System.Text.RegularExpressions;

namespace GitignoreParserNet;

/// <summary>
/// Turns a .gitignore file into regexes. They are matched against a file path relative to the
/// directory of the .gitignore, with forward slashes and no leading slash, e.g. "src/bin/app.dll".
/// </summary>
public static class GitignoreParser
{
    private const string NeverMatches = "(?!)";

    /// <summary>
    /// Reads the .gitignore at <paramref name="gitignorePath"/>. <c>deny.Item1</c> matches paths the file ignores
    /// (last matching pattern wins, and a path under an ignored directory stays ignored); <c>accept.Item1</c>
    /// matches paths re-included by a "!" pattern.
    /// </summary>
    /// <param name="compileRegex">Build the regexes with <see cref="RegexOptions.Compiled"/>.</param>
    public static (ValueTuple<Regex> accept, ValueTuple<Regex> deny) Parse(string gitignorePath, bool compileRegex = false)
    {
        var content = File.ReadAllText(gitignorePath);
        var options = RegexOptions.CultureInvariant | (compileRegex ? RegexOptions.Compiled : RegexOptions.None);
        var rules = new List<(bool Negated, bool DirOnly, string Body)>();
        foreach (var rawLine in content.Split('\n'))
        {
            var rule = ParseLine(rawLine);
            if (rule != null) rules.Add(rule.Value);
        }

        // A path prefix (the whole path or one of its parent directories), then a check of that prefix.
        const string prefix = "^(?:[^/]+/)*?[^/]+";
        var denyAlternatives = new List<string>();
        var acceptAlternatives = new List<string>();
        for (var i = 0; i < rules.Count; i++)
        {
            var (negated, dirOnly, body) = rules[i];
            var test = Matches(body, dirOnly);
            if (negated) { acceptAlternatives.Add(test); continue; }
            // Ignored unless a later "!" pattern matches the same prefix.
            var sb = new StringBuilder(test);
            for (var j = i + 1; j < rules.Count; j++)
                if (rules[j].Negated) sb.Append("(?!").Append(Matches(rules[j].Body, rules[j].DirOnly)).Append(')');
            denyAlternatives.Add(sb.ToString());
        }

        Regex Merge(List<string> alternatives) => new(alternatives.Count == 0
            ? NeverMatches
            : prefix + "(?:" + string.Join("|", alternatives) + ")(?:/|$)", options);
        return (new ValueTuple<Regex>(Merge(acceptAlternatives)), new ValueTuple<Regex>(Merge(denyAlternatives)));
    }

    /// <summary>Zero-width test: the text before the current position is matched by the pattern (a directory if dirOnly).</summary>
    private static string Matches(string body, bool dirOnly) => "(?<=^" + body + ")" + (dirOnly ? "(?=/)" : "");

    /// <summary>Reads one line: null for blanks and comments, otherwise the regex body of the pattern.</summary>
    private static (bool Negated, bool DirOnly, string Body)? ParseLine(string line)
    {
        line = line.TrimEnd('\r');
        // Trailing spaces are trimmed unless escaped with a backslash.
        var end = line.Length;
        while (end > 0 && line[end - 1] == ' ' && !(end > 1 && line[end - 2] == '\\')) end--;
        line = line[..end];
        if (line.Length == 0 || line[0] == '#') return null;

        var negated = line[0] == '!';
        if (negated) line = line[1..];
        var dirOnly = line.EndsWith('/');
        line = line.TrimEnd('/');
        if (line.Length == 0) return null;

        // A slash at the start or in the middle anchors the pattern to the .gitignore's directory.
        var anchored = line.Contains('/');
        var segments = line.TrimStart('/').Split('/');
        var sb = new StringBuilder(anchored ? "" : "(?:[^/]+/)*");
        for (var i = 0; i < segments.Length; i++)
        {
            var last = i == segments.Length - 1;
            if (segments[i] == "**")
            {
                sb.Append(last ? "[^/]+(?:/[^/]+)*" : "(?:[^/]+/)*"); // "a/**" is what is inside a; "**/" is any depth
                continue;
            }
            sb.Append(Glob(segments[i]));
            if (!last) sb.Append('/');
        }
        return (negated, dirOnly, sb.ToString());
    }

    /// <summary>One path segment of a glob: *, ?, [...] and backslash escapes.</summary>
    private static string Glob(string segment)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < segment.Length; i++)
        {
            var c = segment[i];
            if (c == '\\' && i + 1 < segment.Length) sb.Append(Regex.Escape(segment[++i].ToString()));
            else if (c == '*')
            {
                while (i + 1 < segment.Length && segment[i + 1] == '*') i++;
                sb.Append("[^/]*");
            }
            else if (c == '?') sb.Append("[^/]");
            else if (c == '[' && ClassEnd(segment, i) is var close && close > 0)
            {
                var start = i + 1;
                var negatedClass = segment[start] is '!' or '^';
                if (negatedClass) start++;
                sb.Append(negatedClass ? "[^/" : "[");
                for (var k = start; k < close; k++)
                {
                    if (segment[k] == '\\' && k + 1 < close) k++; // "\x" is x
                    sb.Append(segment[k] is '\\' or '[' or ']' or '^' ? "\\" + segment[k] : segment[k].ToString());
                }
                sb.Append(']');
                i = close;
            }
            else sb.Append(Regex.Escape(c.ToString()));
        }
        return sb.ToString();
    }

    /// <summary>Index of the "]" closing the class opened at <paramref name="open"/>, or -1.</summary>
    private static int ClassEnd(string segment, int open)
    {
        var i = open + 1;
        if (i < segment.Length && segment[i] is '!' or '^') i++;
        if (i < segment.Length && segment[i] == ']') i++; // a leading "]" is a member
        for (; i < segment.Length; i++)
        {
            if (segment[i] == '\\') i++;
            else if (segment[i] == ']') return i;
        }
        return -1;
    }
}
