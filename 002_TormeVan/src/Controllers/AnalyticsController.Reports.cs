/*
 * Serves onboarding analytics as JSON for charts and tables. Each public action queries _context
 * for analytics events, user-role-onboarding links, users, roles, onboardings or spaces, shapes
 * the rows into anonymous objects and returns them through Ok. Most actions load rows with
 * ToListAsync and then group them in memory into day, week or month buckets counted back from
 * DateTime.UtcNow, with zero for buckets that have no rows. A recurring step keeps only the latest
 * event per onboarding and user by ordering on the timestamp descending and taking the first. The
 * heat map actions read their filters from the query string into HeatMapFilters. The actions share
 * no state beyond _context, so they can be called in any order.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;

namespace TormeVan.Controllers;

public partial class AnalyticsController : Controller
{
    /// <summary>
    /// Builds one status row per assignment of the program, then lets the latest analytics for that
    /// user override it. Every assignment's UserId must be among the loaded users and its RoleId
    /// among Roles, or First throws InvalidOperationException. An opened row counts as COMPLETED
    /// once it has a CompletedAt, whether before or after its DueDate, else as OPEN. A null
    /// StatusUpdatedAt is reported as the current UTC time.
    /// </summary>
    public async Task<IActionResult> PopulateOnboardingAnalyticsTotalForProgram(int programId)
    {
        // Grab user role and link data
        var userRoles = await _context.Roles.ToListAsync();
        // Holds one row per user-role link of the program, so a user linked under two roles yields
        // two expected rows and two output rows.
        var programUro = await _context.UserRoleOnboardings.Where(uro => uro.OnboardingId == programId).ToListAsync();
        // Ids can repeat when a user has several links; Contains on the next line turns them into
        // one set filter, so each user is loaded once.
        var userIds = programUro.Select(uro => uro.UserId).ToList();
        // Only these users feed the First lookup below, and every link's UserId must be in the
        // list.
        var users = await _context.Users.Where(u => userIds.Contains(u.Id)).ToListAsync();

        // Build expected DTO list
        var expectedDtoStatuses =
            from uro in programUro
            let user = users.First(u => u.Id == uro.UserId)
            let roleName = userRoles.First(r => r.Id == uro.RoleId).Name
            select new
            {
                // The property names, types and order here must match the object built in the
                // merge, so that the conditional there has a single anonymous type. That is why
                // OnboardingName is a typed null rather than being left out.
                OnboardingId = uro.OnboardingId,
                OnboardingName = null as string,
                UserId = user.Id,
                UserFirstName = user.FirstName,
                UserLastName = user.LastName,
                UserEmail = user.Email,
                UserAssigned = uro.InvitedAt,
                RoleType = roleName,

                Status = !uro.OpenedAt.HasValue
                    ? OnboardingType.OnboardingTypeEnum.ASSIGNED
                    : uro.CompletedAt.HasValue
                        ? OnboardingType.OnboardingTypeEnum.COMPLETED
                        : OnboardingType.OnboardingTypeEnum.OPEN,
                StatusUpdated = uro.StatusUpdatedAt ?? DateTime.UtcNow
            };

        // Pull the most recent completion‐type analytics
        var completionAnalytics = (await _context.OnboardingAnalytics
                .Where(oa => oa.Onboarding.Id == programId)
                .Where(oa => oa.User != null)
                .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
                .ToListAsync())
            .GroupBy(oa => new { oa.OnboardingId, oa.UserID })
            .Select(g => g.OrderByDescending(oa => oa.TimeStamp).First())
            .ToList();

        // Pull the most recent non‐completion analytics
        var nonCompletionAnalytics = (await _context.OnboardingAnalytics
                .Where(oa => oa.Onboarding.Id == programId)
                .Where(oa => oa.User != null)
                .Where(oa => oa.Type != OnboardingType.OnboardingTypeEnum.COMPLETED)
                .ToListAsync())
            .GroupBy(oa => new { oa.OnboardingId, oa.UserID })
            .Select(g => g.OrderByDescending(oa => oa.TimeStamp).First())
            .ToList();

        // Merge overrides: completions always win; then any other analytics (Assigned/Open) override expected;
        //    if no analytics exist for a user, fall back to expectedDtoStatuses.
        var mergedDtoStatuses =
            from exp in expectedDtoStatuses
            let completion = completionAnalytics.FirstOrDefault(c =>
                c.OnboardingId == exp.OnboardingId
                && string.Equals(c.User.Email, exp.UserEmail, StringComparison.OrdinalIgnoreCase))
            let other = nonCompletionAnalytics.FirstOrDefault(o =>
                o.OnboardingId == exp.OnboardingId
                && string.Equals(o.User.Email, exp.UserEmail, StringComparison.OrdinalIgnoreCase))
            let chosen = completion ?? other
            select chosen != null
                ? new
                {
                    chosen.OnboardingId,
                    OnboardingName = chosen.Onboarding?.Name,
                    UserId = chosen.UserID,
                    UserFirstName = chosen.User.FirstName,
                    UserLastName = chosen.User.LastName,
                    UserEmail = chosen.User.Email,
                    UserAssigned = exp.UserAssigned,
                    RoleType = exp.RoleType,
                    Status = chosen.Type.Value,
                    StatusUpdated = chosen.TimeStamp
                }
                : exp;

        // Both query expressions are deferred LINQ over lists, so the First lookups, and any
        // exception they throw, run when the result is serialized. The merge matches analytics to
        // expected rows by OnboardingId and case-insensitive email, not by user id, and an
        // overriding row takes UserId and names from the analytics user. For example, a user with
        // a COMPLETED event on day 3 and an OPEN event on day 5 is reported COMPLETED with the day
        // 3 timestamp, because completions win.
        return Ok(mergedDtoStatuses);
    }

    /// <summary>
    /// Aggregates every COMPLETED analytics row of available onboardings into rating counts per
    /// program, one overall average rating, a time-estimate accuracy figure, and a list of
    /// low-rated comments.
    /// </summary>
    public async Task<IActionResult> Programs_Overall_Feedback()
    {
        // IsAvailable != false keeps onboardings whose flag is true or null under EF Core's
        // default null semantics. The projection reads Onboarding and User columns directly, so
        // the joins come from it.
        var data = await _context.OnboardingAnalytics
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .Where(oa => oa.Onboarding != null && oa.Onboarding.IsAvailable != false)
            .Where(oa => oa.User != null)
            .Include(oa => oa.Onboarding)
            .Include(oa => oa.User)
            .Select(oa => new
            {
                oa.OnboardingId,
                oa.Onboarding.Name,
                oa.Onboarding.RequestedCompletionTime,
                oa.Onboarding.CompletionTime,
                oa.Rating,
                oa.UserID,
                oa.User.Id,
                oa.User.FirstName,
                oa.User.LastName,
                oa.User.UserName,
                oa.Comment
            })
            .ToListAsync();

        // Each rating list holds only programs that have at least one rating in its range; a
        // program with none is absent rather than listed with a zero. The overall average uses the
        // decimal overload of Average, which throws InvalidOperationException when data is empty.
        var insights = new ProgramRatingAnalyticsDTO
        {
            // Count of ratings of 3 or higher per program
            GoodRatings = data
                .Where(x => x.Rating >= 3)
                .GroupBy(x => new { x.OnboardingId, x.Name })
                .Select(g => new ProgramRatingCountDTO
                {
                    OnboardingId = g.Key.OnboardingId,
                    OnboardingName = g.Key.Name,
                    Count = g.Count()
                })
                .ToList(),

            // Count of ratings of 2 or lower per program
            BadRatings = data
                .Where(x => x.Rating <= 2)
                .GroupBy(x => new { x.OnboardingId, x.Name })
                .Select(g => new ProgramRatingCountDTO
                {
                    OnboardingId = g.Key.OnboardingId,
                    OnboardingName = g.Key.Name,
                    Count = g.Count()
                })
                .ToList(),

            // Overall average rating (as decimal)
            OverallAverageRating = data
                .Average(x => (decimal)x.Rating),

            // Overall time‐estimate accuracy percentage
            //    (if actual ≤ estimated → 100, else estimated/actual × 100)
            OverallTimeEstimateAccuracyPercentage = (decimal?)(data
                .Select(x =>
                {
                    // Each completed row scores the program's estimate against its actual time.
                    // For example, requested 30 and actual 45 give 30 / 45 × 100 ≈ 66.67, while
                    // actual 20 gives 100.
                    var requested = x.RequestedCompletionTime;
                    // A missing CompletionTime becomes 0, which is at or below any requested time
                    // of 0 or more, so such rows score 100.
                    var actual = (double?)x.CompletionTime ?? 0.0;
                    // The guard against a zero actual only matters in the division branch. That
                    // branch is reached only when actual is above requested.
                    return actual <= requested
                        ? 100.0
                        : requested / (actual == 0 ? 1 : actual) * 100.0;
                })
                .Average()
            ),
            Tags = data.Where(x => x.Rating < 3).Where(x => !string.IsNullOrWhiteSpace(x.Comment)).Select(x =>
                new TagSuggestionCompletionDTO
                {
                    LastName = x.LastName,
                    FirstName = x.FirstName,
                    userName = x.UserName,
                    warningSuggestion = x.Comment
                }).ToList()
        };

        // Tags lists one entry per low-rated comment row, with no merging of repeated comments.
        return Ok(insights);
    }

    /// <summary>
    /// The parameter named OnboardingType hides the enum type of the same name inside this method.
    /// The enum has to be reached through TormeVan.Enums.OnboardingType, and a bare OnboardingType
    /// here means this int, compared against Onboarding.Type.
    /// </summary>
    public async Task<IActionResult> ProgramAddonAnalyticsData(int OnboardingType)
    {
        // Only the year of this timestamp is used, to split past rows from later ones.
        var endDate = DateTime.UtcNow;

        // Pull raw weekly averages
        var rawTasks = await _context.OnboardingAnalytics
            .Where(x => x.Type == TormeVan.Enums.OnboardingType.OnboardingTypeEnum.COMPLETED && x.Onboarding.type == OnboardingType.ToString())
            .GroupBy(x => new { x.OnboardingId, x.Onboarding.Name, x.Timestamp_year, x.Timestamp_week })
            .Select(g => new
            {
                g.Key.OnboardingId,
                g.Key.Name,
                g.Key.Timestamp_year,
                g.Key.Timestamp_week,
                SumRating = g.Sum(x => x.Rating),
                CountRating = g.Count(),
                SumTimeSaved = g.Sum(x => x.TimeSaved.Value),
                CountTimeSaved = g.Count()
            })
            .OrderBy(g => g.Timestamp_year)
            .ThenBy(g => g.Timestamp_week)
            .ToListAsync();

        // Timestamp_year and Timestamp_week are stored columns on each analytics row, not values
        // derived here from TimeStamp.
        var targetYear = endDate.Year;

        // Take all rows from the target year PLUS at most one row from any
        // year ≥ (targetYear + 1). This guarantees the page-level code will see
        // "year = targetYear+1" as a 'next-year' signal (if such a row exists),
        // while not flooding the payload with every possible future year.
        var firstNextYear = rawTasks
            .Where(g => g.Timestamp_year >= targetYear + 1)
            .OrderBy(g => g.Timestamp_year).ThenBy(g => g.Timestamp_week)
            .FirstOrDefault();

        // Rows from earlier years are kept as well, not only the current year's. For example, with
        // rows in the current year, the year before and two later years, keepList holds the first
        // two years in full plus only the earliest-week row of the nearest later year.
        var keepList = rawTasks.Where(g => g.Timestamp_year <= targetYear).ToList();
        // The extra row goes on the end, so the re-sort below is needed to restore year-and-week
        // order.
        if (firstNextYear != null)
            keepList.Add(firstNextYear);

        // The averages use decimal division. For example, ratings summing to 11 over 3 rows give
        // 3.666…. Both counts equal the group's row count, so time saved is averaged over every
        // completed row in the week.
        var filteredTasks = keepList
            .OrderBy(g => g.Timestamp_year)
            .ThenBy(g => g.Timestamp_week)
            .Select(g => new
            {
                g.OnboardingId,
                g.Name,
                g.Timestamp_year,
                g.Timestamp_week,
                AverageRating =
                    g.CountRating > 0 ? (decimal)g.SumRating / g.CountRating : (decimal?)null,
                AverageTimeSaved =
                    g.CountTimeSaved > 0 ? (decimal?)g.SumTimeSaved / g.CountTimeSaved : (decimal?)null
            })
            .ToList();

        // Reads low-rated comments for the same onboarding type without the year cut applied
        // above. Grouping on the trimmed comment together with rating and week makes each distinct
        // comment appear once per rating per week. Take(30) keeps the 30 earliest such entries
        // across every program of this type, so later weeks can end up with no tags.
        var weeklyFeedbackTagsByProgram = await _context.OnboardingAnalytics
            .Where(x => x.Type == TormeVan.Enums.OnboardingType.OnboardingTypeEnum.COMPLETED && x.Onboarding.type == OnboardingType.ToString())
            .Where(x => x.Rating < 3)
            .Where(x => !string.IsNullOrWhiteSpace(x.Comment))

            // Trim first so the same feedback text matches across rows.
            .Select(x => new
            {
                x.OnboardingId,
                x.Onboarding.Name,
                x.Timestamp_year,
                x.Timestamp_week,
                Rating = x.Rating,
                Comment = x.Comment.Trim()
            })
            .GroupBy(x => new
            {
                x.OnboardingId, x.Name, x.Timestamp_year, x.Timestamp_week, x.Rating, x.Comment
            })
            .Select(g => new
            {
                Key = g.Key,
                OnboardingId = g.Key.OnboardingId,
                Name = g.Key.Name,
                Timestamp_year = g.Key.Timestamp_year,
                Timestamp_week = g.Key.Timestamp_week
            })
            .OrderBy(g => g.Timestamp_year)
            .ThenBy(g => g.Timestamp_week)
            .Take(30)
            .GroupBy(x => new { x.OnboardingId, x.Name, x.Timestamp_year, x.Timestamp_week })
            .ToListAsync();

        // One entry per program, ordered by name, each with its weeks in order. A week's missing
        // averages become 0. Tags are matched on program id, year and week, so one comment given
        // with two different ratings in a week appears twice.
        var groupedTasksResult = filteredTasks
            .GroupBy(x => new { x.OnboardingId, x.Name })
            .OrderBy(x => x.Key.Name)
            .Select(grouped => new
            {
                Id = grouped.Key.OnboardingId,
                Name = grouped.Key.Name,
                Metrics = grouped
                    .OrderBy(g => g.Timestamp_year)
                    .ThenBy(g => g.Timestamp_week)
                    .Select(g => new
                    {
                        year = g.Timestamp_year,
                        num = g.Timestamp_week,
                        rating = g.AverageRating ?? 0,
                        time = g.AverageTimeSaved ?? 0,
                        tags = weeklyFeedbackTagsByProgram.Where(t =>
                                t.Key.OnboardingId == g.OnboardingId && t.Key.Timestamp_year == g.Timestamp_year &&
                                t.Key.Timestamp_week == g.Timestamp_week).SelectMany(t => t.Select(e => e.Key.Comment))
                            .ToList()
                    })
                    .ToList()
            })
            .ToList();

        // Only weeks that had completions appear in each program's Metrics; weeks without them are
        // not filled in.
        return Ok(groupedTasksResult);
    }


    /// <summary>
    /// Reports time saved per program for the current calendar year, with month buckets. Programs
    /// whose completed rows saved no time in total are dropped by the CountTimeSaved &gt; 0 filter.
    /// </summary>
    public async Task<IActionResult> OnboardingAnalyticsInProgress()
    {
        // The window runs from January 1 of the current UTC year up to this moment, so later
        // timestamps are left out.
        var endDateTimestamp = DateTime.UtcNow;
        var year = endDateTimestamp.Year;
        // This value has DateTimeKind.Unspecified, while endDateTimestamp is UTC; the comparison
        // below ignores Kind.
        var startDateTimestamp = new DateTime(year, 1, 1);

        // Rows are grouped in memory per program. TypeData copies fields from the first row of
        // each group. DistinctTimeSaved relies on value equality of anonymous types, so equal
        // month-and-amount pairs collapse into one. Month names come from
        // TimeStamp.ToString("MMMM"), which follows the current culture.
        var completionsByOnboarding = (await _context.OnboardingAnalytics.Include(x => x.Onboarding)
            .Where(x => x.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .Where(x => x.TimeStamp >= startDateTimestamp && x.TimeStamp <= endDateTimestamp)
            .ToListAsync())
            .GroupBy(x => new { x.OnboardingId, x.Onboarding.Name })
            .OrderBy(x => x.Key.Name)
            .Select(grouped => new
            {
                TypeData = grouped
                    .Select(o =>
                        new
                        {
                            Type = o.Onboarding.type,
                            Timestamp = o.TimeStamp,
                            o.UserID,
                            o.Id,
                            o.Onboarding.Name,
                            o.OnboardingId
                        })
                    .FirstOrDefault(),
                Id = grouped.Key.OnboardingId,
                Name = grouped.Key.Name,
                CountTimeSaved = grouped.Sum(y => (y.TimeSaved ?? 0)),
                DistinctTimeSaved = grouped.Where(y => y.TimeSaved.HasValue).Select(y =>
                        new { TimestampYearMonth = $"{y.Timestamp_year}/{y.Timestamp_month}", y.TimeSaved })
                    .Distinct()
                    .ToList(),
                Metrics = grouped.OrderBy(x => x.Timestamp_month).GroupBy(x => new
                    {
                        x.Timestamp_month, x.Timestamp_year,
                        MonthName = x.TimeStamp.ToString("MMMM")
                    })
            })
            .Where(x => x.CountTimeSaved > 0)
            .OrderBy(x => x.Name)
            .ToList();

        // Stats groups a month's rows by OnboardingId, but every row in perOnboarding already
        // shares one onboarding. So each month gets exactly one Stat entry: the program's type and
        // that month's completion count. Only Id, Name, CountTimeSaved and Metrics are carried
        // into the response.
        var outputList = completionsByOnboarding.Select(perOnboarding => new
        {
            perOnboarding.Id,
            perOnboarding.Name,

            // the grand total of all TimeSaved for that onboarding
            CountTimeSaved = perOnboarding.CountTimeSaved,

            Metrics = perOnboarding.Metrics
                .Select(monthGroup => new
                {
                    month = monthGroup.Key.MonthName,
                    year = monthGroup.Key.Timestamp_year,

                    // grouped this way, each month entry gets that same grand total
                    CountTimeSaved = perOnboarding.CountTimeSaved,

                    Stats = monthGroup
                        .GroupBy(t => t.OnboardingId)
                        .Select(srg => new
                        {
                            Stat = srg.Select(x => x.Type).FirstOrDefault(),
                            // the same grand total again, at this level
                            CountTimeSaved = perOnboarding.CountTimeSaved,
                            count = srg.Count()
                        })
                        .OrderByDescending(x => x.count)
                        .ToList()
                })
                .ToList()
        })
        .ToList();


        // Programs are ordered by name, and months follow the order of Timestamp_month.
        return Ok(outputList);
    }


    /// <summary>
    /// Every PROGRAM event from all years is loaded into memory, and each lookup below filters it
    /// to the current year, the daily ones to the last 30 days. All counts are distinct users, so
    /// one user completing two programs in a month counts once.
    /// </summary>
    public async Task<IActionResult> Programs_Overall_StartedCompleted()
    {
        // Pull all program analytics events
        var data = await _context.OnboardingAnalytics
            .Where(x => x.Onboarding.type == "PROGRAM")
            .Where(oa => oa.User != null)
            .ToListAsync();

        // Day checks compare TimeStamp.Date, which is midnight, against this moment, so all of
        // today's events pass the <= endDate test. Month keys are the first of each month,
        // matching allMonths, so months after the current one stay at zero.
        var endDate = DateTime.UtcNow;

        // 12 months (Jan → Dec) for current year
        var startDate = new DateTime(endDate.Year, 1, 1);

        // build a 12-point list
        var allMonths = Enumerable.Range(0, 12)
            .Select(i => new DateTime(startDate.Year, i + 1, 1))
            .ToList();

        // Build a lookup: firstOfMonth → count
        var completionsLookup_year = data
            .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .Where(item => item.TimeStamp.Date >= startDate && item.TimeStamp.Date <= endDate)
            .GroupBy(item => new DateTime(item.TimeStamp.Year, item.TimeStamp.Month, 1))
            .ToDictionary(
                g => g.Key,
                g => g.Select(item => item.User.Id).Distinct().Count()
            );

        // same for starts
        var startedLookup_year = data
            .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .Where(item => item.TimeStamp.Date >= startDate && item.TimeStamp.Date <= endDate)
            .GroupBy(item => new DateTime(item.TimeStamp.Year, item.TimeStamp.Month, 1))
            .ToDictionary(
                g => g.Key,
                g => g.Select(item => item.User.Id).Distinct().Count()
            );

        // Build the chart, defaulting missing months to zero
        var dataDaily = allMonths
            .Select(date => new
            {
                WeekLabel = date.ToString("MMM"),
                Timestamp = date.Date,
                CompletionCount = completionsLookup_year.ContainsKey(date.Date)
                    ? completionsLookup_year[date.Date]
                    : 0,
                StartCount = startedLookup_year.ContainsKey(date.Date)
                    ? startedLookup_year[date.Date]
                    : 0
            })
            .ToList();

        // the daily counts cover the last 30 days, which in January reach into the year before
        var startDate30 = endDate.Date.AddDays(-29);

        // Count unique users per day
        var completionsLookup = data
            .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .Where(item => item.TimeStamp.Date >= startDate30 && item.TimeStamp.Date <= endDate)
            .GroupBy(item => item.TimeStamp.Date)
            .Select(grouped => new
            {
                Timestamp = grouped.Key,
                CompletionCount = grouped.Select(i => i.User.Id)
                    .Distinct()
                    .Count()
            })
            .ToDictionary(item => item.Timestamp, item => item.CompletionCount);


        // The count field is named CompletionCount here too, but it holds distinct users with an
        // OPEN event on that day.
        var startedLookup = data
            .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .Where(item => item.TimeStamp.Date >= startDate30 && item.TimeStamp.Date <= endDate)
            .GroupBy(item => item.TimeStamp.Date)
            .Select(grouped => new
            {
                Timestamp = grouped.Key,
                CompletionCount = grouped.Select(i => i.User.Id)
                    .Distinct()
                    .Count()
            })
            .ToDictionary(item => item.Timestamp, item => item.CompletionCount);

        // The 30 days run from today minus 29 through today.
        var dataDaily30 = Enumerable.Range(0, 30)
            .Select(offset => startDate30.AddDays(offset))
            .Select(date => new
            {
                WeekLabel = date.ToString("MM/dd"),
                Timestamp = date.Date,
                CompletionCount =
                    completionsLookup.ContainsKey(date.Date) ? completionsLookup[date.Date] : 0,
                StartCount = startedLookup.ContainsKey(date.Date) ? startedLookup[date.Date] : 0
            })
            .ToList();

        // completions per month since January 1
        var completionsLookup90 = data
            .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .Where(item => item.TimeStamp.Date >= allMonths.First() && item.TimeStamp.Date <= endDate)
            .GroupBy(item => new DateTime(item.TimeStamp.Year, item.TimeStamp.Month, 1)) // first of each month
            .ToDictionary(
                g => g.Key,
                g => g.Select(item => item.User.Id).Distinct().Count()
            );

        // These month lookups use the same filter and key as the _year lookups above, since
        // allMonths.First() equals startDate. So Last90 carries the same twelve calendar months,
        // labelled with the year, and does not cover a 90-day span.
        var startedLookup90 = data
            .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .Where(item => item.TimeStamp.Date >= allMonths.First() && item.TimeStamp.Date <= endDate)
            .GroupBy(item => new DateTime(item.TimeStamp.Year, item.TimeStamp.Month, 1)) // first of each month
            .ToDictionary(
                g => g.Key,
                g => g.Select(item => item.User.Id).Distinct().Count()
            );

        // for each month-start, produce a label + lookups
        var dataDaily90 = allMonths.Select(date => new
            {
                WeekLabel = date.ToString("MMM yyyy"),
                CompletionCount = completionsLookup90.TryGetValue(date, out var c) ? c : 0,
                StartCount = startedLookup90.TryGetValue(date, out var s) ? s : 0
            })
            .ToList();

        // POV and Last90 have twelve entries each, and Last30 has thirty.
        var data_dict = new
        {
            POV = dataDaily,
            Last30 = dataDaily30,
            Last90 = dataDaily90
        };
        return Ok(data_dict);
    }


    /// <summary>
    /// Summarises each available onboarding's completed rows: the number of ratings, their average,
    /// the total time saved, and the non-blank comments.
    /// </summary>
    public async Task<IActionResult> OnboardingsOverview()
    {
        // RatingCount is the group's size. AverageRating divides the summed ratings by that size:
        // for example 4, 5 and 3 give 12 / 3 = 4. TimeSaved adds the onboarding's own TimeSaved
        // once per completion row, so a value of 15 with 4 completions gives 60, and a missing
        // value counts as 0.
        var data = (await _context.OnboardingAnalytics
            .Where(x => x.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .Where(oa => oa.Onboarding != null && oa.Onboarding.IsAvailable != false)
            .Where(oa => oa.User != null)
            .Include(oa => oa.Onboarding)
            .Include(oa => oa.User)
            .Select(oa => new
            {
                oa.User!.FirstName,
                oa.User.LastName,
                oa.User.UserName,
                oa.OnboardingId,
                OnboardingName = oa.Onboarding.Name,
                oa.Comment,
                oa.Onboarding.TimeSaved,
                oa.Rating
            })
            .ToListAsync())
            .GroupBy(x => x.OnboardingId)
            .Select(y => new
            {
                OnboardingId = y.Key,
                y.First().OnboardingName,
                RatingCount = y.Select(x => x.Rating).Count(),
                AverageRating = (decimal)y.Select(x => x.Rating).Sum() / y.Count(),
                TimeSaved = (decimal)y.Select(x => (double)(x.TimeSaved ?? 0)).Sum(),
                Comments = y.Where(x => !string.IsNullOrWhiteSpace(x.Comment)).Select(x =>
                    new { x.LastName, x.FirstName, x.UserName, x.Comment })
            })
            .ToList();
        // Comments is a lazy selection over each in-memory group and is enumerated when the
        // response is written.
        return Ok(data);
    }

    /// <summary>
    /// Joins first and last name with a space and trims the result, so a user with only a last name
    /// gets just that name. Falls back to UserName only when both names are null or whitespace.
    /// </summary>
    private string GetFriendlyUserName(TempUserDTO u)
    {
        return !string.IsNullOrWhiteSpace(u.FirstName) || !string.IsNullOrWhiteSpace(u.LastName)
            ? $"{u.FirstName} {u.LastName}".Trim()
            : u.UserName;
    }

    /// <summary>
    /// Maps a nullable status to a cell value: COMPLETED gives 3, OPEN gives 2, and anything else,
    /// null included, gives 1. C# picks this overload only for a nullable argument.
    /// </summary>
    private int MapStatusToValue(OnboardingType.OnboardingTypeEnum? status)
    {
        return status switch
        {
            OnboardingType.OnboardingTypeEnum.COMPLETED => 3,
            OnboardingType.OnboardingTypeEnum.OPEN => 2,
            _ => 1
        };
    }

    /// <summary>
    /// Filter set for the heat map actions. In the shown code they fill only the five flags and
    /// roles from the query string.
    /// </summary>
    public class HeatMapFilters
    {
        /// <summary>
        /// The five flags each admit one onboarding type (regular, SOP, Program) or one category
        /// (OPPm, INFm). A row passes if any set flag matches it, so with all flags false nothing
        /// passes.
        /// </summary>
        public bool regular { get; set; }
        public bool SOP { get; set; }
        public bool Program { get; set; }
        public bool OPPm { get; set; }
        public bool INFm { get; set; }
        /// <summary>
        /// Holds every value of the repeated "roles" query key. It starts as an empty list, so
        /// Any() on it works without a null check.
        /// </summary>
        public List<string> roles { get; set; } = new();
        public int[]? OnboardingIds { get; set; }
        public int[]? SpaceIds { get; set; }
        public List<string>? RoleIds { get; set; }
        /// <summary>
        /// Starts at 0 rather than null.
        /// </summary>
        public int? Days { get; set; } = 0;
        public string? RoleId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int? LastLoginDays { get; set; }
        public HeatMapCellFilter? StepStatuses { get; set; }
    }

    /// <summary>
    /// The heat map cell a reader picked: its step, user, onboarding and cell value.
    /// </summary>
    public class HeatMapCellFilter
    {
        public string? StepId { get; set; }
        public int? Value { get; set; }
        public string? UserId { get; set; }
        public int? OnboardingId { get; set; }
    }

    /// <summary>
    /// Counts, for each of the last 14 UTC days, the number of onboarding-user pairs whose latest
    /// event in the window fell on that day, split by status.
    /// </summary>
    public async Task<IActionResult> OnboardingsHeatMapData()
    {
        var today = DateTime.UtcNow.Date;
        // today minus 13 through today gives 14 days. The query's upper bound is midnight after
        // today, so today's later events are included.
        var startDate = today.AddDays(-13);

        // Parse filters from query-string
        var filters = new HeatMapFilters
        {
            regular = bool.TryParse(Request.Query["regular"], out var r) && r,
            SOP = bool.TryParse(Request.Query["SOP"], out var s) && s,
            Program = bool.TryParse(Request.Query["Program"], out var p) && p,
            OPPm = bool.TryParse(Request.Query["OPPm"], out var o) && o,
            INFm = bool.TryParse(Request.Query["INFm"], out var i) && i,
            roles = Request.Query["roles"].ToList()
        };

        // Pull all analytics for these last-14 days, applying METADATA filters first
        var baseAnalytics = _context.OnboardingAnalytics
            .Where(oa =>
                oa.User != null
                && oa.Onboarding != null
                && oa.Onboarding.type != null
                && ((filters.regular && oa.Onboarding.type == "REGULAR") ||
                    (filters.SOP && oa.Onboarding.type == "SOP") ||
                    (filters.Program && oa.Onboarding.type == "PROGRAM") ||
                    (filters.OPPm && oa.Onboarding.category == "OPPm") ||
                    (filters.INFm && oa.Onboarding.category == "INFm"))
                && oa.TimeStamp >= startDate
                && oa.TimeStamp < today.AddDays(1))
            .AsQueryable();

        // Apply Role filter by joining to active assignment (SOP or Program)
        if (filters.roles.Any())
        {
            // Lower-casing both sides in the query below makes role-name matching
            // case-insensitive.
            var lowered = filters.roles.Select(rn => rn.ToLower());

            // Once roles are given, a row passes only if its type is SOP or PROGRAM with a link to
            // a matching role for that user and onboarding, or its type is REGULAR. A row admitted
            // only through its OPPm or INFm category is dropped unless its type also meets one of
            // these.
            baseAnalytics = baseAnalytics.Where(oa =>
                // only include analytics for SOPs assigned…
                (oa.Onboarding.type == "SOP"
                 && _context.UserRoleOnboardings.Any(uro =>
                     uro.OnboardingId == oa.OnboardingId
                     && uro.UserId == oa.UserID
                     && lowered.Contains(uro.Role.Name.ToLower())))
                // or for Programs assigned…
                || (oa.Onboarding.type == "PROGRAM"
                    && _context.UserRoleOnboardings.Any(uro =>
                        uro.OnboardingId == oa.OnboardingId
                        && uro.UserId == oa.UserID
                        && lowered.Contains(uro.Role.Name.ToLower())))
                // and Regular onboardings aren’t role-gated
                || oa.Onboarding.type == "REGULAR"
            );
        }

        // Project into a simple tuple for grouping
        var filteredAnalytics = await baseAnalytics
            .Select(oa => new
            {
                oa.OnboardingId,
                UserId = oa.UserID,
                Type = oa.Type,
                StatusUpdated = oa.TimeStamp
            })
            .ToListAsync();

        // Now pick-latest-per-user like OnboardingAnalyticsPerOnboarding does
        var analytics = filteredAnalytics
            .GroupBy(x => new { x.OnboardingId, x.UserId })
            .Select(g => g.OrderByDescending(x => x.StatusUpdated).First())
            .ToList();

        // Compute counts per day (Completed vs Not-Completed vs Open vs Assigned)
        var dailyCounts = Enumerable.Range(0, 14)
            .Select(offset => startDate.AddDays(offset))
            .Select(date => new
            {
                Date = date,
                Completed = analytics.Count(a =>
                    a.Type == OnboardingType.OnboardingTypeEnum.COMPLETED
                    && a.StatusUpdated.Date == date),
                NotCompleted = analytics.Count(a =>
                    (a.Type == OnboardingType.OnboardingTypeEnum.ASSIGNED ||
                     a.Type == OnboardingType.OnboardingTypeEnum.OPEN)
                    && a.StatusUpdated.Date == date),
                Open = analytics.Count(a =>
                    a.Type == OnboardingType.OnboardingTypeEnum.OPEN
                    && a.StatusUpdated.Date == date),
                Assigned = analytics.Count(a =>
                    a.Type == OnboardingType.OnboardingTypeEnum.ASSIGNED
                    && a.StatusUpdated.Date == date)
            })
            .ToList();

        // Serialize to frontend shape
        var data = dailyCounts.Select(d => new
            {
                category = d.Date.ToString("MMM dd"),
                values = new[] { d.Completed, d.NotCompleted, d.Open, d.Assigned },
                datetime = d.Date
            })
            .OrderBy(d => d.datetime)
            .ToArray();

        // Each pair counts on at most one day, the day of its latest event. NotCompleted is Open
        // plus Assigned. Values are ordered [Completed, NotCompleted, Open, Assigned], so a day
        // with 2 OPEN and 1 ASSIGNED pair gives [0, 3, 2, 1].
        return Ok(data);
    }
    /// <summary>
    /// The user columns read by AllOnboardingsHeatMapData. DisplayName is not filled by that
    /// projection.
    /// </summary>
    private class TempUserDTO
    {
        public string Id { get; set; }
        public string TenantId { get; set; }
        public string UserName { get; set; }
        public string? CompanyId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Builds an onboarding-by-user grid of statuses over the last 14 days. A user is kept if they
    /// hold a requested role on any onboarding, not necessarily the one in the row. With no roles
    /// requested, roleIds is empty, no user is kept, and every userArray is empty.
    /// </summary>
    public async Task<IActionResult> AllOnboardingsHeatMapData()
    {
        // Build filters from query string
        var query = Request.Query;
        // A missing or unparseable flag is false. With every flag false, no onboarding is loaded
        // and the result is an empty list.
        var heatMapFilters = new HeatMapFilters
        {
            regular = bool.TryParse(query["regular"], out var r) && r,
            SOP = bool.TryParse(query["SOP"], out var s) && s,
            Program = bool.TryParse(query["Program"], out var p) && p,
            OPPm = bool.TryParse(query["OPPm"], out var o) && o,
            INFm = bool.TryParse(query["INFm"], out var i) && i,
            roles = query["roles"].ToList()
        };

        // Last 14 days window
        var today = DateTime.UtcNow.Date;
        // Both the set of user ids and the status lookup use this 14-day window, today minus 13 up
        // to midnight after today.
        var startDateFeedback = today.AddDays(-13);
        var tomorrow = today.AddDays(1);

        // Resolve requested role names to role IDs
        var requestedRoles = heatMapFilters.roles ?? new List<string>();
        // Names must match role names as stored. Unmatched names add no id, and users are then
        // kept only through the link rows loaded below.
        var roleIds = await _context.Roles
            .Where(role => requestedRoles.Contains(role.Name))
            .Select(role => role.Id)
            .ToListAsync();

        // Which userIds have any onboarding in that window?
        var userIds = await _context.OnboardingAnalytics
            .Where(oa => oa.TimeStamp >= startDateFeedback && oa.TimeStamp < tomorrow)
            .Select(oa => oa.UserID)
            .Distinct()
            .ToListAsync();

        // Pull all users in one shot (only the columns read)
        var usersRaw = await _context.Users
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new TempUserDTO
            {
                Id = u.Id,
                TenantId = u.TenantId,
                UserName = u.UserName,
                CompanyId = u.CompanyId,
                Email = u.Email,
                FirstName = u.FirstName,
                LastName = u.LastName
            })
            .ToListAsync();

        // pull the pivot
        var uros = await _context.UserRoleOnboardings
            .Select(uro => new { uro.OnboardingId, uro.UserId, uro.RoleId, uro.InvitedAt })
            .ToListAsync();

        // keep only users linked to one of the requested roles
        var users = usersRaw
            .Where(u => roleIds.Any(roleId =>
                uros.Any(uro => uro.UserId == u.Id && uro.RoleId == roleId)
            ))
            .ToList();

        // Pull all onboardings ONCE
        var onboardings = await _context.Onboardings
            .Where(o => o.IsAvailable == true &&
                        ((o.type == "REGULAR" && heatMapFilters.regular) ||
                         (o.type == "SOP" && heatMapFilters.SOP) ||
                         (o.type == "PROGRAM" && heatMapFilters.Program) ||
                         (o.category == "OPP" && heatMapFilters.OPPm) ||
                         (o.category == "INF" && heatMapFilters.INFm)))
            .Select(o => new { o.Id, o.Name, o.Description })
            .ToListAsync();

        // Build a status-lookup: (onboardingId,userEmailLower) → latest status
        var statusDictionary = (await _context.OnboardingAnalytics.Include(oa => oa.User)
            .Where(oa => oa.TimeStamp >= startDateFeedback && oa.TimeStamp < tomorrow)
            .ToListAsync())
            .GroupBy(oa => new { oa.OnboardingId, email = oa.User?.Email.ToLower() })
            .Select(g => g.OrderByDescending(oa => oa.TimeStamp).First())
            .ToDictionary(
                oa => (oa.OnboardingId, oa.User?.Email.ToLower()),
                oa => oa.Type
            );

        // Compute the ordering
        var spaceOrder = _context.Spaces.OrderBy(x => x.OrdinalPosition).Select(x => x.Id).ToArray();
        var onboardingIdsToProcess = onboardings.Select(x => x.Id).ToList();

        // Each cell's status is the latest event type in the window for that onboarding and the
        // user's lower-cased email, mapped to 1 to 3, or 0 when there is none. Rows are ranked by
        // where the onboarding's id sits in the ordered space ids. Array.IndexOf gives -1 when the
        // id is absent, so such rows sort first, and OrderBy keeps their loaded order.
        var result = onboardings
            .Select(o => new
            {
                id = o.Id,
                name = o.Name,
                desc = o.Description,
                userArray = users.Select(u => new
                {
                    // the friendly name, or else the user name
                    name = GetFriendlyUserName(u),
                    // this user’s status for the onboarding
                    status = statusDictionary.TryGetValue((o.Id, u.Email.ToLower()), out var st)
                        ? MapStatusToValue(st.Value)
                        : 0
                }).ToList()
            })
            .OrderBy(x => Array.IndexOf(spaceOrder, x.id));

        // The result is a deferred ordered sequence, so GetFriendlyUserName and the status lookups
        // run per cell while the response is serialized.
        return Ok(result);
    }

    /// <summary>
    /// A pair of date-to-count maps, the same shape as the completion and start lookups built in
    /// this controller.
    /// </summary>
    public class TempGroupDTO
    {
        public Dictionary<DateTime, int> completionsLookup { get; set; }
        public Dictionary<DateTime, int> startedLookup { get; set; }
    }

    /// <summary>
    /// Maps a status to a heat map cell value: ASSIGNED gives 1, OPEN gives 2, COMPLETED gives 3,
    /// and any other value gives 0. AllOnboardingsHeatMapData passes st.Value, which is not
    /// nullable, so it binds here. There a cell with no event also gets 0.
    /// </summary>
    private int MapStatusToValue(OnboardingType.OnboardingTypeEnum status)
    {
        return status switch
        {
            OnboardingType.OnboardingTypeEnum.ASSIGNED => 1,
            OnboardingType.OnboardingTypeEnum.OPEN => 2, // this is the yellow color
            OnboardingType.OnboardingTypeEnum.COMPLETED => 3,
            _ => 0
        };
    }

    /// <summary>
    /// Builds completion and start series for week, month and year views from one set of latest
    /// events, and returns them as three POV/Last30/Last90 bundles.
    /// </summary>
    public async Task<IActionResult> OnboardingCompletions_summary()
    {
        // Buckets compare against the date part of timestamps and are counted back from this UTC
        // date.
        var today = DateTime.UtcNow.Date;

        // Latest-per-User from group of User and Status and Onboarding ID
        async Task<IEnumerable<OnboardingAnalytics>> GetLatestPerUserForStarted()
        {
            // Grouping by user, onboarding and type keeps the latest event of each type. A user
            // who opened and then completed a program therefore keeps one OPEN and one COMPLETED
            // row, and can count as a start and a completion on different days.
            return await _context.OnboardingAnalytics
                .Where(oa => oa.User != null && oa.Onboarding != null)
                .GroupBy(oa => new { UserId = oa.User!.Id, oa.OnboardingId, oa.Type })
                .Select(g => g
                    .OrderByDescending(oa => oa.TimeStamp)
                    .First()
                )
                .ToListAsync();
        }

        // Loaded once; every window below filters this same list in memory.
        var latestPerUser = await GetLatestPerUserForStarted();

        // weekly buckets
        DateTime startDateWeek = today.AddDays(-6);
        // Covers today minus 6 onward. There is no upper bound, but rows dated after today match
        // no bucket below.
        var analyticsAllWeek = latestPerUser
            .Where(oa => oa.TimeStamp.Date >= startDateWeek)
            .ToList();
        // Counts rows, not distinct users, so one user completing two onboardings on one day
        // counts 2.
        Dictionary<DateTime, int> completionsLookupWeek = analyticsAllWeek
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .GroupBy(oa => oa.TimeStamp.Date)
            .ToDictionary(g => g.Key, g => g.Count());
        // OPEN rows count as starts; ASSIGNED rows are not counted in any series.
        Dictionary<DateTime, int> startedLookupWeek = analyticsAllWeek
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .GroupBy(oa => oa.TimeStamp.Date)
            .ToDictionary(g => g.Key, g => g.Count());

        // monthly buckets
        DateTime startDateMonth = today.AddDays(-29);
        // Covers today minus 29 onward, matching the 30 buckets built below.
        var analyticsAllMonth = latestPerUser
            .Where(oa => oa.TimeStamp.Date >= startDateMonth)
            .ToList();
        // Keys are dates at midnight, matching the bucket dates from startDateMonth.AddDays.
        Dictionary<DateTime, int> completionsLookupMonth = analyticsAllMonth
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .GroupBy(oa => oa.TimeStamp.Date)
            .ToDictionary(g => g.Key, g => g.Count());
        // Same grouping as the completions, restricted to OPEN rows.
        Dictionary<DateTime, int> startedLookupMonth = analyticsAllMonth
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .GroupBy(oa => oa.TimeStamp.Date)
            .ToDictionary(g => g.Key, g => g.Count());

        // Seven buckets, today minus 6 through today, with zero where a day has no rows.
        var dataDailyWeek = Enumerable.Range(0, 7)
            .Select(i => startDateWeek.AddDays(i).Date)
            .Select(date => new
            {
                WeekLabel = date.ToString("MM/dd"),
                Timestamp = date,
                CompletionCount = completionsLookupWeek.TryGetValue(date, out var c) ? c : 0,
                StartCount = startedLookupWeek.TryGetValue(date, out var s) ? s : 0
            })
            .ToList();

        // Thirty buckets, today minus 29 through today.
        var dataDailyMonth = Enumerable.Range(0, 30)
            .Select(i => startDateMonth.AddDays(i).Date)
            .Select(date => new
            {
                WeekLabel = date.ToString("MM/dd"),
                Timestamp = date,
                CompletionCount = completionsLookupMonth.TryGetValue(date, out var c) ? c : 0,
                StartCount = startedLookupMonth.TryGetValue(date, out var s) ? s : 0
            })
            .ToList();

        // now “90” → “all of this year” → calendar months
        int year = today.Year;
        // This value has DateTimeKind.Unspecified; the comparisons below use only date parts.
        DateTime startDateYear = new DateTime(year, 1, 1);

        // only analytics in [startDateYear, today]
        var analyticsYear = latestPerUser
            .Where(oa => oa.TimeStamp.Date >= startDateYear && oa.TimeStamp.Date <= today)
            .ToList();

        // yearly aggregations by month
        var completionsLookupYear = analyticsYear
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .GroupBy(oa => new DateTime(oa.TimeStamp.Year, oa.TimeStamp.Month, 1))
            .ToDictionary(g => g.Key, g => g.Count());
        // Keys are the first of each month, matching the entries of monthsSoFar.
        var startedLookupYear = analyticsYear
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .GroupBy(oa => new DateTime(oa.TimeStamp.Year, oa.TimeStamp.Month, 1))
            .ToDictionary(g => g.Key, g => g.Count());

        // build only those months from January → current month
        //    exactly [Jan, Feb, …, currentMonth]
        var monthsSoFar = Enumerable.Range(0, today.Month)
            .Select(i => new DateTime(year, i + 1, 1))
            .ToList();

        // Has one entry per month from January through the current month, so in March it holds
        // three.
        var dataYear = monthsSoFar
            .Select(m => new
            {
                WeekLabel = m.ToString("MMM"),
                Timestamp = m,
                CompletionCount = completionsLookupYear.TryGetValue(m, out var c) ? c : 0,
                StartCount = startedLookupYear.TryGetValue(m, out var s) ? s : 0
            })
            .ToList();

        // build a 12-point list (Jan → Dec)
        var allYearMonths = Enumerable.Range(0, 12)
            .Select(i => new DateTime(startDateYear.Year, i + 1, 1))
            .ToList();

        // only look at analytics from Jan 1 → end of selected period
        var analyticsAllYear = latestPerUser
            .Where(oa => oa.TimeStamp.Date >= startDateYear && oa.TimeStamp.Date <= today)
            .ToList();

        // group by YYYY-MM (first of month) →  count / started
        Dictionary<DateTime, int> completionsLookupYear_year = analyticsAllYear
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED)
            .GroupBy(oa => new DateTime(oa.TimeStamp.Year, oa.TimeStamp.Month, 1))
            .ToDictionary(g => g.Key, g => g.Count());

        // analyticsAllYear uses the same filter as analyticsYear, so these lookups equal the ones
        // above. dataYear_year differs only in padding the later months of the year with zeros.
        Dictionary<DateTime, int> startedLookupYear_year = analyticsAllYear
            .Where(oa => oa.Type == OnboardingType.OnboardingTypeEnum.OPEN)
            .GroupBy(oa => new DateTime(oa.TimeStamp.Year, oa.TimeStamp.Month, 1))
            .ToDictionary(g => g.Key, g => g.Count());

        // build the 12-element chart, defaulting missing months to zero
        var dataYear_year = allYearMonths
            .Select(date => new
            {
                WeekLabel = date.ToString("MMM"), // "Jan" … "Dec"
                Timestamp = date.Date,
                CompletionCount = completionsLookupYear_year.TryGetValue(date, out var c) ? c : 0,
                StartCount = startedLookupYear_year.TryGetValue(date, out var s) ? s : 0
            })
            .ToList();


        // Assemble
        var payload = new
        {
            week = new
            {
                POV = dataDailyWeek,
                Last30 = dataDailyMonth,
                Last90 = dataYear
            },
            month = new
            {
                POV = dataDailyMonth,
                Last30 = dataDailyMonth,
                Last90 = dataYear
            },
            year = new
            {
                POV = dataYear_year,
                Last30 = dataDailyMonth,
                Last90 = dataYear
            }
        };

        // Every bundle shares the same Last30 (thirty days) and Last90 (months so far). Only POV
        // changes: seven days for week, the same thirty days for month, and twelve months for
        // year.
        return Ok(payload);
    }

    /// <summary>
    /// Returns the ids of onboardings whose IsAvailable is true; false and null are both left out.
    /// </summary>
    private async Task<List<int>> GetActiveOnboardingIdsAsync()
    {
        return await _context.Onboardings
            .Where(o => o.IsAvailable == true)
            .Select(o => o.Id)
            .ToListAsync();
    }

    /// <summary>
    /// The window runs back from today. The daily breakdown has 31 buckets, today minus 30 through
    /// today.
    /// </summary>
    public async Task<IActionResult> OnboardingAddOnCompletionSummary(int? onboardingId)
    {
        // All available onboardings are loaded once and then filtered per space in memory.
        var range = await _context.Onboardings
            .Where(o => o.IsAvailable == true)
            .ToListAsync();

        var today = DateTime.UtcNow.Date;
        // Together with today this spans 31 dates, and the analytics query below compares date
        // parts against both ends.
        var startOfRange = today.AddDays(-30);

        // Build one summary per space, in space order
        var result = _context.Spaces
            .OrderBy(x => x.OrdinalPosition)
            .ToList()
            .Select(x =>
            {
                // the SOPs belonging to this space
                var spaceSops = range
                    .Where(o => _context.OnboardingsInSpaces.Any(s => s.OnboardingId == o.Id && s.SpaceId == x.Id))
                    .Select(o => o.Id)
                    .ToList();

                // analytics→(Id, CompletedAt) for those SOPs
                var analyticsInSpace = _context.OnboardingAnalytics
                    .Where(a => a.User != null
                                && spaceSops.Contains(a.OnboardingId)
                                && a.Type == OnboardingType.OnboardingTypeEnum.COMPLETED
                                && a.TimeStamp.Date >= startOfRange
                                && a.TimeStamp.Date <= today)
                    .Select(a => new { a.OnboardingId, a.TimeStamp })
                    .ToList();

                // daily breakdown
                var daily = Enumerable.Range(0, 31)
                    .Select(day => startOfRange.AddDays(day))
                    .Select(date => new
                    {
                        name = date.ToString("ddd, MMM d"),
                        value = analyticsInSpace
                            .Where(c => c.TimeStamp.Date == date)
                            .Select(c => c.OnboardingId)
                            .Distinct()
                            .Count()
                    })
                    .ToArray();

                // totalCompletions counts the space's available onboardings, the same number as
                // spaceSops.Count, not completion events. uniqueUsers counts distinct users with
                // any link to those onboardings, whatever their status or date. Each Any over
                // OnboardingsInSpaces inside these in-memory filters is its own database query.
                // The outer Select is not materialized, so these queries run while the response is
                // serialized.
                return new
                {
                    Id = x.Id,
                    name = x.Title,
                    totalCompletions = range.Count(o => _context.OnboardingsInSpaces.Any(s => s.OnboardingId == o.Id && s.SpaceId == x.Id)),
                    uniqueUsers = _context.UserRoleOnboardings
                        .Where(uro => spaceSops.Contains(uro.OnboardingId))
                        .Select(uro => uro.UserId)
                        .Distinct()
                        .Count(),
                    // one row per SOP
                    responses = range
                        // only the SOPs in this space
                        .Where(o => spaceSops.Contains(o.Id))
                        // for each SOP…
                        .Select(o =>
                        {
                            // find the matching analytics (if any)
                            var a = analyticsInSpace.FirstOrDefault(j => j.OnboardingId == o.Id);
                            // a is the first completed row for the SOP in the window's unordered
                            // list, so Timestamp is not necessarily the latest completion. It is
                            // null when the SOP had no completion in the window.
                            return new
                            {
                                reference = new
                                {
                                    o.Id, // the SOP’s id
                                    Timestamp = a?.TimeStamp // DateTime or null
                                }
                            };
                        })
                        .ToList(),
                    daily = daily
                };
            });

        // Spaces appear in OrdinalPosition order. Each daily value counts distinct SOPs completed
        // that day, so three users finishing one SOP on the same day give 1.
        return Ok(result);
    }
}
