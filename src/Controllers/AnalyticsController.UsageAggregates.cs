using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Code.Services;
using Code.Models.Analytics;

namespace Code.Controllers
{
	public partial class AnalyticsController : ControllerBase
	{
		/// <summary>
		/// With no query values, the range is the aggregator's full data span. Otherwise the dates
		/// are parsed and any missing ones are defaulted. The result has one entry per calendar
		/// day, including days with no activity.
		/// </summary>
		[HttpGet("heartbeat")]
		public async Task<ActionResult<HeartbeatResponse>> Heartbeat(
			[FromQuery] string? chatId = null,
			[FromQuery] string? startDate = null,
			[FromQuery] string? endDate = null)
		{
			var aggregator = new AnalyticsAggregator();
			
			// Any single value switches to filtered mode. A chatId alone therefore uses the 30-day
			// window ending now, not the full span.
			bool isFiltered = !string.IsNullOrEmpty(chatId) || 
			                  !string.IsNullOrEmpty(startDate) || 
			                  !string.IsNullOrEmpty(endDate);

			DateTime end;
			DateTime start;

			if (!isFiltered)
			{
				var globalRange = aggregator.GetGlobalTimeRange();
				if (globalRange.HasValue)
				{
					end = globalRange.Value.end;
					start = globalRange.Value.start;
				}
				else
				{
					// No data, return empty
					return new HeartbeatResponse 
					{ 
						Range = new HeartbeatRange { StartDate = DateTime.UtcNow, EndDate = DateTime.UtcNow },
						Days = new List<HeartbeatDailyData>(),
						Stats = new HeartbeatStats()
					};
				}
			}
			else
			{
				// Parse query dates
				if (!string.IsNullOrEmpty(endDate) && DateTime.TryParse(endDate, out var parsedEnd))
				{
					// Moves to the last tick of the parsed day (23:59:59.9999999) so the whole end
					// day is included. An unparseable endDate silently falls back to now instead
					// of returning 400.
					end = parsedEnd.Date.AddDays(1).AddTicks(-1); // End of day
				}
				else
				{
					end = DateTime.UtcNow;
				}

				if (!string.IsNullOrEmpty(startDate) && DateTime.TryParse(startDate, out var parsedStart))
				{
					start = parsedStart.Date; // Start of day
				}
				else
				{
					// Keeps the end's time of day. Because the loop below starts from start.Date,
					// a 30-day step yields 31 calendar entries. If startDate falls after endDate,
					// the loop emits no days.
					start = end.AddDays(-30);
				}
			}

			var activityData = await aggregator.AggregateByDay(start, end, chatId);
			var errorData = await aggregator.AggregateErrorsByDay(start, end, chatId);

			var days = new List<HeartbeatDailyData>();

			// Generate continuous days
			for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
			{
				// Each day does a linear scan of both result lists, so cost grows with days times
				// rows.
				var dailyActivity = activityData.FirstOrDefault(x => 
					x.Year == d.Year && x.Month == d.Month && x.Day == d.Day);
				
				var dailyErrors = errorData.FirstOrDefault(x => 
					x.Date.Year == d.Year && x.Date.Month == d.Month && x.Date.Day == d.Day);

				// A day with no matching row contributes zeros and ends up with HasActivity false.
				var msgs = dailyActivity?.Messages ?? 0;
				var tools = dailyActivity?.Tools ?? 0;
				var totalOutputTokens = dailyActivity?.OutputTokens ?? 0;
				var errors = dailyErrors?.ErrorCount ?? 0;
				
				days.Add(new HeartbeatDailyData
				{
					Date = d,
					Messages = msgs,
					Tools = tools,
					OutputTokens = totalOutputTokens,
					Errors = errors,
					HasActivity = msgs > 0 || tools > 0 || totalOutputTokens > 0 || errors > 0
				});
			}

			var totalActiveDays = days.Count(x => x.HasActivity);
			
			return new HeartbeatResponse
			{
				Range = new HeartbeatRange
				{
					// Strip time for range object to be clean dates
					StartDate = start.Date, 
					EndDate = end.Date
				},
				Days = days,
				Stats = new HeartbeatStats
				{
					ActiveDaysWithAgentActivity = totalActiveDays
				}
			};
		}

