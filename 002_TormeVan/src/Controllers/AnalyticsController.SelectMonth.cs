/*
 * Counts onboarding analytics events of one type for one month of the current year and groups them
 * by culture week of the year. Month bounds come from the selected month. The events are grouped
 * with the current culture's calendar, week rule and first day of week, and `WeeksOfMonth` gets
 * the same culture. The reply lists each week from `WeeksOfMonth`, with 0 for a week that has no
 * events, and a total that counts every fetched row.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TormeVan.Models;

namespace TormeVan.Controllers;

public partial class AnalyticsController : Controller
{
    [HttpGet("Select-Month")]
    public async Task<IActionResult?> SelectOnboardingMonth(int OnboardingType, int SelectedMonth)
    {
        string? userId = User.FindFirst("id")?.Value;

        if (userId == null)
        {
            return Forbid();
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        try
        {
            int year = DateTime.Now.Year;

            // A `SelectedMonth` outside 1–12 makes this constructor throw, and the catch turns
            // that into 400.
            DateTime startDate = new(year, SelectedMonth, 1);

            // For March, `startDate` is March 1 and `endDate` is March 31 at midnight.
            DateTime endDate = startDate.AddMonths(1).AddDays(-1);

            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            Calendar calendar = cultureInfo.Calendar;

            List<int> allPossibleWeeksOfMonth = WeeksOfMonth(startDate, endDate, cultureInfo);

            // The upper bound is `endDate` plus one day (April 1 in the March example) and is
            // exclusive, so events at any time on the last day are included.
            List<OnboardingAnalytics> tasksByWeek = await _context.OnboardingAnalytics
                .Where(x => x.Type == (TormeVan.Enums.OnboardingType.OnboardingTypeEnum)OnboardingType &&
                            x.TimeStamp >= startDate && x.TimeStamp < endDate.AddDays(1))
                .ToListAsync();

            List<WeekCountDTO> numberOfTasks = tasksByWeek
                .GroupBy(x => calendar.GetWeekOfYear(x.TimeStamp, cultureInfo.DateTimeFormat.CalendarWeekRule, cultureInfo.DateTimeFormat.FirstDayOfWeek))
                .OrderBy(g => g.Key)
                .Select(g => new WeekCountDTO { WeekNumber = g.Key, Count = g.Count() })
                .ToList();

            // `FirstOrDefault` on an empty match yields 0, which fills weeks that have no events.
            List<WeekCountDTO> numberOfTasksDTO = allPossibleWeeksOfMonth.Select(x => new WeekCountDTO()
            {
                WeekNumber = x,
                Count = numberOfTasks.Where(y => y.WeekNumber == x).Select(z => z.Count).FirstOrDefault()
            }).ToList();

            return Ok(new OnboardingDataDTO
            {
                NumberOfOpenedOrClosedOnboardings = numberOfTasks.Sum(t => t.Count),
                OpenedPerWeek = numberOfTasksDTO
            });

        }
        catch (Exception e)
        {
            return BadRequest();
        }
    }
}
