/*
 * Serves per-hour chat statistics for a date range as JSON. Chats whose UpdatedAt falls in the
 * range are grouped by calendar hour in the database, and each group's message and processing-time
 * totals are summed. A throughput rate is then computed in memory. Finally, every hour from the
 * start hour up to the exclusive end gets an entry, with empty hours zero-filled so the client
 * receives a continuous series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using Microsoft.Extensions.Logging;
using NHibernate.Linq;
using Code.Data;
using Code.Models.Analytics;

namespace Code.Controllers {
    [ApiController]
    [Route("api/analytics")]
    public partial class AnalyticsController : ControllerBase {
        public async Task<ActionResult<List<HourlyMessageData>>> GetHourlyMessages(
            string startDate, string endDate) {
            try {
                // A null result from ParseDateRange is the only path to the 400 response;
                // otherwise its start and end bound the query below.
                var dateRange = ParseDateRange(startDate, endDate);
                if (dateRange == null) {
                    return BadRequest(
                        new {
                            error = Extensions.Translate(
                                "Invalid date range. Both startDate and endDate are required and must be in YYYY-MM-DD format.",
                                null,
                                null )
                        } );
                }

                var (start, end) = dateRange.Value;

                // The end bound is exclusive. Hours are taken from UpdatedAt, not creation time.
                // MessageCount here counts chats in the hour, while TotalMessages sums each chat's
                // MessageCount, with null sums becoming 0.
                var query = _context.Chats
                    .Where( c => c.UpdatedAt >= start && c.UpdatedAt < end )
                    .GroupBy(
                        c => new {
                            c.UpdatedAt.Year, c.UpdatedAt.Month, c.UpdatedAt.Day, c.UpdatedAt.Hour
                        } )
                    .Select(
                        g => new {
                            g.Key.Year,
                            g.Key.Month,
                            g.Key.Day,
                            g.Key.Hour,
                            TotalMessages = g.Sum( c => (long?)c.MessageCount ) ?? 0,
                            TotalProcessingTimeMs = g.Sum( c => c.TotalProcessingTimeMs ) ?? 0,
                            MessageCount = g.Count()
                        } )
                    .OrderBy( g => g.Year )
                    .ThenBy( g => g.Month )
                    .ThenBy( g => g.Day )
                    .ThenBy( g => g.Hour );

                var results = await query.ToListAsync();

                // Buckets are stamped as UTC so they match the UTC hours generated in the fill
                // loop.
                var hourlyData = results.Select( g => new HourlyMessageData {
                        Hour = new DateTime( g.Year, g.Month, g.Day, g.Hour, 0, 0, DateTimeKind.Utc ),
                        TotalMessages = g.TotalMessages,
                        TotalProcessingTimeMs = g.TotalProcessingTimeMs,
                        MessageCount = g.MessageCount
                    } )
                    .ToList();

                foreach ( var item in hourlyData ) {
                    if ( item.TotalProcessingTimeMs > 0 && item.TotalMessages > 0 ) {
                        // Rate uses milliseconds, so 120 messages over 60000 ms gives 2.0 per
                        // second. A zero count or time yields 0 instead of dividing by zero.
                        item.MessagesPerSecond = ( item.TotalMessages * 1000.0 ) / item.TotalProcessingTimeMs;
                    } else {
                        item.MessagesPerSecond = 0;
                    }
                }

                var filledData = new List<HourlyMessageData>();
                // Truncating start to its hour aligns the loop with the grouped buckets. With
                // start 10:30 and end 13:00 it emits 10:00, 11:00 and 12:00.
                var currentHour = new DateTime( start.Year, start.Month, start.Day, start.Hour, 0, 0, DateTimeKind.Utc );

                while ( currentHour < end ) {
                    // Each hour scans the whole list, so cost grows with hours times buckets.
                    var existingItem = hourlyData.FirstOrDefault( h => h.Hour == currentHour );

                    filledData.Add(
                        existingItem ?? new HourlyMessageData {
                            Hour = currentHour,
                            TotalMessages = 0,
                            TotalProcessingTimeMs = 0,
                            MessageCount = 0,
                            MessagesPerSecond = 0
                        } );

                    currentHour = currentHour.AddHours( 1 );
                }

                return Ok( filledData );
            }
            catch ( Exception ex ) {
                logger.LogError( ex, "Failed to fetch hourly messages data" );
                // Failures still return status 200 with an empty list, so the client sees no error
                // status.
                return Ok( new List<HourlyMessageData>() );
            }
        }
    }
}
