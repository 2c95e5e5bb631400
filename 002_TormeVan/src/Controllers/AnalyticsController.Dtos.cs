/*
 * Private DTO shapes for this controller, plus two pieces of logic that read through the shared
 * _context. GetFeedbackStatisticsData filters onboarding feedback in one database query, then
 * computes its count, average and totals in memory. GetDocumentationRequestStats builds the list
 * of weeks covering the last N days and counts documentation requests by the same week key. It
 * then merges the two lists so that weeks with no requests still appear with a count of zero.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using TormeVan.Migrations;
using System.Globalization;
using System.Diagnostics.Contracts;


namespace TormeVan.Controllers
{
    public partial class AnalyticsController : Controller
    {
        private class OnboardingDataDTO
        {
            public int NumberOfOpenedOrClosedOnboardings { get; set; }
            /// <summary>
            /// Each entry holds only a week number and a count, so weeks are told apart by their
            /// position in the list, not by year.
            /// </summary>
            public List<WeekCountDTO> OpenedPerWeek { get; set; }
        }

        private class WeekCountDTO
        {
            /// <summary>
            /// GetDocumentationRequestStats fills this with the week number alone and drops the
            /// year it grouped by.
            /// </summary>
            public int WeekNumber { get; set; }
            public int Count { get; set; }
        }

        private class LatestOnboardingDTO
        {
            public string name { get; set; }
            public DateTime startDate { get; set; }
            public int numberOfSteps { get; set; }
        }

        private class OnboardingsByRoleDTO
        {
            public string Name { get; set; }
            public string Role { get; set; }
            public DateTime Created { get; set; }
            public int NumberOfSteps { get; set; }
        }

        private class UserWithMostCompletedOnboardingsDTO
        {
            public string Name { get; set; }
            public int completedOnboardings { get; set; }
            public int achievments { get; set; }
            public int noOfAchievments { get; set; }
            public int userActibvityLevel { get; set; }
        }

        private class OnboardingStatus
        {
            public string UserId { get; set; }
            public int OnboardingId { get; set; }
            /// <summary>
            /// Nullable, so a status can be true, false or unset.
            /// </summary>
            public bool? IsFinished { get; set; }
        }

        private class HeatMapTable
        {
            public string UserName { get; set; }
            /// <summary>
            /// Starts as an empty list, so cells can be added without a null check.
            /// </summary>
            public List<HeatMapCell> TaskStatuses { get; set; } = new();
        }

        private class HeatMapCell
        {
            public int Value { get; set; }
            public string HoverInfo { get; set; }
        }

        private class ProgramRatingAnalyticsDTO
        {
            public List<ProgramRatingCountDTO> GoodRatings { get; set; }
            public List<ProgramRatingCountDTO> BadRatings { get; set; }
            public decimal OverallAverageRating { get; set; }
            public decimal? OverallTimeEstimateAccuracyPercentage { get; set; }
            public List<TagSuggestionCompletionDTO> Tags { get; set; }
        }

        private class ProgramRatingCountDTO
        {
            public int OnboardingId { get; set; }
            public string OnboardingName { get; set; }
            public int Count { get; set; }
        }

        private class TagSuggestionCompletionDTO
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string userName { get; set; }
            public string warningSuggestion { get; set; }
        }

        private class FeedbackStatisticsData
        {
            public int FeedbackCount { get; set; }
            public decimal AverageRating { get; set; }
            public int TotalTimeSaved { get; set; }
            public int HelpfulCount { get; set; }
            public int AlreadyKnownCount { get; set; }
        }

        /// <summary>
        /// Feedback given between the filters' StartDate and EndDate on onboardings of the filters'
        /// role (any role when RoleId is null), by the given users (anyone when userIds is null).
        /// </summary>
        private async Task<FeedbackStatisticsData> GetFeedbackStatisticsData(HeatMapFilters filters, List<string> userIds)
        {
            // Both date bounds are inclusive. A null userIds or RoleId turns that filter off. The
            // role check is a subquery on Onboardings inside the same query, so onboardings are
            // not loaded separately.
            var feedbacks = await _context.OnboardingFeedbacks
                .Where(f => f.Timestamp >= filters.StartDate && f.Timestamp <= filters.EndDate
                    && (userIds == null || userIds.Contains(f.UserId))
                    && (filters.RoleId == null || _context.Onboardings.Any(o => o.Id == f.OnboardingId && o.Role == filters.RoleId)))
                .ToListAsync();

            // Average is guarded because Enumerable.Average throws on an empty sequence, so no
            // feedback gives all zeros. A null TimeSaved adds 0, and only explicit true values are
            // counted as helpful or already known.
            return new FeedbackStatisticsData
            {
                FeedbackCount = feedbacks.Count,
                AverageRating = feedbacks.Count > 0 ? (decimal)feedbacks.Average(f => f.Rating) : 0,
                TotalTimeSaved = feedbacks.Sum(f => f.TimeSaved ?? 0),
                HelpfulCount = feedbacks.Count(f => f.WasArticleHelpful == true),
                AlreadyKnownCount = feedbacks.Count(f => f.WasAlreadyKnown == true)
            };
        }

        [Authorize]
        [HttpGet("api/analytics/GetDocumentationRequestStats")]
        public async Task<IActionResult> GetDocumentationRequestStats([FromQuery] int days = 30)
        {
            try
            {
                // A caller without an "id" claim is refused before anything else runs.
                string? loggedUserId = User.FindFirst("id")?.Value;

                if (loggedUserId == null)
                    return Forbid();

                // Fails when days cannot be bound as an integer.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                DateTime endDate = DateTime.Now.Date;
                // The range ends on today and includes it. For example, days = 30 starts 29 days
                // back, giving 30 calendar days.
                DateTime startDate = endDate.AddDays(-days + 1);

                // Moves the upper bound from today's midnight to 23:59, so today's requests fall
                // inside the inclusive comparison.
                endDate = endDate.AddHours(23);
                endDate = endDate.AddMinutes(59);

                // The current culture supplies the week rule and first day of week, so week
                // numbers follow the request's culture.
                var cultureInfo = CultureInfo.CurrentCulture;
                var calendar = cultureInfo.Calendar;

                // A week is told by its year and number, so that a range across New Year runs from
                // the old year's last weeks on into week 1, and one number in two years stays two
                // weeks.
                (int Year, int Week) WeekOf(DateTime date) => (date.Year, calendar.GetWeekOfYear(
                    date,
                    cultureInfo.DateTimeFormat.CalendarWeekRule,
                    cultureInfo.DateTimeFormat.FirstDayOfWeek));


                // One entry per week of the range's days, in date order. For example, days in
                // weeks 10 to 14 give 5 entries.
                var allWeeks = Enumerable.Range(0, days).Select(day => WeekOf(startDate.AddDays(day))).Distinct().ToList();



                // Rows are loaded before grouping because WeekOf is a local C# function that runs
                // in memory.
                var tmpList = await _context.DocumentationRequests.Where(x => x.Date >= startDate && x.Date <= endDate).ToListAsync();

                // Grouping uses the same WeekOf as allWeeks, so the group keys match its entries.
                var tasksByWeek = tmpList
                    .GroupBy(t => WeekOf(t.Date))
                    .OrderBy(g => g.Key)
                    .Select(g => new { Week = g.Key, Count = g.Count() })
                    .ToList();

                // Walks allWeeks in order and looks up each (year, week) tuple in tasksByWeek,
                // giving 0 where no request fell. For example, requests only in weeks 11 and 13 of
                // weeks 10 to 14 give counts 0, n, 0, m, 0.
                var completeResult = allWeeks
                    .Select(week => new WeekCountDTO
                    {
                        WeekNumber = week.Week,
                        Count = tasksByWeek.Any(w => w.Week == week) ? tasksByWeek.FirstOrDefault(w => w.Week == week).Count : 0
                    }).ToList();

                // The total is the sum over all loaded requests, so it equals tmpList.Count.
                return Ok(new
                {
                    NumberOfDoneTasks = tasksByWeek.Sum(t => t.Count),
                    AvgCompletedPerWeek = completeResult
                });
            }
            catch (Exception ex)
            {
                // Any exception gives a bare 400 with no detail. That includes a negative days,
                // which makes Enumerable.Range throw.
                return BadRequest();
            }
        }
    }
}