		/// <summary>
		/// NonAction takes precedence over HttpGet, so this method is not reachable as an endpoint.
		/// </summary>
		[NonAction] // "activity" is built from src/Controllers/AnalyticsController.cs
		[HttpGet("activity")]
		public async Task<ActionResult<List<ActivityDataPoint>>> Activity(
			[FromQuery] string startDate,
			[FromQuery] string endDate)
		{
			// Parse YYYY-MM-DD strings as UTC dates
			if (!DateTime.TryParse(startDate, out var start) || !DateTime.TryParse(endDate, out var end))
			{
				// DateTime.TryParse follows the current culture, so it can also accept formats
				// other than the one named in the message.
				return BadRequest("Invalid date format. Use YYYY-MM-DD.");
			}

			// Enforce UTC Midnight boundaries
			var startUtc = DateTime.SpecifyKind(start.Date, DateTimeKind.Utc);
			// Inclusive of end date
			var endUtc = DateTime.SpecifyKind(end.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc);

			// Enforce maximum 365-day range
			if ((endUtc - startUtc).TotalDays > 365)
			{
				// endUtc is the last tick of the end day, so the span equals the whole-day
				// difference plus almost one day. Dates 364 days apart give 364.99... and pass;
				// dates 365 apart give 365.99... and fail. At most 365 calendar days are allowed.
				return BadRequest("Maximum range is 365 days.");
			}

			var aggregator = new AnalyticsAggregator();
			var dailyData = await aggregator.AggregateByDay(startUtc, endUtc);

			var chatMeta = await aggregator.GetChatMeta(startUtc, endUtc);
			// ToDictionary throws on a repeated key, so GetChatMeta must return at most one row
			// per day.
			var chatLookup = chatMeta.ToDictionary(c => (c.Year, c.Month, c.Day));

			// Only days present in dailyData are emitted. A day that has chat meta but no activity
			// row is dropped, and Chats is 0 when meta is missing.
			var allData = dailyData.Select(item => new ActivityDataPoint
			{
				Date = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc).ToString("yyyy-MM-dd"),
				Messages = item.Messages,
				Tools = item.Tools,
				Cost = item.Cost,
				InputTokens = item.InputTokens,
				OutputTokens = item.OutputTokens,
				CacheTokens = item.CacheTokens,
				Chats = chatLookup.GetValueOrDefault((item.Year, item.Month, item.Day))?.Count ?? 0
			}).ToList();

			return Ok(allData);
		}

		[HttpGet("tokens-per-hour")]
		public async Task<ActionResult<HourlyTokenResponse>> TokensPerHour()
		{
			var aggregator = new AnalyticsAggregator();
			var data = await aggregator.AggregateByHour();

			// Determine hour-of-day typical usage
			var totalAllTime = await new AnalyticsAggregator().GetAllTimeTotals();
			var hourOfDayData = new List<HourOfDayTokenData>();
			for (int i = 0; i < 24; i++)
			{
				// Buckets by hour of day across all dates. Percentage is measured against a
				// separate all-time total: 250 tokens in hour 9 out of 1000 gives 25. A zero total
				// yields 0 instead of dividing by zero.
				var tokens = data.Where(d => d.Hour.Hour == i).Sum(d => d.TotalTokens);
				hourOfDayData.Add(new HourOfDayTokenData
				{
					Hour = i,
					TotalTokens = tokens,
					Percentage = totalAllTime.TotalTokens > 0 ? tokens / (double)totalAllTime.TotalTokens * 100 : 0
				});
			}

			return Ok(new HourlyTokenResponse 
			{ 
				Data = data, 
				HourOfDayTypicalUsage = hourOfDayData 
			});
		}

