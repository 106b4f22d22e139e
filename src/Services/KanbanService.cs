using Code.Data;
using Code.Services.ClaudeCode;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using Code.Data.NHibernate;

namespace Code.Services;

/// <summary>
/// Moves cards from Queue to Sent to Finished. It polls every 30 seconds starting immediately, and
/// also runs the queue when Claude Code goes idle.
/// </summary>
public class KanbanService : IDisposable
{
	private readonly ChatService _chatService;
	private readonly ClaudeCodeInstanceManager _claudeInstanceManager;
	private readonly Timer _monitoringTimer;
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly TimeSpan _monitoringInterval = TimeSpan.FromSeconds(30);

	public KanbanService(ClaudeCodeInstanceManager claudeInstanceManager, ChatService chatService, IServiceScopeFactory scopeFactory)
	{
		_claudeInstanceManager = claudeInstanceManager;
		_chatService = chatService;
		_scopeFactory = scopeFactory;
		
		// Subscribe to Claude Code idle events
		_claudeInstanceManager.OnClaudeCodeIdle += OnClaudeCodeIdle;

		// Start monitoring timer
		_monitoringTimer = new Timer(MonitorKanbanBoards, null, TimeSpan.Zero, _monitoringInterval);
	}

	public void Dispose()
	{
		if (_claudeInstanceManager != null)
		{
			_claudeInstanceManager.OnClaudeCodeIdle -= OnClaudeCodeIdle;
		}
		_monitoringTimer?.Dispose();
	}

	private (CodeDbContext context, IServiceScope scope) CreateContext()
	{
		var scope = _scopeFactory.CreateScope();
		var context = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
		return (context, scope);
	}

	/// <summary>
	/// The timer callback is async void, so all exceptions are caught here to keep them off the
	/// timer thread.
	/// </summary>
	private async void MonitorKanbanBoards(object? state)
	{
		try
		{
			// First, process Queue column - send first card if Claude Code is idle
			await ProcessQueueColumn();

			// Then handle Sent column - move finished cards to Finished column
			await ProcessSentColumn();
		}
		catch
		{
			// Errors are ignored silently to avoid spamming the console
		}
	}

	/// <summary>
	/// Public method to process the queue immediately
	/// </summary>
	public async Task ProcessQueueAsync()
	{
		await ProcessQueueColumn();
	}

	private async Task ProcessQueueColumn()
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// Check if Claude Code is available
			if (_claudeInstanceManager.GetActiveInstanceCount() > 0)
			{
				// Claude Code is busy, don't send new cards
				return;
			}

			// Find Queue column with cards
			KanbanColumn? queueColumn = await context.KanbanColumns
				.Fetch(c => c.Cards)
				.Fetch(c => c.Board)
				.FirstOrDefaultAsync(c => c.Name == "Queue");

			if (queueColumn == null || !queueColumn.Cards.Any())
			{
				return;
			}

			// Get first card (lowest position)
			KanbanCard? firstCard = await context.KanbanCards
				.Where(card => card.ColumnId == queueColumn.Id && !card.ChatId.HasValue)
				.OrderBy(card => card.Position)
				.FirstOrDefaultAsync();

			if (firstCard == null)
			{
				return;
			}

			// Check if card already has a chat
			if (firstCard.ChatId.HasValue)
			{
				// Card already processed, skip it
				return;
			}

			// Create a new chat for this card
			var chat = new Chat
			{
				Title = firstCard.Description.Length > 100 ? firstCard.Description.Substring(0, 97) + "..." : firstCard.Description,
				SessionId = null, // New chat, no session yet
				CreatedAt = DateTime.UtcNow,
				UpdatedAt = DateTime.UtcNow
			};
			int chatId = _chatService.CreateChat(chat);

			// Add user input message
			var userMessage = new ChatMessage
			{
				Role = "user",
				MessageType = "userInput",
				Content = new UserInputMessageContent { Text = firstCard.Description },
				CreatedAt = DateTime.UtcNow,
				ProcessingTimeMs = 0
			};
			_chatService.AddMessageToChat(userMessage, chatId);

			// Link card to chat
			firstCard.ChatId = chatId;
			firstCard.UpdatedAt = DateTime.UtcNow;
			// ChatId is saved before the move, so the card stays excluded from the queue even if
			// the move below fails.
			await context.SaveChangesAsync();

			// Move card to Sent column
			KanbanColumn? sentColumn = await context.KanbanColumns
				.FirstOrDefaultAsync(c => c.BoardId == queueColumn.BoardId && c.Name == "Sent");

