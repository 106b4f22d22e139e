/*
 * Reports chat activity for a time window as one entry per calendar day, even though the type and
 * route speak of hours. Chats are filtered by last update time, totalled per day in the database,
 * and turned into result rows. Days with no chats are then filled in with zero rows, so the list
 * is continuous.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Code.Data;
using Code.Models.Analytics;
using Code.Repositories;
using Code.Services.Clickhouse;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Linq;

namespace Code.Controllers;

public partial class AnalyticsController : ControllerBase
{
    [HttpGet("hourly/tokens")]
    public async Task<ActionResult<List<HourlyTokenData>>> GetHourlyTokens(DateTime start, DateTime end)
    {
        // The window includes start but not end. Grouping uses the date parts of UpdatedAt, so
        // each row covers a whole day. A sum whose values are all null becomes 0.
        var rawData = await _context.Chats
            .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
            .GroupBy(c => new { c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                g.Key.Day,
                TotalOutputTokens = g.Sum(c => c.TotalOutputTokens) ?? 0,
                TotalProcessingTimeMs = g.Sum(c => c.TotalProcessingTimeMs) ?? 0,
                MessageCount = g.Count()
            })
            .OrderBy(g => g.Year)
            .ThenBy(g => g.Month)
            .ThenBy(g => g.Day)
            .ToListAsync();

        // Each day is stamped at midnight UTC. TotalTokens counts output tokens only.
        var combinedData = rawData.Select(g => 
            new HourlyTokenData
            {
                Hour = new DateTime(g.Year, g.Month, g.Day, 0, 0, 0, DateTimeKind.Utc),
                TotalTokens = g.TotalOutputTokens,
                TotalOutputTokens = g.TotalOutputTokens,
                TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                MessageCount = g.MessageCount
            }).ToList();

        var allDaysInRange = new List<HourlyTokenData>();
        // The walk begins at midnight of start's day and stops before end. For example, if start
        // is 10:00 on one day and end is midnight two days later, there are two entries. The first
        // of them holds only chats updated from 10:00 onward.
        var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);
        while (currentDay < end)
        {
            // DateTime equality compares ticks only, so matching does not depend on the Kind of
            // either value.
            var existingData = combinedData.FirstOrDefault(d => d.Hour == currentDay);
            allDaysInRange.Add(existingData != null
                ? existingData
                : new HourlyTokenData 
                {
                    Hour = currentDay,
                    TotalTokens = 0,
                    TotalProcessingTimeMs = 0,
                    MessageCount = 0
                });
            currentDay = currentDay.AddDays(1);
        }

        return Ok(allDaysInRange);
    }
}
