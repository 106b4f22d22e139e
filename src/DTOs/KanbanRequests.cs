namespace Code.DTOs;

/// <summary>
/// Request to create a kanban board.
/// </summary>
public class CreateBoardRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Request to update a kanban board.
/// </summary>
public class UpdateBoardRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Request to create a kanban column.
/// </summary>
public class CreateColumnRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Request to update a kanban column.
/// </summary>
public class UpdateColumnRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Request to create a kanban card.
/// </summary>
public class CreateCardRequest
{
    /// <summary>
    /// Every field is optional, so a card can be created with no description, color or tags.
    /// </summary>
    public string? Description { get; set; }
    public string? Color { get; set; }

    /// <summary>Comma-separated tag names.</summary>
    public string? Tags { get; set; }
}

/// <summary>
/// Request to update a kanban card.
/// </summary>
public class UpdateCardRequest
{
    public string? Description { get; set; }
    public string? Color { get; set; }

    /// <summary>Comma-separated tag names.</summary>
    public string? Tags { get; set; }
}

/// <summary>
/// Request to move a card to a column and position.
/// </summary>
public class MoveCardRequest
{
    public int ColumnId { get; set; }
    /// <summary>
    /// Position within the ColumnId column, not within the card's current column.
    /// </summary>
    public int Position { get; set; }
}

/// <summary>
/// New position of a board.
/// </summary>
public class BoardPositionUpdate
{
    public int Id { get; set; }
    public int Position { get; set; }
}

/// <summary>
/// New position of a column in its board.
/// </summary>
public class ColumnPositionUpdate
{
    public int Id { get; set; }
    public int Position { get; set; }
}

/// <summary>
/// New position of a card in its column.
/// </summary>
public class CardPositionUpdate
{
    public int Id { get; set; }
    public int Position { get; set; }
}