			if (sentColumn == null)
			{
				// Create Sent column if it doesn't exist
				int maxPosition = await context.KanbanColumns
					.Where(c => c.BoardId == queueColumn.BoardId)
					.MaxAsync(c => (int?)c.Position) ?? 0;
				// Created at the end of the board. A highest column position of 3 gives 4; a board
				// with no columns gives 1.
				sentColumn = new KanbanColumn
				{
					Name = "Sent",
					Description = "Cards sent to Claude Code",
					BoardId = queueColumn.BoardId,
					Position = maxPosition + 1,
					CreatedAt = DateTime.UtcNow,
					UpdatedAt = DateTime.UtcNow
				};
				context.Add(sentColumn);
				await context.SaveChangesAsync();
			}

			// Move card to Sent column
			int nextPosition = await context.KanbanCards
				.Where(c => c.ColumnId == sentColumn.Id)
				.MaxAsync(c => (int?)c.Position) ?? 0;

			firstCard.ColumnId = sentColumn.Id;
			firstCard.Position = nextPosition + 1;
			firstCard.UpdatedAt = DateTime.UtcNow;
			await context.SaveChangesAsync();

			// Send message to Claude Code
			_ = Task.Run(async () =>
			{
				try
				{
					await _claudeInstanceManager.SendMessageAsync(
						chatId,
						firstCard.Description);
				}
				catch
				{
				}
			});
		}
	}

	private async Task ProcessSentColumn()
	{
		var (context, scope) = CreateContext();
		using (scope)
		{
			// Find all Sent columns
			List<KanbanColumn> sentColumns = await context.KanbanColumns
				.Fetch(c => c.Cards)
				.Fetch(c => c.Board)
				.Where(c => c.Name == "Sent")
				.ToListAsync();

			foreach (KanbanColumn sentColumn in sentColumns)
			{
				// Get all cards in Sent column that have chats
				List<KanbanCard> cardsWithChats = sentColumn.Cards
					.Where(c => c.ChatId.HasValue)
					.ToList();

				foreach (KanbanCard card in cardsWithChats)
				{
					if (!card.ChatId.HasValue)
					{
						continue;
					}

					// Check if Claude Code has finished processing this chat
					// If chat is not in active processing list, it's finished
					if (!_claudeInstanceManager.HasInstance(card.ChatId.Value) &&
					    !_claudeInstanceManager.IsProcessing(card.ChatId.Value))
					{
						// Chat processing is finished, move card to Finished column
						KanbanColumn? finishedColumn = await context.KanbanColumns
							.FirstOrDefaultAsync(c => c.BoardId == sentColumn.BoardId && c.Name == "Finished");

						if (finishedColumn == null)
						{
							// Create Finished column if it doesn't exist
							int maxPosition = await context.KanbanColumns
								.Where(c => c.BoardId == sentColumn.BoardId)
								.MaxAsync(c => (int?)c.Position) ?? 0;
							finishedColumn = new KanbanColumn
							{
								Name = "Finished",
								Description = "Finished cards",
								BoardId = sentColumn.BoardId,
								Position = maxPosition + 1,
								CreatedAt = DateTime.UtcNow,
								UpdatedAt = DateTime.UtcNow
							};
							context.Add(finishedColumn);
							await context.SaveChangesAsync();
						}

						// Move card to Finished column
						int nextPosition = await context.KanbanCards
							.Where(c => c.ColumnId == finishedColumn.Id)
							.MaxAsync(c => (int?)c.Position) ?? 0;

						card.ColumnId = finishedColumn.Id;
						card.Position = nextPosition + 1;
						card.UpdatedAt = DateTime.UtcNow;
						await context.SaveChangesAsync();
					}
				}
			}
		}
	}

	/// <summary>
	/// Check if Claude Code is idle (no active instances)
	/// </summary>
	public Task<bool> IsClaudeCodeIdleAsync()
	{
		return Task.FromResult(_claudeInstanceManager.GetActiveInstanceCount() == 0);
	}

	/// <summary>
	/// Event handler called when Claude Code becomes idle
	/// </summary>
	private void OnClaudeCodeIdle()
	{
		// Process queue immediately when Claude Code becomes idle
		_ = Task.Run(async () =>
		{
			try
			{
				// Small delay to ensure state is fully updated
				await Task.Delay(100);
				await ProcessQueueAsync();
			}
			catch
			{
				// Errors are ignored silently
			}
		});
	}
}
