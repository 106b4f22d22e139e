/*
 * Checks a parser file line by line. Lines [ERROR] and [WARNING] open blocks, and [/ERROR] and
 * [/WARNING] close them; a stack tracks nesting so each closer must match the innermost open
 * block. Every other line inside a block is compiled as a regular expression, and lines outside
 * any block are gathered for warnings. After the scan it reports unclosed blocks and stray lines,
 * then writes errors followed by warnings into RawOutput.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Code.Services.Build.Validators;

public class ParserValidator : IConfigValidator
{
    /// <summary>
    /// A wildcard pattern, unlike the YAML validators, which each name a single file.
    /// </summary>
    public string ConfigFileName => "*.parser";

    public ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = new ConfigValidationResult();
        var output = new StringBuilder();

        // A missing file returns the fresh result without reading anything.
        if (!File.Exists(filePath))
            return result;

        try
        {
            var lines = File.ReadAllLines(filePath);
            var fileName = Path.GetFileName(filePath);

            // Blocks may nest because openers push without checking the top. Line numbers are kept
            // so unclosed blocks can be reported with the line where they were opened.
            var blockStack = new Stack<(string BlockType, int LineNumber)>();
            var patternsOutsideBlock = new List<(int LineNumber, string Line)>();

            for (int i = 0; i < lines.Length; i++)
            {
                var lineNumber = i + 1;
                var line = lines[i];
                var trimmedLine = line.Trim();

                // Lines are trimmed first, so indented blank and # comment lines are skipped as
                // well.
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                    continue;

                // Markers are compared case-insensitively on the trimmed line, so "[error]" also
                // opens a block.
                if (trimmedLine.Equals("[ERROR]", StringComparison.OrdinalIgnoreCase))
                {
                    blockStack.Push(("ERROR", lineNumber));
                    continue;
                }

                if (trimmedLine.Equals("[WARNING]", StringComparison.OrdinalIgnoreCase))
                {
                    blockStack.Push(("WARNING", lineNumber));
                    continue;
                }

                if (trimmedLine.Equals("[/ERROR]", StringComparison.OrdinalIgnoreCase))
                {
                    if (blockStack.Count == 0)
                    {
                        result.Errors.Add($"Error: {fileName}: Unexpected [/ERROR] at line {lineNumber} with no matching [ERROR] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                        continue;
                    }

                    var topBlock = blockStack.Peek();
                    if (topBlock.BlockType != "ERROR")
                    {
                        result.Errors.Add($"Error: {fileName}: Mismatched [/ERROR] at line {lineNumber}, expected [/{topBlock.BlockType}] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                        continue;
                    }

                    blockStack.Pop();
                    continue;
                }

                // Problems with [/WARNING] go to Warnings, while the matching problems with
                // [/ERROR] above go to Errors.
                if (trimmedLine.Equals("[/WARNING]", StringComparison.OrdinalIgnoreCase))
                {
                    if (blockStack.Count == 0)
                    {
                        result.Warnings.Add($"Warning: {fileName}: Unexpected [/WARNING] at line {lineNumber} with no matching [WARNING] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                        continue;
                    }

                    var topBlock = blockStack.Peek();
                    if (topBlock.BlockType != "WARNING")
                    {
                        result.Warnings.Add($"Warning: {fileName}: Mismatched [/WARNING] at line {lineNumber}, expected [/{topBlock.BlockType}] (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                        continue;
                    }

                    blockStack.Pop();
                    continue;
                }

                if (blockStack.Count > 0)
                {
                    // Together the two checks need at least four characters, so the substring
                    // length is never negative. "{{ab}}" yields "ab", and "{{}}" yields an empty
                    // pattern that ValidateRegexPattern ignores.
                    if (trimmedLine.StartsWith("{{") && trimmedLine.EndsWith("}}"))
                    {
                        var pattern = trimmedLine.Substring(2, trimmedLine.Length - 4);
                        ValidateRegexPattern(fileName, lineNumber, pattern, result);
                    }
                    else
                    {
                        ValidateRegexPattern(fileName, lineNumber, trimmedLine, result);
                    }
                }
                else
                {
                    // Deferred, so these warnings come after the unclosed-block messages.
                    patternsOutsideBlock.Add((lineNumber, trimmedLine));
                }
            }

            // Enumerating a Stack starts at the top, so the most recently opened unclosed block is
            // reported first.
            foreach (var unclosedBlock in blockStack)
            {
                if (unclosedBlock.BlockType == "ERROR")
                {
                    result.Errors.Add($"Error: {fileName}: Unclosed [{unclosedBlock.BlockType}] opened at line {unclosedBlock.LineNumber} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                }
                else
                {
                    result.Warnings.Add($"Warning: {fileName}: Unclosed [{unclosedBlock.BlockType}] opened at line {unclosedBlock.LineNumber} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
                }
            }

            foreach (var (lineNumber, pattern) in patternsOutsideBlock)
            {
                result.Warnings.Add($"Warning: {fileName}: Pattern outside of [ERROR]/[WARNING] block at line {lineNumber}: '{pattern}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
            }

            // Errors are listed before warnings in RawOutput, whatever their order in the file.
            foreach (var error in result.Errors)
            {
                output.AppendLine(error);
            }

            foreach (var warning in result.Warnings)
            {
                output.AppendLine(warning);
            }

            result.RawOutput = output.ToString();
        }
        catch (Exception ex)
        {
            // Any exception during the read or scan is recorded as an error, and RawOutput is set
            // to the first entry in Errors.
            result.Errors.Add($"Error: {Path.GetFileName(filePath)} - Failed to validate: {ex.Message}");
            result.RawOutput = result.Errors[0];
        }

        return result;
    }

    private void ValidateRegexPattern(string fileName, int lineNumber, string pattern, ConfigValidationResult result)
    {
        // Blank or whitespace-only patterns are not compiled and produce no message.
        if (string.IsNullOrWhiteSpace(pattern))
            return;

        try
        {
            // Constructing the Regex parses the pattern and throws ArgumentException on bad
            // syntax. The instance is discarded, because only the syntax check matters here.
            new Regex(pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            result.Errors.Add($"Error: {fileName}: Invalid regex pattern '{pattern}' at line {lineNumber}: {ex.Message} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#parser-files)");
        }
    }
}
