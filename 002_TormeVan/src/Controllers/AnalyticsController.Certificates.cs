/*
 * Checks whether a user's completion of an onboarding finishes every onboarding in a space that
 * has a certificate, and if so records a certificate-issued analytics row and calls webhooks. It
 * also reports, for a month of the current year, how many distinct users opened onboardings in
 * each week. CheckAndIssueCertificate compares each qualifying space's onboardings against the
 * user's COMPLETED rows and issues only when the onboarding just passed in has the latest
 * completion timestamp. GetOnboardingData groups OPEN rows by culture week number and fills weeks
 * with no rows with zero. Both methods read and write through the shared _context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static TormeVan.Enums.OnboardingType;
using TormeVan.Models;
using Task = System.Threading.Tasks.Task;

namespace TormeVan.Controllers
{
    public partial class AnalyticsController : Controller
    {
        /// <summary>
        /// Any exception in the lookups, the save or the webhook ends up in a console message, so
        /// the caller never sees a failure.
        /// </summary>
        private async Task CheckAndIssueCertificate(int onboardingId, string userId)
        {
            try
            {
                // A space counts only when both its certificate title and icon are non-empty, so a
                // space missing either never issues a certificate.
                var spaces = await _context.OnboardingsInSpaces
                    .Where(o => o.OnboardingId == onboardingId)
                    .Join(_context.Spaces, o => o.SpaceId, s => s.Id, (o, s) => s)
                    .Where(s => !string.IsNullOrEmpty(s.CertificateTitle) && !string.IsNullOrEmpty(s.CertificateIcon))
                    .ToListAsync();

                if (!spaces.Any())
                    return;

                // Keyed on onboarding and user and read before any space is checked, so a completion
                // that completes several certificate spaces issues each of them, and a repeated
                // completion issues none.
                var certificateExists = await _context.OnboardingAnalytics
                    .AnyAsync(a => a.OnboardingId == onboardingId && 
                                  a.UserID == userId && 
                                  a.Type == OnboardingTypeEnum.CERTIFICATE_ISSUED);

                foreach (var space in spaces)
                {
                    // This list always includes onboardingId itself, because the space was found
                    // through that onboarding's link.
                    var spaceSops = await _context.OnboardingsInSpaces
                        .Where(o => o.SpaceId == space.Id)
                        .Select(o => o.OnboardingId)
                        .ToListAsync();

                    // A user can have several COMPLETED rows for one onboarding, and all are kept
                    // so their timestamps can be compared below.
                    var sopCompletions = await _context.OnboardingAnalytics
                        .Where(a => spaceSops.Contains(a.OnboardingId) && 
                                   a.UserID == userId && 
                                   a.Type == OnboardingTypeEnum.COMPLETED)
                        .Select(a => new { a.OnboardingId, a.TimeStamp })
                        .ToListAsync();

                    // For example, a space with onboardings 4 and 7 where the user has completed
                    // only 4 gives false, and nothing is issued.
                    var allCompleted = spaceSops.All(id => sopCompletions.Any(c => c.OnboardingId == id));

                    if (allCompleted)
                    {
                        // If an earlier onboarding in the space is completed again after this one,
                        // that later row wins here and this call issues nothing.
                        var lastCompletedSop = sopCompletions.OrderByDescending(c => c.TimeStamp).FirstOrDefault();
                        if (lastCompletedSop != null && lastCompletedSop.OnboardingId == onboardingId)
                        {
                            if (!certificateExists)
                            {
                                _context.OnboardingAnalytics.Add(new OnboardingAnalytics
                                {
                                    UserID = userId,
                                    OnboardingId = onboardingId,
                                    Type = OnboardingTypeEnum.CERTIFICATE_ISSUED,
                                    TimeStamp = DateTime.Now
                                });
                                // The row is saved before the webhook call, so a webhook failure
                                // caught below does not undo the recorded certificate.
                                await _context.SaveChangesAsync();

                                try
                                {
                                    _webHookManager.CallRelatedWebhooks(
                                        Enums.WebhookEventType.EventType.CERTIFICATE_ISSUED,
                                        new { 
                                            onboardingId = onboardingId, 
                                            userId = userId, 
                                            spaceId = space.Id,
                                            spaceTitle = space.CertificateTitle,
                                            spaceIcon = space.CertificateIcon,
                                            spaceDescription = space.CertificateDescription
                                        });
                                }
                                catch (Exception webhookEx)
                                {
                                    Console.WriteLine("Error calling webhook for certificate issued: " + webhookEx.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking and issuing certificate: {ex.Message}");
            }
        }
        

        public async Task<IActionResult> GetOnboardingData(int SelectedMonth)
        {
            // The caller's id only gates access; the figures below cover every user's rows.
            var userId = User.FindFirst("id")?.Value;
            if (userId == null)
                return Forbid();
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            if (SelectedMonth < 1 || SelectedMonth > 12)
                return BadRequest("No such month.");

            // SelectedMonth is 1 to 12. It always uses the current year. For example,
            // month 2 in 2024 gives Feb 1 to Feb 29.
            DateTime startDate = new DateTime(DateTime.Now.Year, SelectedMonth, 1);
            // endDate is midnight at the start of the month's last day, so the query below
            // compares against endDate plus one day to include that whole day.
            DateTime endDate = startDate.AddMonths(1).AddDays(-1);
            
            var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            var calendar = cultureInfo.Calendar;

            // Weeks 9 to 13 give five entries.
            var weeksInRange = WeeksOfMonth(startDate, endDate, cultureInfo);

            // Rows are loaded into memory here so the grouping by calendar week below runs on the
            // loaded list.
            var openedItems = _context.OnboardingAnalytics
                .Where(s => s.Type == OnboardingTypeEnum.OPEN && s.TimeStamp >= startDate && s.TimeStamp < endDate.AddDays(1))
                .ToList();

            // Each week counts distinct users, so one user opening onboardings three times in the
            // same week adds one.
            var tasksByWeek = openedItems
                .GroupBy(s => calendar.GetWeekOfYear(s.TimeStamp, cultureInfo.DateTimeFormat.CalendarWeekRule, cultureInfo.DateTimeFormat.FirstDayOfWeek))
                .OrderBy(g => g.Key)
                .Select(g => new WeekCountDTO
                {
                    WeekNumber = g.Key,
                    Count = g.Select(a => a.UserID).Distinct().Count()
                })
                .ToList();

            // Weeks with no rows get a count of 0, so every week of the month appears in order.
            var formattedAnalytics =
                weeksInRange.Select(weekNumber => 
                new WeekCountDTO()
                {
                    WeekNumber = weekNumber, 
                    Count = tasksByWeek.FirstOrDefault(t => t.WeekNumber == weekNumber)?.Count ?? 0
                }).ToList();

            // The total sums the weekly distinct counts, so a user active in two weeks is counted
            // twice.
            var onboardingData = new OnboardingDataDTO {
                NumberOfOpenedOrClosedOnboardings = tasksByWeek.Sum(t => t.Count),
                OpenedPerWeek = formattedAnalytics
            };
            
            return Ok(onboardingData);
        }
    }
}
