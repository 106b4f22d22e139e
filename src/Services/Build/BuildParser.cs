/*
 * Turns raw build output into lists of error and warning messages, using rules read from a
 * plain-text rules file. Rules live in a shared list guarded by a lock. ParseOutput reloads that
 * list from the configured path, applies any text replacements, takes a snapshot of the rules and
 * scans the output line by line. At each line the rules are tried in file order. The first rule
 * whose patterns match a run of consecutive lines records those lines joined together and moves
 * the scan past them; if none matches, the scan moves on one line.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Code.Services.Build;

public class BuildParser
{
    private readonly ILogger<BuildParser> _logger;
    /// <summary>
    /// Guards _rules, because loading clears and refills it while ParseOutput may be copying it on
    /// another thread.
    /// </summary>
    private readonly System.Threading.Lock _lockObject = new();
    /// <summary>
    /// Rules are kept in the order they appear in the rules file, and that order decides which rule
    /// wins when several could match at the same line.
    /// </summary>
    private readonly List<BuildParseRule> _rules = [];
    private readonly string _rulesFilePath;

    public BuildParser(string rulesFilePath, ILogger<BuildParser> logger)
    {
        this._rulesFilePath = rulesFilePath;
        this._logger = logger;
        // Rules are read once here; a missing file leaves the list empty instead of failing
        // construction.
        this.LoadRules();
    }

    public int RuleCount
    {
        get
        {
            using (this._lockObject.EnterScope())
            {
                return this._rules.Count;
            }
        }
    }

    public void LoadRules()
    {
        // Replaces the current rules rather than merging. A missing file yields zero rules. A read
        // failure leaves the list empty, and a failure while parsing keeps the rules added before
        // the exception; both are logged, not thrown.
        using (this._lockObject.EnterScope())
        {
            this._rules.Clear();

            if (!File.Exists(this._rulesFilePath))
            {
                return;
            }

            try
            {
                var content = File.ReadAllText(this._rulesFilePath);
                this.ParseRules(content);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Failed to load build parser rules from " + this._rulesFilePath);
            }
        }
    }

    /// <summary>
    ///     Load rules from a specific file path (used for per-build .build.yml files)
    /// </summary>
    public void LoadRules(string filePath)
    {
        // Same steps as the parameterless overload but reading filePath; _rulesFilePath is not
        // changed, so the next ParseOutput call reloads from the configured path.
        using (this._lockObject.EnterScope())
        {
            this._rules.Clear();

            if (!File.Exists(filePath))
            {
                return;
            }

            try
            {
                var content = File.ReadAllText(filePath);
                this.ParseRules(content);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Failed to load build parser rules from " + filePath);
            }
        }
    }

    public (List<string> Errors, List<string> Warnings) ParseOutput(string output,
        List<BuildReplacement>? replacements = null)
    {
        // Reloads the configured rules file on every call, so edits to that file take effect on
        // the next parse.
        this.LoadRules();

        var errors = new List<string>();
        var warnings = new List<string>();

        if (string.IsNullOrEmpty(output))
        {
            return (errors, warnings);
        }

        // Replacements run in list order on the whole text, so each one sees the result of the
        // ones before it. An empty Find is skipped because String.Replace throws on an empty
        // search string, and a null Replace deletes the found text.
        if (replacements is { Count: > 0 })
        {
            foreach (var replacement in replacements)
            {
                if (!string.IsNullOrEmpty(replacement.Find))
                {
                    output = output.Replace(replacement.Find, replacement.Replace ?? "");
                }
            }
        }

        List<BuildParseRule> rulesCopy;
        // Copying under the lock lets matching run without holding it, so a concurrent reload
        // cannot change the list mid-scan.
        using (this._lockObject.EnterScope())
        {
            rulesCopy = new List<BuildParseRule>(this._rules);
        }

        // Splitting on '\n' alone leaves any trailing '\r' on each line the patterns see.
        var lines = output.Split('\n').ToList();
        var i = 0;
        while (i < lines.Count)
        {
            var matched = false;
            foreach (var rule in rulesCopy)
            {
                var result = this.TryMatchAtPosition(lines, i, rule);
                if (result != null)
                {
                    // Type is compared case-insensitively; a rule of any other type still consumes
                    // its lines but adds nothing to either list.
                    if (rule.Type.Equals("ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(result);
                    }
                    else if (rule.Type.Equals("WARNING", StringComparison.OrdinalIgnoreCase))
                    {
                        warnings.Add(result);
                    }

                    i += this.CountMatchedLines(lines, i, rule);
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                i++;
            }
        }

        return (errors, warnings);
    }

    /// <summary>
    /// A line like [error] starts a rule whose Type is the uppercased name, and each following
    /// non-blank trimmed line becomes a regex pattern. A name starting with '/', such as [/error],
    /// closes the section, and lines outside a section are ignored. A rule is kept only if it has
    /// at least one pattern. Rules are appended without clearing, so callers clear the list first.
    /// </summary>
    private void ParseRules(string content)
    {
        var lines = content.Split('\n');
        var currentRule = new BuildParseRule();
        var inSection = false;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                // Saves the previous rule before a new header replaces it or a closing tag ends
                // it.
                if (inSection && currentRule.Patterns.Count > 0)
                {
                    this._rules.Add(currentRule);
                }

                var section = trimmed[1..^1].ToUpper();
                if (section.StartsWith("/"))
                {
                    inSection = false;
                }
                else
                {
                    inSection = true;
                    currentRule = new BuildParseRule { Type = section };
                }

                continue;
            }

            if (inSection && !string.IsNullOrWhiteSpace(trimmed))
            {
                currentRule.Patterns.Add(trimmed);
            }
        }

        // Add last rule
        if (inSection && currentRule.Patterns.Count > 0)
        {
            // Covers a file whose last section has no closing tag.
            this._rules.Add(currentRule);
        }
    }

    /// <summary>
    /// Try to match a rule's patterns as a consecutive sequence starting at startIndex.
    /// Returns the matched line(s) joined together, or null if no match.
    /// </summary>
    private string? TryMatchAtPosition(List<string> lines, int startIndex, BuildParseRule rule)
    {
        // Rejects early when fewer lines remain than the rule has patterns.
        if (startIndex >= lines.Count || startIndex + rule.Patterns.Count > lines.Count)
        {
            return null;
        }

        var collected = new List<string>();
        var currentIndex = startIndex;

        foreach (var pattern in rule.Patterns)
        {
            if (currentIndex >= lines.Count)
            {
                return null;
            }

            var actualLine = lines[currentIndex] ?? "";

            // A pattern wrapped in {{ }} greedily matches one or more consecutive lines and stops
            // at the first line its regex does not match; a {{}} pattern with nothing inside is
            // skipped and consumes no lines.
            if (IsMultiLinePattern(pattern))
            {
                var regexPattern = ExtractRegexPattern(pattern);
                if (string.IsNullOrEmpty(regexPattern))
                {
                    continue;
                }

                var multiLines = new List<string>();
                while (currentIndex < lines.Count && Regex.IsMatch(lines[currentIndex] ?? "", regexPattern))
                {
                    multiLines.Add(lines[currentIndex] ?? "");
                    currentIndex++;
                }

                if (multiLines.Count > 0)
                {
                    collected.AddRange(multiLines);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                try
                {
                    // Regex.IsMatch finds the pattern anywhere in the line unless it is anchored;
                    // an invalid regex throws, which the catch below turns into no match.
                    if (!Regex.IsMatch(actualLine, pattern))
                    {
                        return null;
                    }

                    collected.Add(actualLine);
                    currentIndex++;
                }
                catch
                {
                    return null;
                }
            }
        }

        // Lines are joined with '\n', so one reported error or warning may span several output
        // lines.
        return collected.Count > 0 ? string.Join("\n", collected) : null;
    }

    /// <summary>
    /// Count how many lines were consumed by a matched rule's patterns.
    /// </summary>
    private int CountMatchedLines(List<string> lines, int startIndex, BuildParseRule rule)
    {
        if (startIndex >= lines.Count)
        {
            return 0;
        }

        // Repeats the walk of TryMatchAtPosition without retesting single-line patterns, so it
        // only holds right after that method matched at the same index. Its count has to equal the
        // number of lines collected there, or the scan in ParseOutput would skip or repeat lines.
        var currentIndex = startIndex;
        foreach (var pattern in rule.Patterns)
        {
            if (currentIndex >= lines.Count)
            {
                break;
            }

            if (IsMultiLinePattern(pattern))
            {
                var regexPattern = ExtractRegexPattern(pattern);
                if (!string.IsNullOrEmpty(regexPattern))
                {
                    while (currentIndex < lines.Count && Regex.IsMatch(lines[currentIndex] ?? "", regexPattern))
                    {
                        currentIndex++;
                    }
                }
            }
            else
            {
                currentIndex++;
            }
        }

        return currentIndex - startIndex;
    }

    private static bool IsMultiLinePattern(string pattern)
    {
        // Both ends are required: "{{abc" is treated as a plain single-line regex.
        return pattern.StartsWith("{{") && pattern.EndsWith("}}");
    }

    private static string ExtractRegexPattern(string pattern)
    {
        if (IsMultiLinePattern(pattern))
        {
            return pattern[2..^2];
        }

        return pattern;
    }
}

/// <summary>
/// One rule: the uppercased section name as Type and its regex patterns in file order.
/// </summary>
public class BuildParseRule
{
    public string Type { get; set; } = "";
    public List<string> Patterns { get; set; } = [];
}

/// <summary>
/// A literal, non-regex substitution applied to the whole output before any rule is matched.
/// </summary>
public class BuildReplacement
{
    public string Find { get; set; } = "";
    public string Replace { get; set; } = "";
}
