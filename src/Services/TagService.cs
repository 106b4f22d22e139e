using System.Text.Json;
using Code.Data;
using Code.Data.NHibernate;
using Code.DTOs;
using NHibernate.Linq;

namespace Code.Services;

/// <summary>
/// Kanban card tags: the default tag list (kept as JSON in the database setting "kanbanTags")
/// and the tags of a card (its comma-separated tag names, colored from the default list).
/// </summary>
public class TagService
{
    /// <summary>
    /// Name of the settings row; tag lists already saved under another key are not read.
    /// </summary>
    private const string SettingKey = "kanbanTags";
    /// <summary>
    /// Color given to card tags that match no default tag by name.
    /// </summary>
    private const string UnknownTagColor = "#6b7280";

    /// <summary>
    /// Web defaults: camelCase property names, and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static readonly List<TagDto> BuiltInTags =
    [
        new() { Name = "bug", Color = "#ef4444" },
        new() { Name = "feature", Color = "#22c55e" },
        new() { Name = "improvement", Color = "#3b82f6" },
        new() { Name = "refactor", Color = "#a855f7" },
        new() { Name = "docs", Color = "#eab308" },
        new() { Name = "test", Color = "#f97316" }
    ];

    private readonly CodeDbContext _context;

    public TagService(CodeDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The default tags: the saved list, or the built-in list when none is saved.
    /// </summary>
    public async Task<List<TagDto>> GetDefaultTagsAsync()
    {
        DatabaseSetting? setting = await _context.Settings.FirstOrDefaultAsync(s => s.Key == SettingKey);
        if (setting == null || string.IsNullOrWhiteSpace(setting.Value))
        {
            // Fresh copies, so callers that add or remove tags never change the shared built-in
            // list.
            return BuiltInTags.Select(t => new TagDto { Name = t.Name, Color = t.Color }).ToList();
        }

        // Only a missing or blank value falls back to the built-ins; a saved "[]" or JSON null
        // gives an empty list.
        return JsonSerializer.Deserialize<List<TagDto>>(setting.Value, JsonOptions) ?? new List<TagDto>();
    }

    /// <summary>
    /// Replaces the default tags.
    /// </summary>
    public async Task SaveDefaultTagsAsync(List<TagDto> tags)
    {
        DatabaseSetting? setting = await _context.Settings.FirstOrDefaultAsync(s => s.Key == SettingKey);
        // A null list is stored as "[]", which later reads as no default tags rather than the
        // built-ins.
        string value = JsonSerializer.Serialize(tags ?? new List<TagDto>(), JsonOptions);
        if (setting == null)
        {
            _context.Add(new DatabaseSetting { Key = SettingKey, Value = value, ValueType = "string" });
        }
        else
        {
            setting.Value = value;
            setting.UpdatedAt = DateTime.UtcNow;
            _context.Update(setting);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Adds a tag to the default tags unless one of that name is there.
    /// </summary>
    public async Task AddNewTagToDefaultsAsync(TagDto tag)
    {
        List<TagDto> tags = await GetDefaultTagsAsync();
        // Names compare ignoring case, so "Bug" is not added when "bug" exists.
        if (tags.Any(t => string.Equals(t.Name, tag.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // With nothing saved yet, this first save stores the built-in tags together with the new
        // one.
        tags.Add(tag);
        await SaveDefaultTagsAsync(tags);
    }

    /// <summary>
    /// Removes the tag of that name from the default tags.
    /// </summary>
    public async Task DeleteTagFromDefaultsAsync(string tagName)
    {
        List<TagDto> tags = await GetDefaultTagsAsync();
        // Removes every case-insensitive match; with nothing saved, the built-ins minus this tag
        // get stored.
        tags.RemoveAll(t => string.Equals(t.Name, tagName, StringComparison.OrdinalIgnoreCase));
        await SaveDefaultTagsAsync(tags);
    }

    /// <summary>
    /// Drops the saved tags, so the built-in list applies again.
    /// </summary>
    public async Task ResetTagsToDefaultsAsync()
    {
        DatabaseSetting? setting = await _context.Settings.FirstOrDefaultAsync(s => s.Key == SettingKey);
        // Nothing to do when no list was ever saved.
        if (setting != null)
        {
            _context.Remove(setting);
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// The tags of a card from its comma-separated tag names, each with its default color (gray when not a default tag).
    /// </summary>
    public async Task<List<TagDto>> GetTagsForCardAsync(string tags)
    {
        // tags must not be null. Names are trimmed and blanks dropped; duplicates ignoring case
        // keep the first spelling, e.g. "Bug, bug,, docs" gives "Bug" and "docs".
        List<string> names = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Skips the settings read when the card has no tags.
        if (names.Count == 0)
        {
            return new List<TagDto>();
        }

        List<TagDto> defaults = await GetDefaultTagsAsync();
        // The card's own spelling is kept as the name; only the color lookup ignores case.
        return names.Select(name => new TagDto
        {
            Name = name,
            Color = defaults.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))?.Color
                    ?? UnknownTagColor
        }).ToList();
    }
}
