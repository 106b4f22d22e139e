/*
 * Nested kanban shapes: a board holds ordered columns, a column holds ordered cards, and each
 * child carries its parent's ID (BoardId, ColumnId) and a Position for ordering. No JSON
 * attributes are used, so the serializer's naming policy sets the field names.
 */
namespace Code.DTOs;

/// <summary>
/// DTO for kanban board
/// </summary>
public class KanbanBoardDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int Position { get; set; }
    /// <summary>
    /// Starts empty, never null, so a board with no columns serializes as an empty array.
    /// </summary>
    public List<KanbanColumnDto> Columns { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// DTO for kanban column
/// </summary>
public class KanbanColumnDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int BoardId { get; set; }
    public int Position { get; set; }
    public List<KanbanCardDto> Cards { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// DTO for kanban card
/// </summary>
public class KanbanCardDto
{
    public int Id { get; set; }
    public string? Description { get; set; }
    public int ColumnId { get; set; }
    public int Position { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Tags is a single nullable string, kept apart from the structured CardTags list below;
    /// nothing here syncs the two.
    /// </summary>
    public string? Tags { get; set; }
    /// <summary>
    /// Nullable: a card need not be linked to a chat.
    /// </summary>
    public int? ChatId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<TagDto> CardTags { get; set; } = new();
}