		[HttpGet("tokens-per-day")]
		public async Task<ActionResult<DailyTokenResponse>> TokensPerDay([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
		{
			var aggregator = new AnalyticsAggregator();
			// Missing bounds default to the last 30 days up to now. Supplied bounds are passed on
			// unchanged, with no rounding to day edges.
			var start = startDate ?? DateTime.UtcNow.AddDays(-30);
			var end = endDate ?? DateTime.UtcNow;

			var data = await aggregator.AggregateByDay(start, end);
			return Ok(new DailyTokenResponse { Data = data });
		}

		[NonAction] // "messages-per-hour" is built from src/Controllers/AnalyticsController.TokenConsumption.cs
		[HttpGet("messages-per-hour")]
		public async Task<ActionResult<HourlyMessageResponse>> MessagesPerHour()
		{
			var aggregator = new AnalyticsAggregator();
			var data = await aggregator.AggregateMessagesByHour();

			var totalAllTime = await new AnalyticsAggregator().GetAllTimeTotals();
			var hourOfDayData = new List<HourOfDayMessageData>();
			for (int i = 0; i < 24; i++)
			{
				var messages = data.Where(d => d.Hour.Hour == i).Sum(d => d.TotalMessages);
				hourOfDayData.Add(new HourOfDayMessageData
				{
					Hour = i,
					TotalMessages = messages,
					Percentage = totalAllTime.TotalMessages > 0 ? messages / (double)totalAllTime.TotalMessages * 100 : 0
				});
			}

			return Ok(new HourlyMessageResponse 
			{ 
				Data = data, 
				HourOfDayTypicalUsage = hourOfDayData 
			});
		}

		[HttpGet("messages-per-day")]
		public async Task<ActionResult<DailyMessageResponse>> MessagesPerDay([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
		{
			var aggregator = new AnalyticsAggregator();
			var start = startDate ?? DateTime.UtcNow.AddDays(-30);
			var end = endDate ?? DateTime.UtcNow;

			var data = await aggregator.AggregateMessagesByDay(start, end);
			return Ok(new DailyMessageResponse { Data = data });
		}

		[HttpGet("summary")]
		public async Task<ActionResult<SummaryStatsResponse>> Summary()
		{
			var aggregator = new AnalyticsAggregator();
			var stats = await aggregator.GetSummaryStats();
			return Ok(stats);
		}

		[HttpGet("models")]
		public async Task<ActionResult<List<ModelStats>>> Models()
		{
			var aggregator = new AnalyticsAggregator();
			var models = await aggregator.GetModelStats();
			return Ok(models);
		}

		[HttpGet("chats")]
		public async Task<IActionResult> Chats()
		{
			return Ok(Services.Agent.AgentService.Instance.GetHistoricResults());
		}

		[HttpGet("usage")]
		public async Task<ActionResult<TotalUsageResponse>> Usage(
			[FromQuery] string? granularity,
			[FromQuery] string? range)
		{
			// Both values are required. An unknown granularity is treated as daily, and an unknown
			// range falls back to 30 days.
			if (string.IsNullOrEmpty(granularity) || string.IsNullOrEmpty(range))
			{
				return BadRequest("Missing granularity or range parameters");
			}

			var aggregator = new AnalyticsAggregator();
			var now = DateTime.UtcNow;
			// Truncated to the hour. At 14:37, "24h" starts at 15:00 the previous day, which gives
			// 24 hourly buckets including the current partial hour. "7d" starts at 14:00 six days
			// earlier, so the first daily bucket is partial.
			var currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);

			string g = granularity.ToLowerInvariant();
			string r = range.ToLowerInvariant();
			
			// hourly has implied 24h range
			if (g == "hourly")
			{
				// Hourly granularity always uses a 24-hour window, whatever range was sent.
				r = "24h";
			}

			DateTime start;
			DateTime end = now;

			switch (r)
			{
				case "24h": start = currentHour.AddHours(-23); break;
				case "7d": start = currentHour.AddDays(-6); break;
				case "30d": start = currentHour.AddDays(-29); break;
				case "90d": start = currentHour.AddDays(-89); break;
				case "all":
					// "all" takes both ends from the data span. With no data, it uses 30 days
					// before now, not aligned to the hour.
					var globalRange = aggregator.GetGlobalTimeRange();
				if (globalRange.HasValue)
				{
					start = globalRange.Value.start;
					end = globalRange.Value.end;
				}
				else
				{
					start = now.AddDays(-30);
				}
				break;
				default: start = currentHour.AddDays(-29); break;
			}

			List<TotalTokensByGranularityData> data;

			if (g == "hourly")
			{
				var tokensData = await aggregator.AggregateByHour(start, end);
				data = tokensData.Select(item => new TotalTokensByGranularityData
				{
					Hour = new DateTime(item.Hour.Year, item.Hour.Month, item.Hour.Day, item.Hour.Hour, 0, 0, DateTimeKind.Utc),
					TotalTokens = item.TotalOutputTokens,
					TotalOutputTokens = item.TotalOutputTokens,
					TotalProcessingTimeMs = item.TotalProcessingTimeMs,
					MessageCount = item.MessageCount
				}).ToList();
			}
			else // daily
			{
				var tokensData = await aggregator.AggregateByDay(start, end);
				data = tokensData.Select(item => new TotalTokensByGranularityData
				{
					Hour = new DateTime(item.Year, item.Month, item.Day, 0, 0, 0, DateTimeKind.Utc),
					TotalTokens = item.TotalOutputTokens,
					TotalOutputTokens = item.TotalOutputTokens,
					TotalProcessingTimeMs = item.TotalProcessingTimeMs,
					MessageCount = item.MessageCount
				}).ToList();
			}

			return Ok(new TotalUsageResponse { Data = data });
		}

		[HttpGet("tokens-per-hour-day")]
		public async Task<ActionResult<HourlyTokenResponse>> TokensPerHourDay([FromQuery] int day)
		{
			var aggregator = new AnalyticsAggregator();
			var (end, start) = aggregator.GetGlobalTimeRange() ?? (DateTime.UtcNow, DateTime.UtcNow.AddDays(-30));

			var data = await aggregator.AggregateByHour(start, end);
			var totalAllTime = await aggregator.GetAllTimeTotals();
			var hourOfDayData = new List<HourOfDayTokenData>();
			
			for (int i = 0; i < 24; i++)
			{
				// day is compared with DayOfWeek as an integer, where 0 is Sunday and 6 is
				// Saturday. Any other value leaves every hour at zero.
				var tokens = data.Where(d => d.Hour.Hour == i && (int)d.Hour.DayOfWeek == day).Sum(d => d.TotalTokens);
				hourOfDayData.Add(new HourOfDayTokenData
				{
					Hour = i,
					TotalTokens = tokens,
					Percentage = totalAllTime.TotalTokens > 0 ? tokens / (double)totalAllTime.TotalTokens * 100 : 0
				});
			}

			return Ok(new HourlyTokenResponse 
			{ 
				Data = data, 
				HourOfDayTypicalUsage = hourOfDayData 
			});
		}

		[HttpGet("tokens-per-day-day")]
		public async Task<ActionResult<DailyTokenResponse>> TokensPerDayDay([FromQuery] int day)
		{
			var aggregator = new AnalyticsAggregator();
			var (end, start) = aggregator.GetGlobalTimeRange() ?? (DateTime.UtcNow, DateTime.UtcNow.AddDays(-365)); // More days for day-of-week comparison

			var data = await aggregator.AggregateByDay(start, end);
			// DayOfWeek depends only on the date parts, so the unspecified kind of this DateTime
			// does not change the match.
			var filteredData = data.Where(d => (int)new DateTime(d.Year, d.Month, d.Day).DayOfWeek == day).ToList();
			
			return Ok(new DailyTokenResponse { Data = filteredData });
		}

		[HttpGet("messages-per-day-week")]
		public async Task<ActionResult<List<DayOfWeekTokenData>>> MessagesPerDayWeek()
		{
			var aggregator = new AnalyticsAggregator();
			var result = await aggregator.GetDayOfWeekTokenStats();
			return Ok(result);
		}

		[HttpGet("hourly-usage")]
		public async Task<ActionResult<HourlyUsageResponse>> HourlyUsage(
			[FromQuery] string? startDate,
			[FromQuery] string? endDate)
		{
			DateTime start;
			DateTime end;

			if (string.IsNullOrEmpty(startDate) || string.IsNullOrEmpty(endDate))
			{
				// If either date is missing or empty, both are ignored and the range from token
				// data is used instead.
				var (maxTime, minTime) = new AnalyticsAggregator().GetGlobalTimeRangeFromTokens() ?? 
				                       (DateTime.UtcNow, DateTime.UtcNow.AddDays(-30));
				end = maxTime;
				start = minTime;
			}
			else
			{
				if (!DateTime.TryParse(startDate, out var parsedStart) || !DateTime.TryParse(endDate, out var parsedEnd))
				{
					return BadRequest("Invalid date format. Use YYYY-MM-DD.");
				}
				start = DateTime.SpecifyKind(parsedStart.Date, DateTimeKind.Utc);
				// The end becomes the last tick of the end day so that day is fully included.
				end = DateTime.SpecifyKind(parsedEnd.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc);
			}

			var aggregator = new AnalyticsAggregator();
			// The day-of-week stats are awaited after the hourly aggregation, in sequence on the
			// same aggregator.
			var (tokenData, hourOfDay) = await aggregator.AggregateHourlyData(start, end);

			return Ok(new HourlyUsageResponse
			{
				TokenData = tokenData,
				HourOfDayTypicalUsage = hourOfDay,
				DayOfWeekData = await aggregator.GetDayOfWeekTokenStats(start, end)
			});
		}

		[HttpGet("messages-per-hour-hour")]
		public async Task<ActionResult<HourlyMessageResponse>> MessagesPerHourHour([FromQuery] int hour)
		{
			var aggregator = new AnalyticsAggregator();
			var (end, start) = aggregator.GetGlobalTimeRange() ?? (DateTime.UtcNow, DateTime.UtcNow.AddDays(-30));

			var data = await aggregator.AggregateMessagesByHour(start, end);
			var totalAllTime = await aggregator.GetAllTimeTotals();
			var hourOfDayData = new List<HourOfDayMessageData>();
			
			for (int i = 0; i < 24; i++)
			{
				var messages = data.Where(d => d.Hour.Hour == i && ((int)d.Hour.DayOfWeek == hour)).Sum(d => d.TotalMessages);
				hourOfDayData.Add(new HourOfDayMessageData
				{
					Hour = i,
					TotalMessages = messages,
					Percentage = totalAllTime.TotalMessages > 0 ? messages / (double)totalAllTime.TotalMessages * 100 : 0
				});
			}

			return Ok(new HourlyMessageResponse 
			{ 
				Data = data, 
				HourOfDayTypicalUsage = hourOfDayData 
			});
		}

		[HttpGet("messages-per-day-day")]
		public async Task<ActionResult<DailyMessageResponse>> MessagesPerDayDay([FromQuery] int day)
		{
			var aggregator = new AnalyticsAggregator();
			var (end, start) = aggregator.GetGlobalTimeRange() ?? (DateTime.UtcNow, DateTime.UtcNow.AddDays(-365));

			var data = await aggregator.AggregateMessagesByDay(start, end);
			var filteredData = data.Where(d => (int)new DateTime(d.Year, d.Month, d.Day).DayOfWeek == day).ToList();
			
			return Ok(new DailyMessageResponse { Data = filteredData });
		}

		[HttpGet("messages-per-day-week-message")]
		public async Task<ActionResult<List<DayOfWeekMessageData>>> MessagesPerDayWeekMessage()
		{
			var aggregator = new AnalyticsAggregator();
			var result = await aggregator.GetDayOfWeekMessageStats();
			return Ok(result);
		}
	}
}
