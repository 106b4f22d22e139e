/*
 * Builds gap-free time series of chat activity (prompts, messages, chats) or chat cost breakdowns
 * over the half-open range [start, end) at hour, day, ISO-week or month granularity. Each method
 * loads the chats whose UpdatedAt falls in the range into memory, along with messages by CreatedAt
 * where message counts are needed, and groups them in memory by a calendar or ISO-week key. It
 * then walks bucket by bucket from start aligned down to a bucket boundary, emitting the grouped
 * row or a zero-filled row, and wraps the list in Ok. The methods use the class's _context and
 * GetStartOfWeek.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Code.Models.Analytics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Linq;

namespace Code.Controllers
{
    public partial class AnalyticsController : ControllerBase
    {
        /// <summary>
        /// Hour buckets: for start 10:30 and end 13:00 it returns rows for 10:00, 11:00 and 12:00,
        /// and the 10:00 row only holds data from 10:30 on because the queries filter by start.
        /// </summary>
        private async Task<ActionResult<List<HourlyPromptsData>>> GetHourlyPromptsDataGranular(DateTime start, DateTime end)
        {
            // Chats are placed in buckets by their last update time, not their creation time.
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // Messages are loaded separately because they are counted per bucket by their own
            // CreatedAt rather than through their chat.
            var messageData = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .ToListAsync();

            // Each group becomes one row, and Messages rescans the whole message list for the same
            // year, month, day and hour.
            var selectData = chatData
                .GroupBy(c => new
                {
                    c.UpdatedAt.Year,
                    c.UpdatedAt.Month,
                    c.UpdatedAt.Day,
                    c.UpdatedAt.Hour
                })
                .Select(g => new HourlyPromptsData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, g.Key.Hour, 0, 0, DateTimeKind.Utc),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = messageData.Count(m =>
                        m.CreatedAt.Year == g.Key.Year &&
                        m.CreatedAt.Month == g.Key.Month &&
                        m.CreatedAt.Day == g.Key.Day &&
                        m.CreatedAt.Hour == g.Key.Hour),
                    Chats = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var data = new List<HourlyPromptsData>();
            // Truncating start to the whole hour lets the loop's keys line up with the group keys;
            // the Kind is set to Utc regardless of the input's Kind.
            var currentHour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc);

            while (currentHour < end)
            {
                // Compares field by field, so a match does not depend on the DateTimeKind of
                // either value.
                var match = selectData.FirstOrDefault(d =>
                    d.Hour.Year == currentHour.Year &&
                    d.Hour.Month == currentHour.Month &&
                    d.Hour.Day == currentHour.Day &&
                    d.Hour.Hour == currentHour.Hour);

                // An hour with no chats still reports any messages created in it, so Messages can
                // be nonzero while Prompts and Chats are 0.
                data.Add(match ?? new HourlyPromptsData
                {
                    Hour = currentHour,
                    Prompts = 0,
                    Messages = messageData.Count(m =>
                        m.CreatedAt.Year == currentHour.Year &&
                        m.CreatedAt.Month == currentHour.Month &&
                        m.CreatedAt.Day == currentHour.Day &&
                        m.CreatedAt.Hour == currentHour.Hour),
                    Chats = 0
                });

                currentHour = currentHour.AddHours(1);
            }

            return Ok(data);
        }

        /// <summary>
        /// Same shape as the hourly version but with calendar-day buckets starting at midnight of
        /// start's day.
        /// </summary>
        private async Task<ActionResult<List<HourlyPromptsData>>> GetDailyPromptsData(DateTime start, DateTime end)
        {
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            var messageData = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .ToListAsync();

            // Group by year, month, day
            var selectData = chatData
                .GroupBy(c => new
                {
                    c.UpdatedAt.Year,
                    c.UpdatedAt.Month,
                    c.UpdatedAt.Day
                })
                .Select(g => new HourlyPromptsData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, g.Key.Day, 0, 0, 0, DateTimeKind.Utc),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = messageData.Count(m =>
                        m.CreatedAt.Year == g.Key.Year &&
                        m.CreatedAt.Month == g.Key.Month &&
                        m.CreatedAt.Day == g.Key.Day),
                    Chats = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var data = new List<HourlyPromptsData>();
            // With start at 18:00 and end at 06:00 two days later, the loop yields three day rows,
            // since each midnight before end counts.
            var currentDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0, DateTimeKind.Utc);

            while (currentDay < end)
            {
                var match = selectData.FirstOrDefault(d =>
                    d.Hour.Year == currentDay.Year &&
                    d.Hour.Month == currentDay.Month &&
                    d.Hour.Day == currentDay.Day);

                // As in the hourly version, a day without chats keeps its message count.
                data.Add(match ?? new HourlyPromptsData
                {
                    Hour = currentDay,
                    Prompts = 0,
                    Messages = messageData.Count(m =>
                        m.CreatedAt.Year == currentDay.Year &&
                        m.CreatedAt.Month == currentDay.Month &&
                        m.CreatedAt.Day == currentDay.Day),
                    Chats = 0
                });

                currentDay = currentDay.AddDays(1);
            }

            return Ok(data);
        }

        /// <summary>
        /// Cost sums per ISO week; MessageCount here is the number of chats in the group, not a
        /// count of messages, and no messages are queried.
        /// </summary>
        private async Task<ActionResult<List<HourlyCostData>>> GetWeeklyCostData(DateTime start, DateTime end)
        {
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // Grouping uses the ISO week-numbering year, so a day in early January can fall into
            // week 52 or 53 of the previous ISO year and be labelled with that week's Monday.
            var selectData = chatData
                .GroupBy(c => new
                {
                    Year = ISOWeek.GetYear(c.UpdatedAt),
                    Week = ISOWeek.GetWeekOfYear(c.UpdatedAt)
                })
                .Select(g => new HourlyCostData
                {
                    Hour = ISOWeek.ToDateTime(g.Key.Year, g.Key.Week, DayOfWeek.Monday),
                    TotalCost = g.Sum(c => c.TotalCost),
                    InputCost = g.Sum(c => c.TotalInputCost),
                    OutputCost = g.Sum(c => c.TotalOutputCost),
                    CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                    CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                    MessageCount = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var data = new List<HourlyCostData>();
            // The first bucket's boundary comes from GetStartOfWeek; the loop then steps in whole
            // weeks from it.
            var currentWeek = GetStartOfWeek(start);

            while (currentWeek < end)
            {
                var weekEnd = currentWeek.AddDays(7);
                // Only weeks overlapping [start, end) produce a row: a week whose seven days end
                // at or before start is skipped.
                if (weekEnd > start && currentWeek < end)
                {
                    // Matches on the calendar year of the row's Monday plus the ISO week number,
                    // so the Hour of a matched row is the group's ISO Monday rather than
                    // currentWeek.
                    var match = selectData.FirstOrDefault(d =>
                        d.Hour.Year == currentWeek.Year &&
                        ISOWeek.GetWeekOfYear(d.Hour) == ISOWeek.GetWeekOfYear(currentWeek));

                    // Weeks without chats get an all-zero row labelled with currentWeek.
                    data.Add(match ?? new HourlyCostData
                    {
                        Hour = currentWeek,
                        TotalCost = 0,
                        InputCost = 0,
                        OutputCost = 0,
                        CacheWriteCost = 0,
                        CacheReadCost = 0,
                        MessageCount = 0
                    });
                }

                currentWeek = currentWeek.AddDays(7);
            }

            return Ok(data);
        }

        /// <summary>
        /// Calendar-month buckets; a start on the 15th of one month and an end on the 1st of the
        /// month two later gives two rows, as the end month's first day is not below end.
        /// </summary>
        private async Task<ActionResult<List<HourlyCostData>>> GetMonthlyCostData(DateTime start, DateTime end)
        {
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            // Grouped by calendar year and month; MessageCount again counts chats in the month.
            var selectData = chatData
                .GroupBy(c => new
                {
                    c.UpdatedAt.Year,
                    c.UpdatedAt.Month
                })
                .Select(g => new HourlyCostData
                {
                    Hour = new DateTime(g.Key.Year, g.Key.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                    TotalCost = g.Sum(c => c.TotalCost),
                    InputCost = g.Sum(c => c.TotalInputCost),
                    OutputCost = g.Sum(c => c.TotalOutputCost),
                    CacheWriteCost = g.Sum(c => c.TotalCacheWriteCost),
                    CacheReadCost = g.Sum(c => c.TotalCacheReadCost),
                    MessageCount = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var data = new List<HourlyCostData>();
            // Starting on day 1 keeps AddMonths from clamping to shorter month ends, so every
            // bucket starts on the first.
            var currentMonth = new DateTime(start.Year, start.Month, 1, 0, 0, 0, DateTimeKind.Utc);

            while (currentMonth < end)
            {
                var match = selectData.FirstOrDefault(d =>
                    d.Hour.Year == currentMonth.Year &&
                    d.Hour.Month == currentMonth.Month);

                // Months without chats are filled with zeros so the series has one row per month.
                data.Add(match ?? new HourlyCostData
                {
                    Hour = currentMonth,
                    TotalCost = 0,
                    InputCost = 0,
                    OutputCost = 0,
                    CacheWriteCost = 0,
                    CacheReadCost = 0,
                    MessageCount = 0
                });

                currentMonth = currentMonth.AddMonths(1);
            }

            return Ok(data);
        }

        /// <summary>
        /// Weekly version of the prompts series, combining the ISO-week grouping of the weekly cost
        /// method with the message counting of the hourly and daily ones.
        /// </summary>
        private async Task<ActionResult<List<HourlyPromptsData>>> GetWeeklyPromptsData(DateTime start, DateTime end)
        {
            var chatData = await _context.Chats
                .Where(c => c.UpdatedAt >= start && c.UpdatedAt < end)
                .ToListAsync();

            var messageData = await _context.ChatMessages
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end)
                .ToListAsync();

            var selectData = chatData
                .GroupBy(c => new
                {
                    Year = ISOWeek.GetYear(c.UpdatedAt),
                    Week = ISOWeek.GetWeekOfYear(c.UpdatedAt)
                })
                .Select(g => new HourlyPromptsData
                {
                    Hour = ISOWeek.ToDateTime(g.Key.Year, g.Key.Week, DayOfWeek.Monday),
                    Prompts = g.Sum(c => c.Prompts),
                    Messages = messageData.Count(m =>
                    {
                        // Messages are bucketed by ISO year and ISO week, matching the chat group
                        // key.
                        var msgWeek = ISOWeek.GetWeekOfYear(m.CreatedAt);
                        return ISOWeek.GetYear(m.CreatedAt) == g.Key.Year && msgWeek == g.Key.Week;
                    }),
                    Chats = g.Count()
                })
                .OrderBy(d => d.Hour)
                .ToList();

            var data = new List<HourlyPromptsData>();
            var currentWeek = GetStartOfWeek(start);

            while (currentWeek < end)
            {
                var weekEnd = currentWeek.AddDays(7);
                // Same overlap test as the weekly cost loop.
                if (weekEnd > start && currentWeek < end)
                {
                    // Found rows carry the ISO Monday from the grouping as their Hour.
                    var match = selectData.FirstOrDefault(d =>
                        d.Hour.Year == currentWeek.Year &&
                        ISOWeek.GetWeekOfYear(d.Hour) == ISOWeek.GetWeekOfYear(currentWeek));

                    // A week with no chats still counts its messages, keyed by currentWeek's ISO
                    // year and week.
                    data.Add(match ?? new HourlyPromptsData
                    {
                        Hour = currentWeek,
                        Prompts = 0,
                        Messages = messageData.Count(m =>
                            ISOWeek.GetYear(m.CreatedAt) == ISOWeek.GetYear(currentWeek) &&
                            ISOWeek.GetWeekOfYear(m.CreatedAt) == ISOWeek.GetWeekOfYear(currentWeek)),
                        Chats = 0
                    });
                }

                // Stepping seven days keeps each later bucket the same weekday as the first one.
                currentWeek = currentWeek.AddDays(7);
            }

            return Ok(data);
        }
    }
}
