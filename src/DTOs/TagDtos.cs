namespace Code.DTOs;

/// <summary>
/// A kanban card tag with its color.
/// </summary>
public class TagDto
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Hex color such as "#ef4444".</summary>
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// A list of tags (the default tags to save).
/// </summary>
public class TagListDto
{
    public List<TagDto> Tags { get; set; } = new();
}
