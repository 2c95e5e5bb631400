/*
 * GetHeatMapData builds an onboarding-by-user status grid. Its summary figures and feedback
 * statistics come from the same filters. It first settles the onboardings (those in the chosen
 * spaces, ordered by OrdinalPosition, else the given OnboardingIds, else all) and the users (those
 * holding a chosen role, else 30 users). It then takes the latest analytics event for each user
 * and onboarding as that cell's status. The filters object is changed along the way (Days
 * defaulted, SpaceIds and OnboardingIds filled), and later steps read those changed values, so the
 * order of the steps matters. The response also carries a per-day or per-month series of latest
 * statuses and the chosen spaces with their onboarding ids.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using OpenAI.Files;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Net.Http.Headers;

namespace TormeVan.Controllers
{
    public partial class AnalyticsController : Controller
    {
        /// <summary>
        /// The action can be reached under both routes and reads its filters from form fields.
        /// </summary>
        [Route("api/[controller]/[action]")]
        [Route("[controller]/[action]")]
        public async Task<IActionResult> GetHeatMapData([FromForm] HeatMapFilters heatMapFilters)
        {
            try
            {
                // A missing Days becomes 7, which also selects the 7/30 branch of the date series
                // below.
                if (!heatMapFilters.Days.HasValue) heatMapFilters.Days = 7;

                // This stays empty when no space is chosen. FindIndex then gives -1 for every
                // onboarding, and the stable OrderBy keeps the loaded order.
                var spaceOrder = new int[] { };
                heatMapFilters.SpaceIds = heatMapFilters.SpaceIds ?? new int[] { };
                if (heatMapFilters.SpaceIds.Length > 0)
                {
                    // When spaces are given, their onboardings replace any OnboardingIds sent in
                    // the form. An onboarding that sits in two chosen spaces appears twice.
                    heatMapFilters.OnboardingIds = _context.OnboardingsInSpaces.Where(s => heatMapFilters.SpaceIds.Contains(s.SpaceId)).OrderBy(x => x.OrdinalPosition).Select(s => s.OnboardingId).ToArray();
                    spaceOrder = heatMapFilters.OnboardingIds.ToArray();
                    if (heatMapFilters.OnboardingIds.Length == 0)
                    {
                        // Chosen spaces with no onboardings give an empty list rather than the
                        // usual response object.
                        return Ok(new List<object>());
                    }
                }

                // An empty array means no onboarding filter in the query further down.
                heatMapFilters.OnboardingIds = heatMapFilters.OnboardingIds ?? new int[] { };

                var users = new List<TempUserDTO>();


                // Convert RoleIds to lowercase for case-insensitive comparison
                var roleIdsLower = heatMapFilters.RoleIds?.Select(r => r.ToLower()).ToList();

                // Both sides of the role comparison are lowercased. Distinct keeps a user with
                // several matching roles to one entry.
                if (heatMapFilters.RoleIds != null && heatMapFilters.RoleIds.Count() > 0)
                {
                    // Final role check before query
                    if (heatMapFilters.RoleIds.Count() > 0)
                    {

                        users = _context.AspNetUsers
                            .Join(_context.AspNetUserRoles, user => user.Id, userRole => userRole.UserId, (user, userRole) => new { user, userRole })
                            .Where(x => roleIdsLower.Contains(x.userRole.RoleId.ToLower()))
                            .Select(x => new TempUserDTO
                            {
                                Id = x.user.Id,
                                UserName = x.user.UserName,
                                Email = x.user.Email,
                                FirstName = x.user.FirstName,
                                LastName = x.user.LastName
                            })
                            .Distinct()
                            .ToList();
                    }
                }
                else
                {
                    // Without roles, only 30 users are taken, in whatever order the database
                    // returns.
                    users = _context.AspNetUsers
                    .Select(user => new TempUserDTO
                    {
                        Id = user.Id,
                        UserName = user.UserName,
                        Email = user.Email,
                        FirstName = user.FirstName,
                        LastName = user.LastName
                    }).Take(30)
                    .ToList();
                }

                // Convert to lowercase for case-insensitive comparison
                var userIds = users.Select(u => u.Id).ToList().Select(id => id.ToLower()).ToList();

                // No filter is applied when OnboardingIds is empty, so every onboarding is loaded.
                var onboardingsQ = _context.Onboardings.AsQueryable();

                if (heatMapFilters.OnboardingIds.Count() > 0)
                {
                    onboardingsQ = onboardingsQ.Where(o => heatMapFilters.OnboardingIds.Contains(o.Id));
                }

                var onboardingsTemp = onboardingsQ
                    .Select(o => new { Id = o.Id, Name = o.Name, Description = o.Description })
                    .ToList();

                // These ids limit both the analytics lookup and the second feedback query.
                var onboardingIdsToProcess = onboardingsTemp.Select(o => o.Id).ToList();

                // Get the latest status for all user/onboarding combinations in a single query
                var latestAnalytics = _context.OnboardingAnalytics
                    .Where(oa => userIds.Contains(oa.UserID.ToLower()) && onboardingIdsToProcess.Contains(oa.OnboardingId))
                    .AsEnumerable() // Move to client for grouping
                    .GroupBy(oa => new { oa.OnboardingId, oa.UserID })
                    .Select(g => g.OrderByDescending(oa => oa.TimeStamp)
                        .Select(oa => new { oa.OnboardingId, oa.UserID, Status = oa.Type, Timestamp = oa.TimeStamp })
                        .First())
                    .ToList();

                // Grouping by the exact (OnboardingId, UserID) pair guarantees one entry per key,
                // so ToDictionary cannot meet a duplicate.
                var statusDictionary = latestAnalytics
                    .ToDictionary(
                        oa => (oa.OnboardingId, oa.UserID),
                        oa => oa.Status
                    );

                // Every onboarding lists every selected user. A pair with no event gets ASSIGNED.
                // The lookup uses user.Id as stored, so it only finds an event whose UserID has
                // the same case. Rows are sorted by their first index in spaceOrder: with
                // spaceOrder [5, 2] and onboardings loaded as 2 then 5, the output is 5 then 2.
                var result = onboardingsTemp
                    .Select(o => new
                    {
                        id = o.Id,
                        name = o.Name,
                        description = o.Description,
                        data = users.Select(user => new
                        {
                            userId = user.Id,
                            userName = user.UserName,
                            email = user.Email,
                            firstName = user.FirstName,
                            lastName = user.LastName,
                            status = statusDictionary.TryGetValue(
                                (o.Id, user.Id),
                                out var status) ? (int)status : (int)OnboardingType.OnboardingTypeEnum.ASSIGNED
                        }).ToList()
                    })
                    .ToList()
                    .OrderBy(x => spaceOrder.ToList().FindIndex(y => y == x.id));


                // Every row carries the same users, so the first row's count is the user count. It
                // is 0 when there are no onboardings.
                var usersPerOnboarding = result.Any() ? result.First().data.Any() ? result.First().data.Count() : 0 : 0;


                //analytics feedback start
                var today = DateTime.Today;
                // This includes the current time of day, so the feedback window ends 24 hours from
                // now rather than at midnight.
                var tomorrow = DateTime.Now.AddDays(1);
                // The start works out to now minus Days. For example, with Days = 7 at 14:00 on
                // the 10th, the window runs from 14:00 on the 3rd to 14:00 on the 11th.
                var startDateFeedback = tomorrow.AddDays(-(heatMapFilters.Days + 1).Value);
                // With spaces chosen, OnboardingIds already holds these same ids, so the list may
                // repeat them; Contains is unaffected. With neither spaces nor OnboardingIds the
                // list is empty, and all feedback in the window is used.
                var allOnboardingIds = _context.OnboardingsInSpaces
                    .Where(x => heatMapFilters.SpaceIds.Contains(x.SpaceId))
                    .Select(y => y.OnboardingId).ToList();
                // This adds any explicitly chosen onboardings to the feedback filter.
                allOnboardingIds.AddRange(heatMapFilters.OnboardingIds);

            
                // The inner joins drop feedback whose onboarding or user row is missing. The
                // feedback is not limited to the users selected for the grid.
                var userOnboardingsFeedbackQuery = _context.OnboardingFeedbacks
                    .Where(x => x.Timestamp >= startDateFeedback && x.Timestamp < tomorrow &&
                                (!allOnboardingIds.Any() || allOnboardingIds.Contains(x.OnboardingId)))
                    .Join(_context.Onboardings,
                        feedback => feedback.OnboardingId,
                        onboarding => onboarding.Id,
                        (feedback, onboarding) => new
                        {
                            onboarding.Name,
                            feedback.OnboardingId,
                            OnboardingName = onboarding.Name,
                            feedback.Comment,
                            feedback.Rating,
                            feedback.TimeSaved,
                            feedback.UserId
                        })
                    .Join(_context.Users,
                        combined => combined.UserId,
                        user => user.Id,
                        (combined, user) => new
                        {
                            user.UserName,
                            user.FirstName,
                            user.LastName,
                            combined.OnboardingId,
                            OnboardingName = combined.Name,
                            combined.Comment,
                            combined.TimeSaved,
                            combined.Rating
                        })
                    .GroupBy(x => x.OnboardingId);

                // Groups are pulled into memory and summarised per onboarding. Avg is the rating
                // sum divided by the count. AvgMinutesSaved is the total of TimeSaved, not divided
                // by the count, and a null TimeSaved throws into the catch below. Only non-blank
                // comments are listed.
                var results = userOnboardingsFeedbackQuery
                    .ToList()
                    .Select(y => new
                    {
                        Id = y.Key,
                        OnboardingName = y.First().OnboardingName,
                        Count = y.Select(x => x.Rating).Count(),
                        Avg = y.Select(x => x.Rating).Sum() / (decimal)y.Count(),
                        AvgMinutesSaved = (decimal)y.Select(x => (double)x.TimeSaved!.Value).Sum(),
                        Comments = y.Where(x => !string.IsNullOrWhiteSpace(x.Comment))
                            .Select(x => new
                            {
                                x.LastName,
                                x.FirstName,
                                x.UserName,
                                x.Comment
                            })
                    });

                // Unlike the query above, this one includes the upper bound and is limited to the
                // loaded onboardings.
                var feedbacks = _context.OnboardingFeedbacks.Where(x => x.Timestamp >= startDateFeedback && x.Timestamp <= tomorrow && onboardingIdsToProcess.Contains(x.OnboardingId));



                // The sum runs in the database over the feedback in that window.
                var totalSavedTime = feedbacks.Select(x => (double)x.TimeSaved).Sum();

                // completionRateAvg is COMPLETED cells divided by all cells, times 100, rounded to
                // two places. For example, 4 onboardings, 5 users and 6 completed cells give 6 /
                // 20 × 100 = 30. plannedCount counts ASSIGNED, which includes every cell that had
                // no event.
                var hmData = new
                {
                    totalOnboardings = onboardingIdsToProcess.Count(),
                    completionRateAvg = result.Any() && usersPerOnboarding > 0 ? Math.Round(
                        ((double)result.SelectMany(x => x.data).Where(x => x.status != null && x.status == (int)OnboardingType.OnboardingTypeEnum.COMPLETED).Count() /
                        (result.Count() * usersPerOnboarding)) * 100,
                        2) : 0,
                    plannedCount = result.SelectMany(x => x.data).Where(x => x.status != null && x.status == (int)OnboardingType.OnboardingTypeEnum.ASSIGNED).Count(),
                    startedTotal = result.SelectMany(x => x.data).Where(x => x.status != null && x.status == (int)OnboardingType.OnboardingTypeEnum.OPEN).Count(),
                    adoptedTotal = result.SelectMany(x => x.data).Where(x => x.status != null && x.status == (int)OnboardingType.OnboardingTypeEnum.COMPLETED).Count(),
                    totalUsersCount = usersPerOnboarding,
                    totalSavedTime = totalSavedTime,
                };


                //analytics feedback end

                object completionRateByDate = new { };

                // The series counts only each pair's latest event, keyed on that event's date.
                // Days values other than 7, 30, 90 and 365 leave it as an empty object.
                switch (heatMapFilters.Days)
                {
                    // This covers every day from one year ago through today, for example 366
                    // entries when no leap day falls in between. Days with no events get 0.
                    case 365:
                        //For year - group by day
                        var startDate = today.AddYears(-1);
                        // The dates start from Today at midnight, so they match the Timestamp.Date
                        // keys of the lookups.
                        var allDates = Enumerable.Range(0, (today - startDate).Days + 1).Select(i => startDate.AddDays(i)).ToList();

                        var completionsLookup_year = latestAnalytics
                        .Where(item => item.Status == OnboardingType.OnboardingTypeEnum.COMPLETED)
                        .GroupBy(a => a.Timestamp.Date)
                        .ToDictionary(g => g.Key, g => g.Count());

                        var startedLookup_year = latestAnalytics
                                .Where(item => item.Status == OnboardingType.OnboardingTypeEnum.OPEN)
                                .GroupBy(a => a.Timestamp.Date)
                                .ToDictionary(g => g.Key, g => g.Count());

                        completionRateByDate = allDates
                                .OrderBy(d => d)
                                .Select(d => new
                                {
                                    date = d.ToString("dd.MM"),
                                    completionCount = completionsLookup_year.GetValueOrDefault(d, 0),
                                    startCount = startedLookup_year.GetValueOrDefault(d, 0)
                                })
                                .ToList();

                        break;
                    // For 7 or 30 the series has Days + 1 entries. For example, Days = 7 gives the
                    // eight dates from seven days ago through today.
                    case 7:
                    case 30:

                        //For month - group by day
                        startDate = today.AddDays(-heatMapFilters.Days.Value);
                        // allDates and startDate reuse the variables declared in the 365 case.
                        allDates = Enumerable.Range(0, heatMapFilters.Days.Value + 1).Select(i => startDate.AddDays(i)).ToList();

                        var completionsLookup = latestAnalytics
                        .Where(item => item.Status == OnboardingType.OnboardingTypeEnum.COMPLETED)
                        .GroupBy(a => a.Timestamp.Date)
                        .ToDictionary(g => g.Key, g => g.Count());

                        var startedLookup = latestAnalytics
                                .Where(item => item.Status == OnboardingType.OnboardingTypeEnum.OPEN)
                                .GroupBy(a => a.Timestamp.Date)
                                .ToDictionary(g => g.Key, g => g.Count());

                        completionRateByDate = allDates
                                .OrderBy(d => d)
                                .Select(d => new
                                {
                                    date = d.ToString("dd.MM"),
                                    completionCount = completionsLookup.GetValueOrDefault(d, 0),
                                    startCount = startedLookup.GetValueOrDefault(d, 0)
                                })
                                .ToList();

                        break;
                    // This covers the current calendar month and the two before it, oldest first.
                    // Each is labelled with its abbreviated month name in the current culture.
                    case 90:
                        //For quartal - group by month

                        var currentMonthStart = new DateTime(today.Year, today.Month, 1);

                        var allMonths = Enumerable.Range(0, 3)
                            .Select(i => currentMonthStart.AddMonths(-i))
                            .OrderBy(m => m)
                            .ToList();

                        // Events are keyed by the first day of their month, so they match the
                        // allMonths entries.
                        var completionsLookup90 = latestAnalytics
                        .Where(item => item.Status == OnboardingType.OnboardingTypeEnum.COMPLETED)
                        .GroupBy(a => new DateTime(a.Timestamp.Year, a.Timestamp.Month, 1))
                        .ToDictionary(g => g.Key, g => g.Count());

                        var startedLookup90 = latestAnalytics
                                .Where(item => item.Status == OnboardingType.OnboardingTypeEnum.OPEN)
                                .GroupBy(a => new DateTime(a.Timestamp.Year, a.Timestamp.Month, 1))
                                .ToDictionary(g => g.Key, g => g.Count());

                        completionRateByDate = allMonths
                                .Select(d => new
                                {
                                    date = d.ToString("MMM"),
                                    completionCount = completionsLookup90.GetValueOrDefault(d, 0),
                                    startCount = startedLookup90.GetValueOrDefault(d, 0)
                                })
                                .ToList();

                        break;

                }

                //space
                var spaceInfo = new List<object> { };


                // With spaces chosen, only those spaces are described; otherwise every space that
                // holds an onboarding is. Title and description come from the first matching
                // Spaces row, and the onboarding ids follow OrdinalPosition.
                if (heatMapFilters.SpaceIds.Length > 0)
                {
                    spaceInfo = _context.OnboardingsInSpaces
                                .Where(s => heatMapFilters.SpaceIds.Contains(s.SpaceId))
                                .GroupBy(s => s.SpaceId)
                                .Select(g => new
                                {
                                    spaceId = g.Key,
                                    spaceTitle = _context.Spaces.FirstOrDefault(s => s.Id == g.Key).Title,
                                    spaceDescription = _context.Spaces.FirstOrDefault(s => s.Id == g.Key).Description,
                                    onboardingIds = g.OrderBy(x => x.OrdinalPosition).Select(x => x.OnboardingId).ToArray()
                                }).ToList<object>();
                }
                else
                {
                    spaceInfo = _context.OnboardingsInSpaces
                                .GroupBy(s => s.SpaceId)
                                .Select(g => new
                                {
                                    spaceId = g.Key,
                                    spaceTitle = _context.Spaces.FirstOrDefault(s => s.Id == g.Key).Title,
                                    spaceDescription = _context.Spaces.FirstOrDefault(s => s.Id == g.Key).Description,
                                    onboardingIds = g.OrderBy(x => x.OrdinalPosition).Select(x => x.OnboardingId).ToArray()
                                }).ToList<object>();
                }

                // Result is still a deferred query over the loaded groups, and it is enumerated
                // when the response is serialized.
                return Ok(new
                {
                    heatMapData = result,
                    hmData,
                    completionRateByDate,
                    spaceData = spaceInfo,
                    Result = results
                });
            }
            catch (Exception ex)
            {
                // Any exception gives 400 with no body.
                return BadRequest();
            }
        }
    }
}
