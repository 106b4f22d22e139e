/*
 * Serves a REST API for kanban boards, their columns and the cards in those columns, plus a shared
 * list of default tags, reading and writing through CodeDbContext with NHibernate LINQ queries.
 * The read endpoints build nested DTOs. They query columns per board and cards per column in
 * Position order, and resolve each card's tag string through TagService. Create endpoints append
 * at the end by taking the current maximum Position plus one. Reorder endpoints write
 * client-supplied positions only after checking that every id belongs to the parent. Card
 * creation, chat-link changes and cross-column moves notify EventBroadcastService in
 * fire-and-forget tasks after the save, and one endpoint starts KanbanService queue processing in
 * the background.
 */
using Microsoft.AspNetCore.Mvc;
using Code.Data;
using Code.Data.NHibernate;
using NHibernate;
using NHibernate.Linq;
using Code.DTOs;
using Code.Services;
using System.Text.Json;

namespace Code.Controllers;

/// <summary>
/// With [ApiController], a request body that fails model binding is answered with 400 before any
/// action runs, and the class-level route puts every endpoint under api/kanban.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class KanbanController : ControllerBase
{
    /// <summary>
    /// Every mutating board, column and card endpoint calls SaveChangesAsync on this before it
    /// builds its response or starts a broadcast.
    /// </summary>
    private readonly CodeDbContext _context;
    /// <summary>
    /// Used only inside Task.Run callbacks, so notification work starts after the save and the HTTP
    /// response does not wait for it.
    /// </summary>
    private readonly EventBroadcastService _eventBroadcastService;
    /// <summary>
    /// Turns a card's stored tag string into TagDto objects, and holds the default tag list that
    /// the tag endpoints edit and read back.
    /// </summary>
    private readonly TagService _tagService;

    public KanbanController(CodeDbContext context, TagService tagService, EventBroadcastService eventBroadcastService)
    {
        _context = context;
        _tagService = tagService;
        _eventBroadcastService = eventBroadcastService;
    }

    // GET: api/kanban/boards
    [HttpGet("boards")]
    public async Task<ActionResult<IEnumerable<KanbanBoardDto>>> GetBoards()
    {
        // One query loads the boards, then one query runs per board for columns and one per column
        // for cards, so the number of round trips grows with the number of boards and columns.
        var boards = await _context.KanbanBoards
            .OrderBy(b => b.Position)
            .ToListAsync();

        var boardDtos = new List<KanbanBoardDto>();
        
        // Process each board
        foreach (var board in boards)
        {
            // Fetch columns for this board
            var columns = await _context.KanbanColumns
                .Where(c => c.BoardId == board.Id)
                .OrderBy(c => c.Position)
                .ToListAsync();
                
            var columnDtos = new List<KanbanColumnDto>();
                
            // Process each column
            foreach (var column in columns)
            {
                // Fetch cards for this column
                var cards = await _context.KanbanCards
                    .Where(c => c.ColumnId == column.Id)
                    .OrderBy(card => card.Position)
                    .ToListAsync();
                    
                var cardDtos = new List<KanbanCardDto>();
                
                // Process each card
                foreach (var card in cards)
                {
                    // A card with null Tags is passed as an empty string, so TagService always
                    // receives a non-null value; the raw Tags string is still copied into the DTO
                    // alongside the resolved CardTags.
                    var cardTags = await _tagService.GetTagsForCardAsync(card.Tags ?? "");
                    
                    cardDtos.Add(new KanbanCardDto
                    {
                        Id = card.Id,
                        Description = card.Description,
                        ColumnId = card.ColumnId,
                        Position = card.Position,
                        Color = card.Color,
                        Tags = card.Tags,
                        ChatId = card.ChatId,
                        CardTags = cardTags,
                        CreatedAt = card.CreatedAt,
                        UpdatedAt = card.UpdatedAt
                    });
                }
                
                // Add column with its cards
                columnDtos.Add(new KanbanColumnDto
                {
                    Id = column.Id,
                    Name = column.Name,
                    Description = column.Description,
                    BoardId = column.BoardId,
                    Position = column.Position,
                    CreatedAt = column.CreatedAt,
                    UpdatedAt = column.UpdatedAt,
                    Cards = cardDtos
                });
            }
            
            boardDtos.Add(new KanbanBoardDto
            {
                Id = board.Id,
                Name = board.Name,
                Description = board.Description,
                Position = board.Position,
                CreatedAt = board.CreatedAt,
                UpdatedAt = board.UpdatedAt,
                Columns = columnDtos
            });
        }

        return Ok(boardDtos);
    }

    // GET: api/kanban/boards/{id}
    [HttpGet("boards/{id}")]
    public async Task<ActionResult<KanbanBoardDto>> GetBoard(int id)
    {
        // UpdateBoard, CreateColumn and CreateCard also call this method to return freshly saved
        // state, so the shape built here is what those endpoints answer with too.
        var board = await _context.KanbanBoards
            .FirstOrDefaultAsync(b => b.Id == id);

        // A missing board yields 404 here, and so also from any caller that returns this method's
        // result, such as CreateColumn.
        if (board == null)
        {
            return NotFound();
        }
        
        // Fetch columns for this board
        var columns = await _context.KanbanColumns
            .Where(c => c.BoardId == board.Id)
            .OrderBy(c => c.Position)
            .ToListAsync();
        
        var columnDtos = new List<KanbanColumnDto>();
        
        // Process each column
        foreach (var column in columns)
        {
            // Fetch cards for this column
            var cards = await _context.KanbanCards
                .Where(c => c.ColumnId == column.Id)
                .OrderBy(card => card.Position)
                .ToListAsync();
                
            var cardDtos = new List<KanbanCardDto>();
            
            // Process each card
            foreach (var card in cards)
            {
                var cardTags = await _tagService.GetTagsForCardAsync(card.Tags ?? "");
                
                cardDtos.Add(new KanbanCardDto
                {
                    Id = card.Id,
                    Description = card.Description,
                    ColumnId = card.ColumnId,
                    Position = card.Position,
                    Color = card.Color,
                    Tags = card.Tags,
                    ChatId = card.ChatId,
                    CardTags = cardTags,
                    CreatedAt = card.CreatedAt,
                    UpdatedAt = card.UpdatedAt
                });
            }
            
            // Add column with its cards
            columnDtos.Add(new KanbanColumnDto
            {
                Id = column.Id,
                Name = column.Name,
                Description = column.Description,
                BoardId = column.BoardId,
                Position = column.Position,
                CreatedAt = column.CreatedAt,
                UpdatedAt = column.UpdatedAt,
                Cards = cardDtos
            });
        }
        
        // ActionResult<T> wraps the plain DTO into a 200 response.
        return new KanbanBoardDto
        {
            Id = board.Id,
            Name = board.Name,
            Description = board.Description,
            Position = board.Position,
            CreatedAt = board.CreatedAt,
            UpdatedAt = board.UpdatedAt,
            Columns = columnDtos
        };
    }

    // POST: api/kanban/boards
    [HttpPost("boards")]
    public async Task<ActionResult<KanbanBoardDto>> CreateBoard([FromBody] CreateBoardRequest request)
    {
        // Get the highest position to add the new board at the end
        var maxPosition = await _context.KanbanBoards
            .MaxAsync(b => (int?)b.Position) ?? 0;

        // Casting Position to int? makes MaxAsync return null on an empty table, and ?? turns that
        // into 0, so the first board gets Position 1. With existing positions 1, 2 and 5 the next
        // board gets 6; gaps left by deletes or reorders are kept, not refilled.
        var board = new KanbanBoard
        {
            Name = request.Name,
            Description = request.Description,
            Position = maxPosition + 1
        };

        _context.Add(board);
        // The board's Id is read only after this save, both for the DTO and for the route value of
        // the Location header.
        await _context.SaveChangesAsync();

        var boardDto = new KanbanBoardDto
        {
            Id = board.Id,
            Name = board.Name,
            Description = board.Description,
            Position = board.Position,
            CreatedAt = board.CreatedAt,
            UpdatedAt = board.UpdatedAt,
            Columns = new List<KanbanColumnDto>()
        };

        // Responds 201 with a Location pointing at GetBoard for the new id; a new board has no
        // columns yet, so Columns is an empty list instead of a query.
        return CreatedAtAction(nameof(GetBoard), new { id = board.Id }, boardDto);
    }

    // PUT: api/kanban/boards/{id}
    [HttpPut("boards/{id}")]
    public async Task<ActionResult<KanbanBoardDto>> UpdateBoard(int id, [FromBody] UpdateBoardRequest request)
    {
        // Only Name, Description and UpdatedAt change here; Position is changed only through
        // ReorderBoards.
        var board = await _context.FindAsync<KanbanBoard>(id);
        if (board == null)
        {
            return NotFound();
        }

        board.Name = request.Name;
        board.Description = request.Description;
        board.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        // Return the updated board
        return await GetBoard(id);
    }

    // DELETE: api/kanban/boards/{id}
    [HttpDelete("boards/{id}")]
    public async Task<IActionResult> DeleteBoard(int id)
    {
        // Looks the board up by primary key; a missing id yields 404 and nothing is removed.
        var board = await _context.FindAsync<KanbanBoard>(id);
        if (board == null)
        {
            return NotFound();
        }

        _context.Remove(board);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // POST: api/kanban/boards/{boardId}/columns
    [HttpPost("boards/{boardId}/columns")]
    public async Task<ActionResult<KanbanBoardDto>> CreateColumn(int boardId, [FromBody] CreateColumnRequest request)
    {
        // The board must exist before a column is added to it; a missing board yields 404 before
        // any position query runs.
        var board = await _context.FindAsync<KanbanBoard>(boardId);
        if (board == null)
        {
            return NotFound();
        }

        // Get the highest position to add the new column at the end of the board
        var maxPosition = await _context.KanbanColumns
            .Where(c => c.BoardId == boardId)
            .MaxAsync(c => (int?)c.Position) ?? 0;

        // Position is computed within this board only, so each board numbers its columns from 1:
        // an empty board gives null from MaxAsync, then 0, then Position 1.
        var column = new KanbanColumn
        {
            Name = request.Name,
            Description = request.Description,
            BoardId = boardId,
            Position = maxPosition + 1
        };

        _context.Add(column);
        await _context.SaveChangesAsync();

        // Return the updated board with the new column
        return await GetBoard(boardId);
    }

    // PUT: api/kanban/columns/{id}
    [HttpPut("columns/{id}")]
    public async Task<IActionResult> UpdateColumn(int id, [FromBody] UpdateColumnRequest request)
    {
        // Only the name and description of a column can be changed; this endpoint cannot move it
        // to another board or change its Position, and it answers 204 with no body.
        var column = await _context.FindAsync<KanbanColumn>(id);
        if (column == null)
        {
            return NotFound();
        }

        column.Name = request.Name;
        column.Description = request.Description;
        column.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        return NoContent();
    }

    // DELETE: api/kanban/columns/{id}
    [HttpDelete("columns/{id}")]
    public async Task<IActionResult> DeleteColumn(int id)
    {
        var column = await _context.FindAsync<KanbanColumn>(id);
        if (column == null)
        {
            return NotFound();
        }

        _context.Remove(column);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // PUT: api/kanban/boards/{boardId}/columns/reorder
    [HttpPut("boards/{boardId}/columns/reorder")]
    public async Task<IActionResult> ReorderColumns(int boardId, [FromBody] List<ColumnPositionUpdate> columnPositions)
    {
        // The query below checks the board id, so an id that belongs to another board is not
        // returned and is caught by the count check.
        var board = await _context.FindAsync<KanbanBoard>(boardId);
        if (board == null)
        {
            return NotFound();
        }

        // Get all columns for this board
        var columnIds = columnPositions.Select(cp => cp.Id).ToList();
        var columns = await _context.KanbanColumns
            .Where(c => columnIds.Contains(c.Id) && c.BoardId == boardId)
            .ToListAsync();

        // Comparing counts rejects unknown ids, ids from other boards and repeated ids: a request
        // listing column 3 twice gives two ids but only one row, so it fails with 400. Columns of
        // this board that are left out of the request keep their current positions.
        if (columns.Count != columnIds.Count)
        {
            return BadRequest(Extensions.Translate("Some columns do not exist or do not belong to this board", null, null));
        }

        // Update positions
        foreach (var positionUpdate in columnPositions)
        {
            // First always finds a match because the count check proved every requested id is in
            // the loaded list; positions are written as sent, with no check for gaps or clashes.
            var column = columns.First(c => c.Id == positionUpdate.Id);
            column.Position = positionUpdate.Position;
            column.UpdatedAt = DateTime.UtcNow;
        }

        // All position changes are written in this single save after the loop.
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // PUT: api/kanban/boards/reorder
    [HttpPut("boards/reorder")]
    public async Task<IActionResult> ReorderBoards([FromBody] List<BoardPositionUpdate> boardPositions)
    {
        // A null body becomes an empty id list; then both counts are 0, the check passes, nothing
        // changes and the endpoint still answers 204.
        var boardIds = boardPositions?.Select(bp => bp.Id).ToList() ?? new List<int>();
        
        var boards = await _context.KanbanBoards
            .Where(b => boardIds.Contains(b.Id))
            .ToListAsync();

        // Same count rule as ReorderColumns, but boards have no parent, so any existing board id
        // is accepted and a repeated id fails the check.
        if (boards.Count != boardIds.Count)
        {
            return BadRequest(Extensions.Translate("Some boards do not exist", null, null));
        }

        // Update positions
        if (boardPositions != null)
        {
            foreach (var positionUpdate in boardPositions)
            {
                var board = boards.FirstOrDefault(b => b.Id == positionUpdate.Id);
                if (board != null)
                {
                    board.Position = positionUpdate.Position;
                    board.UpdatedAt = DateTime.UtcNow;
                }
            }
        }

        await _context.SaveChangesAsync();

        return NoContent();
    }

    // POST: api/kanban/columns/{columnId}/cards
    [HttpPost("columns/{columnId}/cards")]
    public async Task<ActionResult<KanbanBoardDto>> CreateCard(int columnId, [FromBody] CreateCardRequest request)
    {
        // The column supplies BoardId for the response and Name for the broadcast, so it is loaded
        // before the card is created.
        var column = await _context.FindAsync<KanbanColumn>(columnId);
        if (column == null)
        {
            return NotFound();
        }

        // Get the highest position to add the new card at the end of the column
        var maxPosition = await _context.KanbanCards
            .Where(c => c.ColumnId == columnId)
            .MaxAsync(c => (int?)c.Position) ?? 0;

        // Empty strings from the request are stored as null, so a new card never holds an empty
        // Description, Color or Tags, and ChatId is not set here. Position follows the
        // max-plus-one rule within this column, so the first card in a column gets 1.
        var card = new KanbanCard
        {
            Description = string.IsNullOrEmpty(request.Description) ? null : request.Description,
            Color = string.IsNullOrEmpty(request.Color) ? null : request.Color,
            Tags = string.IsNullOrEmpty(request.Tags) ? null : request.Tags,
            ColumnId = columnId,
            Position = maxPosition + 1
        };

        _context.Add(card);
        // The save has to finish before the broadcast starts, so that card.Id carries its assigned
        // value.
        await _context.SaveChangesAsync();

        // Broadcast card created event
        _ = Task.Run(async () =>
        {
            // Because it runs in Task.Run with a catch-all, the response does not wait for the
            // broadcast, and a failing broadcast cannot turn an already saved card into an error
            // response.
            try
            {
                await _eventBroadcastService.BroadcastKanbanCardCreatedAsync(
                    card.Id,
                    columnId,
                    column.Name,
                    column.BoardId);
            }
            catch
            {
                // Ignore broadcast errors
            }
        });

        // Return the updated board with the new card
        return await GetBoard(column.BoardId);
    }

    // PUT: api/kanban/cards/{id}
    [HttpPut("cards/{id}")]
    public async Task<IActionResult> UpdateCard(int id, [FromBody] UpdateCardRequest request)
    {
        var card = await _context.FindAsync<KanbanCard>(id);
        if (card == null)
        {
            return NotFound();
        }

        // The chat link is recorded before the edit, so the broadcast below fires only when ChatId
        // differs after the save. The three text fields follow the same empty-to-null rule as
        // CreateCard.
        var oldChatId = card.ChatId;
        card.Description = string.IsNullOrEmpty(request.Description) ? null : request.Description;
        card.Color = string.IsNullOrEmpty(request.Color) ? null : request.Color;
        card.Tags = string.IsNullOrEmpty(request.Tags) ? null : request.Tags;
        card.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        // Broadcast if ChatId changed (card was linked/unlinked to chat)
        if (oldChatId != card.ChatId)
        {
            // The column is looked up only when a broadcast is due; if it cannot be found the
            // event is skipped, and the saved update still stands.
            var column = await _context.FindAsync<KanbanColumn>(card.ColumnId);
            if (column != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _eventBroadcastService.BroadcastKanbanCardUpdatedAsync(
                            id,
                            card.ColumnId,
                            column.Name,
                            column.BoardId,
                            card.ChatId);
                    }
                    catch
                    {
                        // Ignore broadcast errors
                    }
                });
            }
        }

        // Answers 204 whether or not a broadcast was started.
        return NoContent();
    }

    // DELETE: api/kanban/cards/{id}
    [HttpDelete("cards/{id}")]
    public async Task<IActionResult> DeleteCard(int id)
    {
        // Only this card is removed; the remaining cards in its column keep their positions, which
        // leaves a gap.
        var card = await _context.FindAsync<KanbanCard>(id);
        if (card == null)
        {
            return NotFound();
        }

        _context.Remove(card);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // PUT: api/kanban/cards/{id}/move
    [HttpPut("cards/{id}/move")]
    public async Task<IActionResult> MoveCard(int id, [FromBody] MoveCardRequest request)
    {
        var card = await _context.FindAsync<KanbanCard>(id);
        if (card == null)
        {
            return NotFound();
        }

        // The old column id is kept because card.ColumnId is overwritten below, and the event
        // needs both sides of the move.
        var oldColumnId = card.ColumnId;
        
        // Get columns for event broadcasting
        var oldColumn = await _context.FindAsync<KanbanColumn>(oldColumnId);
        var newColumn = await _context.FindAsync<KanbanColumn>(request.ColumnId);
        
        // Both columns must exist, so a move into a missing column answers 404 with nothing
        // changed. A move within the same column is allowed and only updates Position.
        if (oldColumn == null || newColumn == null)
        {
            return NotFound();
        }
        
        // Only this card changes: cards in either column that are already at or after
        // request.Position keep their values, so two cards can share a Position until a reorder
        // call rewrites them.
        card.ColumnId = request.ColumnId;
        card.Position = request.Position;
        card.UpdatedAt = DateTime.UtcNow;


        await _context.SaveChangesAsync();

        // Broadcast card moved event if column changed
        if (oldColumnId != request.ColumnId)
        {
            // A reorder inside one column sends no event; a move from column 2 to column 5 sends
            // one that carries both column names and the new column's board id.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _eventBroadcastService.BroadcastKanbanCardMovedAsync(
                        id,
                        oldColumnId,
                        oldColumn.Name,
                        request.ColumnId,
                        newColumn.Name,
                        newColumn.BoardId);
                }
                catch
                {
                    // Ignore broadcast errors
                }
            });
        }

        return NoContent();
    }

    // PUT: api/kanban/columns/{columnId}/cards/reorder
    [HttpPut("columns/{columnId}/cards/reorder")]
    public async Task<IActionResult> ReorderCardsInColumn(int columnId, [FromBody] List<CardPositionUpdate> cardPositions)
    {
        // This lookup, with its fetched Cards, serves only as the existence check; the cards to
        // update come from the separate filtered query below.
        var column = await _context.KanbanColumns
            .Fetch(c => c.Cards)
            .FirstOrDefaultAsync(c => c.Id == columnId);

        if (column == null)
        {
            return NotFound();
        }

        // Get all cards
        var cardIds = cardPositions.Select(cp => cp.Id).ToList();
        var cards = await _context.KanbanCards
            .Where(c => cardIds.Contains(c.Id) && c.ColumnId == columnId)
            .ToListAsync();

        // Rejects ids that are unknown, that belong to another column or that repeat in the
        // request, just as the column reorder does; cards left out of the request keep their
        // positions.
        if (cards.Count != cardIds.Count)
        {
            return BadRequest(Extensions.Translate("Some cards do not exist or do not belong to this column", null, null));
        }

        // Update positions
        foreach (var positionUpdate in cardPositions)
        {
            // First always finds a match here because the count check has passed.
            var card = cards.First(c => c.Id == positionUpdate.Id);
            card.Position = positionUpdate.Position;
            card.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync();

        return NoContent();
    }

    // DELETE: api/kanban/columns/{columnId}/cards
    [HttpDelete("columns/{columnId}/cards")]
    public async Task<IActionResult> DeleteAllCardsFromColumn(int columnId)
    {
        // A missing column yields 404, which lets callers tell it apart from a column that simply
        // has no cards.
        var column = await _context.FindAsync<KanbanColumn>(columnId);
        if (column == null)
        {
            return NotFound();
        }

        // Get all card IDs for this column
        var cardIds = await _context.KanbanCards
            .Where(c => c.ColumnId == columnId)
            .Select(c => c.Id)
            .ToListAsync();

        // An empty column returns 204 at once, without calling SaveChangesAsync.
        if (!cardIds.Any())
        {
            return NoContent(); // No cards to delete
        }

        // Get all cards to delete
        var cards = await _context.KanbanCards
            .Where(c => cardIds.Contains(c.Id))
            .ToListAsync();

        // Delete all cards
        _context.RemoveRange(cards);
        // The cards are loaded as entities from the gathered ids so that RemoveRange can mark each
        // one, and this single save deletes them all; the column itself stays.
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // GET: api/kanban/tags
    [HttpGet("tags")]
    public async Task<ActionResult<List<TagDto>>> GetTags()
    {
        // Returns the shared default tag list, not the tags attached to any card.
        var tags = await _tagService.GetDefaultTagsAsync();
        return tags;
    }

    // POST: api/kanban/tags
    [HttpPost("tags")]
    public async Task<ActionResult<List<TagDto>>> SaveTags([FromBody] TagListDto request)
    {
        // Each tag endpoint changes the defaults through TagService and then reads the whole list
        // back, so the client receives the stored state after its change.
        await _tagService.SaveDefaultTagsAsync(request.Tags);
        var tags = await _tagService.GetDefaultTagsAsync();
        return tags;
    }

    // POST: api/kanban/tags/add
    [HttpPost("tags/add")]
    public async Task<ActionResult<List<TagDto>>> AddTag([FromBody] TagDto tag)
    {
        // The new tag goes into the defaults; the response is the full list, not only the added
        // tag.
        await _tagService.AddNewTagToDefaultsAsync(tag);
        var tags = await _tagService.GetDefaultTagsAsync();
        return tags;
    }

    // DELETE: api/kanban/tags/{tagName}
    [HttpDelete("tags/{tagName}")]
    public async Task<ActionResult<List<TagDto>>> DeleteTag(string tagName)
    {
        // The tag is addressed by the name taken from the route segment.
        await _tagService.DeleteTagFromDefaultsAsync(tagName);
        var tags = await _tagService.GetDefaultTagsAsync();
        return tags;
    }

    // POST: api/kanban/tags/reset
    [HttpPost("tags/reset")]
    public async Task<ActionResult<List<TagDto>>> ResetTags()
    {
        await _tagService.ResetTagsToDefaultsAsync();
        var tags = await _tagService.GetDefaultTagsAsync();
        return tags;
    }

    // GET: api/kanban/cards/{cardId}/tags
    [HttpGet("cards/{cardId}/tags")]
    public async Task<ActionResult<List<TagDto>>> GetCardTags(int cardId)
    {
        // Tags are resolved from the card's stored string in the same way the board endpoints fill
        // CardTags; a card with no tags passes an empty string.
        var card = await _context.FindAsync<KanbanCard>(cardId);
        if (card == null)
        {
            return NotFound();
        }

        var tags = await _tagService.GetTagsForCardAsync(card.Tags ?? "");
        return tags;
    }

    // POST: api/kanban/process-queue
    [HttpPost("process-queue")]
    public IActionResult TriggerQueueProcessing()
    {
        try
        {
            // KanbanService is resolved from the request's service provider, not through the
            // constructor; if it is not registered, GetRequiredService throws and the catch below
            // answers 500.
            var kanbanService = HttpContext.RequestServices.GetRequiredService<KanbanService>();
            
            // Trigger queue processing in background
            _ = Task.Run(async () =>
            {
                // Small delay to ensure card position is saved
                await Task.Delay(100);
                // The 100 ms delay runs inside the background task, so the 200 response is sent at
                // once. Exceptions thrown by ProcessQueueAsync happen after the response and are
                // not caught by this method's catch block.
                await kanbanService.ProcessQueueAsync();
            });
            
            return Ok(new { message = Extensions.Translate("Queue processing triggered", null, null) });
        }
        catch
        {
            return StatusCode(500, new { message = Extensions.Translate("Failed to trigger queue processing", null, null) });
        }
    }
}
