/*
 * Checks a YAML config file against a SchemaNode tree by walking the YamlDotNet parser's event
 * stream, not a loaded document. Stacks track the schema node, the keys seen and the start line of
 * each open mapping or list. Unknown keys become warnings, and missing required keys become errors
 * when a mapping closes. Subclasses supply a fixed schema to the constructor. Syntax errors are
 * reported with their line.
 */
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace Code.Services.Build.Validators;

/// <summary>
/// Null members mean no check. Properties map a key to the schema of its value. Entries gives one
/// schema for every value of a map keyed by arbitrary names, and the map's own keys then skip the
/// allowed and required checks. Items gives the schema for each element of a list.
/// </summary>
public class SchemaNode
{
    public HashSet<string>? AllowedKeys { get; set; }
    public HashSet<string>? RequiredKeys { get; set; }
    public HashSet<string>? RequiresOneOf { get; set; }
    public Dictionary<string, SchemaNode>? Properties { get; set; }
    public SchemaNode? Entries { get; set; }
    public SchemaNode? Items { get; set; }
}

/// <summary>
/// ConfigFileName labels every message. DocumentationAnchor picks the README section cited in them.
/// </summary>
public class YamlConfigSchema
{
    public string ConfigFileName { get; set; } = "";
    public string DocumentationAnchor { get; set; } = "";
    public SchemaNode? Root { get; set; }
}

public class YamlConfigValidator : IConfigValidator
{
    private readonly YamlConfigSchema _schema;

    public string ConfigFileName => _schema.ConfigFileName;

    public YamlConfigValidator(YamlConfigSchema schema)
    {
        _schema = schema;
    }

    public ConfigValidationResult Validate(string projectRoot, string filePath)
    {
        var result = new ConfigValidationResult();

        // A missing file returns the fresh result without reading anything.
        if (!File.Exists(filePath))
            return result;

        try
        {
            var fileContent = File.ReadAllText(filePath);

            using var reader = new StringReader(fileContent);
            var parser = new Parser(reader);
            ValidateTree(parser, result);
        }
        catch (YamlException ex)
        {
            // Issues found before the syntax error stay in the result. RawOutput takes the first
            // entry in Errors.
            result.Errors.Add($"Error: {_schema.ConfigFileName}:{ex.Start.Line} - YAML syntax error: {ex.Message} (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{_schema.DocumentationAnchor})");
            result.RawOutput = result.Errors[0];
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Error: {_schema.ConfigFileName} - Failed to validate: {ex.Message}");
            result.RawOutput = result.Errors[0];
        }

        var sb = new StringBuilder();
        foreach (var error in result.Errors) sb.AppendLine(error);
        foreach (var warning in result.Warnings) sb.AppendLine(warning);
        // RawOutput is built from errors then warnings only if a catch block has not already set
        // it.
        if (result.HasIssues && string.IsNullOrEmpty(result.RawOutput))
            result.RawOutput = sb.ToString();

        return result;
    }

    private void ValidateTree(Parser parser, ConfigValidationResult result)
    {
        var fileName = _schema.ConfigFileName;
        var docAnchor = _schema.DocumentationAnchor;

        // An entry can be null for parts of the file that have no schema, and their contents are
        // then left unchecked.
        var nodeStack = new Stack<SchemaNode>();
        // The key sets are case-insensitive, so "Name" satisfies a required "name".
        var keySetStack = new Stack<HashSet<string>>();
        var mapStartLineStack = new Stack<int>();

        // Scalars inside a mapping alternate between key and value, and this flag says which one
        // comes next.
        var expectingKey = true;
        // The schema picked by the last key is held here until the next MappingStart or
        // SequenceStart consumes it.
        SchemaNode? pendingNode = null;
        // Holds names taken from Entries maps, used to prefix missing-property errors with the
        // entry name.
        var entryKeyStack = new Stack<string>();

        while (parser.MoveNext())
        {
            var ev = parser.Current;

            if (ev is MappingStart ms)
            {
                // A key's child schema comes first. Otherwise the enclosing node is used, which is
                // how each item mapping in a list gets the Items node pushed at SequenceStart. The
                // top-level mapping gets Root.
                var current = pendingNode ?? (nodeStack.Count > 0 ? nodeStack.Peek() : _schema.Root);
                nodeStack.Push(current!);
                keySetStack.Push(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                mapStartLineStack.Push((int)ms.Start.Line);

                // Cleared so that a deeper mapping does not reuse the same child schema.
                pendingNode = null;
                expectingKey = true;
            }
            else if (ev is MappingEnd)
            {
                var currentNode = nodeStack.Count > 0 ? nodeStack.Peek() : null;
                var seenKeys = keySetStack.Count > 0 ? keySetStack.Pop() : null;
                var mapStartLine = mapStartLineStack.Count > 0 ? mapStartLineStack.Pop() : 0;

                if (currentNode != null && seenKeys != null)
                {
                    // Pops the most recent entry name, if there is one, to prefix this mapping's
                    // messages.
                    var entryKeyLabel = entryKeyStack.Count > 0 ? entryKeyStack.Pop() : "";

                    // Entries nodes are skipped because their keys are free names; the required
                    // keys are checked on each entry's own node.
                    if (currentNode.RequiredKeys != null && currentNode.Entries == null)
                    {
                        foreach (var required in currentNode.RequiredKeys)
                        {
                            if (!seenKeys.Contains(required))
                            {
                                var prefix = entryKeyLabel.Length > 0 ? $"'{entryKeyLabel}': " : "";
                                result.Errors.Add($"Error: {fileName}:{mapStartLine} - {prefix}Missing required property '{required}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{docAnchor})");
                            }
                        }
                    }

                    if (currentNode.RequiresOneOf != null && currentNode.Entries == null)
                    {
                        // At least one listed key must be present. The message joins the names
                        // with " or ".
                        var hasAny = currentNode.RequiresOneOf.Any(r => seenKeys.Contains(r));
                        if (!hasAny)
                        {
                            var names = string.Join(" or ", currentNode.RequiresOneOf);
                            var prefix = entryKeyLabel.Length > 0 ? $"'{entryKeyLabel}': " : "";
                            result.Errors.Add($"Error: {fileName}:{mapStartLine} - {prefix}Missing required field '{names}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{docAnchor})");
                        }
                    }
                }

                if (nodeStack.Count > 0)
                    nodeStack.Pop();

                // After a mapping closes, whether it was a value or a list item, the next scalar
                // is read as a key.
                expectingKey = true;
            }
            else if (ev is SequenceStart)
            {
                // Elements use the Items schema of the pending node. If the key had no child
                // schema or no Items, null is pushed, so a list such as allowedUserIds in
                // telegram.yml is not checked.
                var sequenceNode = pendingNode?.Items;
                nodeStack.Push(sequenceNode!);
                pendingNode = null;
                expectingKey = true;
            }
            else if (ev is SequenceEnd)
            {
                if (nodeStack.Count > 0)
                    nodeStack.Pop();
                expectingKey = true;
            }
            else if (ev is Scalar sv)
            {
                var lineNumber = sv.Start.Line;
                var currentNode = nodeStack.Count > 0 ? nodeStack.Peek() : null;

                if (expectingKey)
                {
                    var key = sv.Value;

                    // An unknown key is only a warning. Nodes with Entries are skipped because any
                    // name is valid there.
                    if (currentNode?.AllowedKeys != null && currentNode.Entries == null && !currentNode.AllowedKeys.Contains(key))
                    {
                        result.Warnings.Add($"Warning: {fileName}:{lineNumber} - Unknown key '{key}' (see {BrandService.Current.CurrentBrand.FolderName}/README.md#{docAnchor})");
                    }

                    // Recorded so that the required-key checks at MappingEnd can see this key.
                    if (keySetStack.Count > 0)
                        keySetStack.Peek().Add(key);

                    if (currentNode?.Properties != null && currentNode.Properties.TryGetValue(key, out var childNode))
                    {
                        pendingNode = childNode;
                    }
                    else if (currentNode?.Entries != null)
                    {
                        // The entry name is saved so that errors found in this entry's mapping can
                        // name it.
                        pendingNode = currentNode.Entries;
                        entryKeyStack.Push(key);
                    }
                    else
                    {
                        pendingNode = null;
                    }

                    // The next scalar is this key's value, unless a mapping or list starts first.
                    expectingKey = false;
                }
                else
                {
                    // The value has been consumed, so the next scalar starts a new key.
                    expectingKey = true;
                }
            }
        }
    }
}
