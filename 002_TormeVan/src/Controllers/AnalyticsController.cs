/*
 * Serves analytics endpoints over onboarding data. The write endpoints record that an onboarding
 * was opened or completed, and that a step got feedback or was resolved. The read endpoints turn
 * those rows into zero-filled weekly series, lists, a per-user heat map and a paged feed of
 * flagged steps. Completions and flags also trigger webhooks through the injected manager, and for
 * some of them an e-mail or a certificate check; these side effects run inside their own catches,
 * so a failure in them does not undo the stored analytics. The month reports use WeeksOfMonth so
 * that every week of the chosen month appears in the current culture's week numbering. Most
 * endpoints turn any exception into a 400 with no body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Threading.Tasks;
using Syridor.CodeKnight.Email;
using HotChocolate;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.FeatureManagement;
using Newtonsoft.Json.Linq;
using Serilog;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Migrations;
using TormeVan.Models;
using TormeVan.Webhooks;
using Task = System.Threading.Tasks.Task;


namespace TormeVan.Controllers
{   
    public partial class AnalyticsController : Controller
    {
        private readonly UserManager<AspNetUser> _userManager;

        /// <summary>
        /// EF Core context used by every action. OnboardingStep relies on its change tracking: the
        /// step row and any onboarding completion row are added first and then written together by
        /// one SaveChangesAsync.
        /// </summary>
        private ApplicationDbContext _context;

        /// <summary>
        /// Called with an event type and an anonymous payload object; the shown calls use
        /// SOP_COMPLETED, STEP_COMPLETED and STEP_FLAGGED.
        /// </summary>
        private WebHookManager _webHookManager;

        /// <summary>
        /// All collaborators come from dependency injection, and the controller keeps no state of
        /// its own beyond these three fields.
        /// </summary>
        public AnalyticsController(UserManager<AspNetUser> userManager, ApplicationDbContext context, WebHookManager webHookManager)
        {
            _userManager = userManager;
            _context = context;
            _webHookManager = webHookManager;
        }

        /// <summary>The week numbers of a month's days in order: January 1 may lie in last year's final week.</summary>
        private static List<int> WeeksOfMonth(DateTime startDate, DateTime endDate, CultureInfo culture) =>
            Enumerable.Range(0, endDate.Day).Select(day => culture.Calendar.GetWeekOfYear(startDate.AddDays(day), culture.DateTimeFormat.CalendarWeekRule, culture.DateTimeFormat.FirstDayOfWeek)).Distinct().ToList();

        /// <summary>Whether an e-mail is the signed-in caller's own, the only one a caller may record under.</summary>
        private bool IsCallersEmail(string email) =>
            email.Equals(User.FindFirst(ClaimTypes.Email)?.Value, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Records one onboarding event of the given type. The user is keyed by UserEmail or, when
        /// that is absent or empty, by the X-Anonymous-Id header. Because the action has no
        /// [Authorize], an unauthenticated caller succeeds as long as one of the two identifiers is
        /// present. Example: no UserEmail and a header of "abc" stores UserID "abc"; if neither is
        /// given, the result is 403. On success the action returns the row count from SaveChanges.
        /// </summary>
        [HttpPost]
        [Route("api/analytics/OpenedOnboarding")]  
        public async Task<IActionResult> OpenedOnboarding(
    [FromQuery] int OnboardingId,
    int OnboardingType,
    string? UserEmail = null)
        {
            // Any exception outside the inner webhook block, such as a database error in Find or
            // SaveChanges, ends in a 400 with no body.
            try
            {
                // Pick userId from param or header
                string? userId = UserEmail;
                // A signed-in caller records only under their own e-mail
                if (User.Identity?.IsAuthenticated == true && UserEmail != null && !IsCallersEmail(UserEmail))
                    return Forbid();
                // This fallback applies only when an empty or missing UserEmail got past the
                // ownership check above.
                if (string.IsNullOrEmpty(userId))
                {
                    // If the header is repeated, only its first value is used.
                    var anonIdHeader = Request.Headers["X-Anonymous-Id"].FirstOrDefault();
                    if (!string.IsNullOrEmpty(anonIdHeader))
                        userId = anonIdHeader;
                }

                // When no identifier is found at all, the response is 403 rather than 400.
                if (string.IsNullOrEmpty(userId))
                    return Forbid();

                // Binding errors, such as a non-numeric OnboardingId, land in ModelState and come
                // back as a 400 that includes them.
                if (!ModelState.IsValid) return BadRequest(ModelState);

                // Find looks at tracked entities before it queries by primary key. The onboarding
                // is loaded here only to confirm that it exists.
                var onboarding = _context.Onboardings.Find(OnboardingId);
                if (onboarding == null)
                    return BadRequest("No such onboarding.");

                // The int OnboardingType is cast straight to the enum. TimeStamp uses local server
                // time, the same clock the report endpoints use when they build their
                // DateTime.Now-based ranges.
                var opened = new OnboardingAnalytics()
                {
                    UserID = userId,
                    OnboardingId = OnboardingId,
                    Type = (Enums.OnboardingType.OnboardingTypeEnum)OnboardingType,
                    TimeStamp = DateTime.Now
                };

                _context.OnboardingAnalytics.Add(opened);
                // The row is saved before the completion side effects run, so it stays stored even
                // if the webhook or certificate step throws. The returned count is normally 1.
                var result = _context.SaveChanges();

                // Only for a completion, process webhook and check certificate
                if ((Enums.OnboardingType.OnboardingTypeEnum)OnboardingType == Enums.OnboardingType.OnboardingTypeEnum.COMPLETED)
                {

                        // Call webhook with userId (email or anon id)
                    try
                    {
                        // The payload carries the same identifier that was stored, which can be an
                        // anonymous header value rather than an e-mail.
                        var webhookData = new { OnboardingId, UserId = userId };

                        _webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.SOP_COMPLETED, webhookData);

                        // Runs only after this completion row has been saved; its exceptions fall
                        // into the catch below together with webhook errors.
                        await CheckAndIssueCertificate(OnboardingId, userId);
                    }
                    catch (Exception webhookEx)
                    {
                        // Errors here go to the console rather than Serilog, and the request still
                        // answers 200 with the saved row count.
                        Console.WriteLine("Error in webhook or certificate check: " + webhookEx.Message);
                    }
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }
        
        /// <summary>
        /// Checks that OnboardingId names an existing onboarding, returning 400 if not. It then
        /// returns every onboarding that has no OnboardingAnalytics row of any type or date.
        /// </summary>
        [Authorize]
        [HttpGet("api/analytics/GetSortedOnboardings")]
        public async Task<IActionResult> SortedOnboarding([FromQuery] int OnboardingId, int OnboardingType, string? UserEmail = null)
        {
            try
            {
                if (!ModelState.IsValid) return BadRequest(ModelState);

                var onboarding = _context.Onboardings.Find(OnboardingId);
                if (onboarding == null)
                    return BadRequest("No such onboarding.");

                // The Any subquery stays inside the EF expression, so the filter runs in the
                // database as part of a single query instead of loading the analytics table.
                var onboardings = _context.Onboardings
                    .Where(o => !_context.OnboardingAnalytics
                        .Any(oa => oa.OnboardingId == o.Id))
                    .ToList();

                return Ok(onboardings);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Records feedback on one step for the caller. The caller is keyed by the "id" claim, or
        /// by UserEmail when that matches their e-mail claim. Repeating a completion removes the
        /// earlier one instead of adding another. A null Reason takes the completion path: it fires
        /// STEP_COMPLETED and, on the last missing step, also adds an onboarding COMPLETED row and
        /// fires SOP_COMPLETED. A non-null Reason takes the flag path: it e-mails the configured
        /// recipients and fires STEP_FLAGGED.
        /// </summary>
        [Authorize]
        [HttpPost("api/analytics/OnboardingStep")]
        public async Task<IActionResult> OnboardingStep(
            [FromQuery] int OnboardingId, 
            string StepId, 
            int FeedbackType,
            string? Reason = null,
            string? UserEmail = null)
        {
            try
            {
                if (HttpContext.User == null && UserEmail == null)
                    return Forbid();

                // The "id" claim is the default key. A matching UserEmail replaces it, so step
                // rows can be keyed either by user id or by e-mail depending on how the call is
                // made.
                string UserId = User.FindFirst("id")?.Value;

                if (UserEmail != null)
                {
                    if (!IsCallersEmail(UserEmail))
                        return Forbid();
                    UserId = UserEmail;
                }

                // With no "id" claim and no UserEmail, the request is refused with 403.
                if (UserId == null)
                    return Forbid();

                if (!ModelState.IsValid) return BadRequest(ModelState);

                var onboarding = _context.Onboardings.Find(OnboardingId);
                if (onboarding == null)
                    return BadRequest("No such onboarding.");

                // The FeedbackType term does not depend on the row, so this Any is true only for a
                // COMPLETED request that repeats an existing completion by this user. Rows are
                // matched on StepId and UserId alone, not on OnboardingId. All other feedback
                // falls through and is appended as a new row.
                if (_context.OnboardingStepAnalytics.Any(x => x.StepId == StepId && x.UserId == UserId && x.Type == Enums.FeedbackType.Type.COMPLETED && (Enums.FeedbackType.Type)FeedbackType == Enums.FeedbackType.Type.COMPLETED))
                {
                    // ExecuteDeleteAsync issues a DELETE directly in the database and bypasses
                    // change tracking. Every matching completion row is removed, which returns the
                    // step to not completed; no row is added and no webhook fires on this path.
                    await _context.OnboardingStepAnalytics
                    .Where(x => x.StepId == StepId && x.UserId == UserId && x.Type == Enums.FeedbackType.Type.COMPLETED)
                    .ExecuteDeleteAsync();

                    return Ok();
                }

                // The row is only tracked at this point. It is written by the SaveChangesAsync at
                // the end, after the webhooks and e-mail have run.
                var step = new OnboardingStepAnalytics()
                {
                    UserId = UserId,
                    OnboardingId = OnboardingId,
                    StepId = StepId,
                    Type = (Enums.FeedbackType.Type)FeedbackType,
                    Timestamp = DateTime.Now,
                    Reason = Reason,

                };

                _context.OnboardingStepAnalytics.Add(step);

                // Check Webhooks
                try
                {
                    // The onboarding is read again for the payload. If this or anything else in
                    // the block throws, the catch below logs it and the step row is still saved.
                    var onboardingEntity = _context.Onboardings.FirstOrDefault(o => o.Id == OnboardingId);
                    var data = new { Step = step, Onboarding = new { onboardingEntity.Id, onboardingEntity.Name, step.Reason } };

                    // A null Reason selects the completion path whatever FeedbackType was sent.
                    // Any non-null Reason, even an empty string, selects the flag path.
                    if (Reason == null)
                    {
                        // Completion webhook
                        _webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.STEP_COMPLETED, data);

                        // Both counts are scoped to this onboarding. The completion count covers
                        // only this user's saved COMPLETED rows.
                        var stepCount = _context.OnboardingSteps.Count(s => s.OnboardingId == OnboardingId);
                        var completionAnalyticsCount = _context.OnboardingStepAnalytics.Count(s => s.OnboardingId == OnboardingId && s.UserId == UserId && s.Type == Enums.FeedbackType.Type.COMPLETED);

                        // The new step row is not saved yet, so it is missing from the count, and
                        // the +1 accounts for it. Example: 5 steps and 4 saved completions means
                        // this call finishes the onboarding.
                        if (stepCount == completionAnalyticsCount + 1)
                        {
                            // Add analytics record for onboarding completion
                            var onboardingAnalytics = new OnboardingAnalytics()
                            {
                                UserID = UserId,
                                OnboardingId = OnboardingId,
                                Type = Enums.OnboardingType.OnboardingTypeEnum.COMPLETED,
                                TimeStamp = DateTime.Now
                            };
                            // This row goes into the same tracker, so the final SaveChangesAsync
                            // writes it together with the step row.
                            _context.OnboardingAnalytics.Add(onboardingAnalytics);

                            // Call the webhook for completed onboarding
                            var webhookData = new { OnboardingId, UserId };
                            // The webhook is dispatched before SaveChangesAsync runs, with the
                            // same payload shape that OpenedOnboarding sends.
                            _webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.SOP_COMPLETED, webhookData);
                        }
                    }
                    else
                    {
                        
                        #region Send out body parameters to trigger Email
                        // System settings supply the recipients for flag e-mails. This call sits
                        // outside the inner try, so if it throws, the outer catch handles it and
                        // STEP_FLAGGED is not fired.
                        var config = AdminActionsController.GetSystemSettingsConfig();
                        try
                        {
                            var requestDocumentationEmails = config.FeatureManagement.RequestDocumentionEmails;

                            var propagatingData = new JObject();
                            // Links to the step's PDF view using the current request's scheme and
                            // host. ResolveFlaggedStep builds its link the same way.
                            propagatingData["STEP_URL"] = $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/pages/pdf-view?oid={OnboardingId}&stepId={StepId}";
                            // UserId is the "id" claim or the caller's e-mail, depending on how
                            // the caller was identified above.
                            propagatingData["EMAIL"] = UserId;
                            propagatingData["COMMENT"] = Reason ?? string.Empty;


                            // Uses the StepFlagged template; its placeholders are the three keys
                            // set above.
                            EmailManager.SendEmailWithTemplate(requestDocumentationEmails, "[MelvoVel] A step has been flagged.", "StepFlagged", propagatingData);
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged without the exception details, and the flag
                            // webhook below still fires.
                            Log.Error("[EMAIL] Error sending webhook email.");
                        }
                        #endregion

                        // Flag webhook
                        _webHookManager.CallRelatedWebhooks(WebhookEventType.EventType.STEP_FLAGGED, data);

                    }
                }
                catch (Exception webhookEx)
                {
                    // Log webhook errors but don't fail the main operation
                    Console.WriteLine("Error in OnboardingStep webhook: " + webhookEx.Message);
                }

                // Writes the step row and any onboarding completion row in one call. If this
                // throws, the response is 400, even though webhooks may already have been
                // dispatched.
                await _context.SaveChangesAsync();
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }


        /// <summary>
        /// Marks one step feedback row, chosen by its primary key, as resolved by the caller's
        /// e-mail and stores the comment. When notify_reporter is set, it also e-mails the row's
        /// UserId. The row is saved before the e-mail is queued, so a failed notification never
        /// reverts the resolution.
        /// </summary>
        [Authorize]
        [HttpPost("api/analytics/ResolveFlaggedStep")]
        public async Task<IActionResult> ResolveFlaggedStep(string resolveComment, int stepId, bool notify_reporter)
        {
            try
            {
                // Only the e-mail claim identifies the resolver here; having just an "id" claim
                // leads to 403.
                string userEmail = User.FindFirst(ClaimTypes.Email)?.Value;
                if (userEmail == null)
                {
                    return Forbid();
                }

                // stepId is the analytics row's Id, not the StepId string that OnboardingStep
                // matches on. If no row has this Id, setting the properties below throws and the
                // catch returns 400.
                var step = await _context.OnboardingStepAnalytics.FirstOrDefaultAsync(osp=> osp.Id == stepId);
                step.ResolvedBy = userEmail;
                step.Resolved = true;
                step.ResolvedComment = resolveComment;

                await _context.SaveChangesAsync();
                if (notify_reporter)
                {
                    // Builds the HTML body, which quotes the resolve comment and links back to the
                    // step's PDF view with the row's OnboardingId and StepId. Host goes into the
                    // template data as well.
                    JObject requestObject = JObject.FromObject(new
                    {
                        Body = $@"
                            <p style='font-size:14px; color:#333;'>
                                A step you reported recently was resolved with the following comment:
                            </p>
                            <div style='border:1px solid #ccc; padding:15px; border-radius:5px; background-color:#f9f9f9; font-size:14px; color:#000;'>
                                <div style='margin-bottom:15px;'>{resolveComment}</div>
                                <a href='{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/pages/pdf-view?oid={step.OnboardingId}&stepId={step.StepId}'
                                   style='font-size:14px; color:#633c92; text-decoration:underline; display:inline-block;'>
                                    View Step
                                </a>
                            </div>
                        ",
                        Host = HttpContext.Request.Host,
                        DisplayedAction = "Cool | Not cool"
                    });


                    // The e-mail is fire-and-forget: the response does not wait for it, and the
                    // empty catch discards any exception. The recipient is the row's UserId, which
                    // is an e-mail only when the step was recorded under one.
                    _ = Task.Run(() =>
                    {
                    try
                    {
                        EmailManager.SendEmailWithTemplate(
                            new List<string> { step.UserId },
                            "[MelvoVel] A step you reported has been recently resolved",
                            "StepResolved",
                            requestObject
                        );
                    }
                    catch
                    {
                        }
                    });
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Counts BLOCKED step feedback for each week of the chosen month of the current year.
        /// Every week of the month is returned, with 0 for weeks that have no rows.
        /// </summary>
        [Authorize]
        [HttpGet("api/analytics/GetOnboardingData")]
        public async Task<IActionResult> GetOnboardingData([FromQuery]int OnboardingType, int SelectedMonth)
        {

            // Requires an "id" claim; without one the request is refused with 403.
            var userId = User.FindFirst("id")?.Value;

            if (userId == null)
                return Forbid();

            if (!ModelState.IsValid) return BadRequest(ModelState);

            // Month must be between 1 and 12. The year always comes from the server's local clock.
            if (SelectedMonth < 1 || SelectedMonth > 12) return BadRequest("No such month.");

            // startDate is midnight on the 1st and endDate is midnight on the last day. Example:
            // for February in a non-leap year, endDate is the 28th.
            var startDate = new DateTime(DateTime.Now.Year, SelectedMonth, 1);
            var endDate = startDate.AddMonths(1).AddDays(-1);

            // Designated culture
            var culture = CultureInfo.CurrentCulture;
            var calendar = culture.Calendar;

            // Week numbers follow the current thread culture's calendar, week rule and first day
            // of week, so the same rows can fall into different weeks under different cultures.
            var weekList = WeeksOfMonth(startDate, endDate, culture);

            // endDate.AddDays(1) moves the exclusive upper bound to the next month's first
            // midnight, which keeps the whole last day. Matching rows are loaded into memory
            // before grouping.
            var opened = _context.OnboardingStepAnalytics
                .Where(s => s.Type == Enums.FeedbackType.Type.BLOCKED && (s.Timestamp >= startDate && s.Timestamp < endDate.AddDays(1)))
                .ToList();

            // Grouping runs in memory on the loaded list, using the same week numbering that
            // WeeksOfMonth used for weekList, so the keys line up.
            var tasksByWeek = opened
                .GroupBy(t => calendar.GetWeekOfYear(t.Timestamp, culture.DateTimeFormat.CalendarWeekRule, culture.DateTimeFormat.FirstDayOfWeek))
                .OrderBy(g => g.Key)
                .Select(g => new WeekCountDTO{WeekNumber = g.Key, Count = g.Count()})
                .ToList();

            // Zero-fill step. Example: a five-week month with three rows, all in its second week,
            // gives counts [0, 3, 0, 0, 0] keyed by the culture's week numbers.
            var openedPerWeek = weekList.Select(week => new WeekCountDTO {WeekNumber = week, Count = tasksByWeek.Any(w => w.WeekNumber == week) ? tasksByWeek.FirstOrDefault(w => w.WeekNumber == week).Count : 0}).ToList();

            // The total is the sum of the weekly counts, so it matches the number of rows loaded.
            var data = new OnboardingDataDTO
            {
                NumberOfOpenedOrClosedOnboardings = tasksByWeek.Sum(t => t.Count),
                OpenedPerWeek = openedPerWeek
            };

            return Ok(data);
        }

        /// <summary>
        /// Uses the same BLOCKED filter, month window and zero-filled week list as
        /// GetOnboardingData, and returns its result in the same DTO shape.
        /// </summary>
        [Authorize]
        [HttpGet("api/analytics/GetFlaggedData")]
        public async Task<IActionResult> GetFlaggedData( int SelectedMonth)
        {
            var userId = User.FindFirst("id")?.Value;

            if (userId == null)
                return Forbid();

            if (!ModelState.IsValid) return BadRequest(ModelState);

            if (SelectedMonth < 1 || SelectedMonth > 12) return BadRequest("No such month.");

            var startDate = new DateTime(DateTime.Now.Year, SelectedMonth , 1);
            var endDate = startDate.AddMonths(1).AddDays(-1);

            // Designated culture
            var culture = CultureInfo.CurrentCulture;
            var calendar = culture.Calendar;

            var weekList = WeeksOfMonth(startDate, endDate, culture);

            var flagged = _context.OnboardingStepAnalytics
                .Where(s =>  s.Type == FeedbackType.Type.BLOCKED && (s.Timestamp >= startDate && s.Timestamp < endDate.AddDays(1)))
                .ToList();

            var flagsByWeek = flagged
               .GroupBy(t => calendar.GetWeekOfYear(t.Timestamp, culture.DateTimeFormat.CalendarWeekRule, culture.DateTimeFormat.FirstDayOfWeek))
               .OrderBy(g => g.Key)
               .Select(g => new WeekCountDTO { WeekNumber = g.Key, Count = g.Count() })
               .ToList();

            // Every week in weekList gets an entry, taking the grouped count or 0 when that week
            // had no flags.
            var flaggedPerWeek = weekList.Select(week => new WeekCountDTO { WeekNumber = week, Count = flagsByWeek.Any(w => w.WeekNumber == week) ? flagsByWeek.FirstOrDefault(w => w.WeekNumber == week).Count : 0 }).ToList();

            var data = new OnboardingDataDTO
            {
                NumberOfOpenedOrClosedOnboardings = flagsByWeek.Sum(t => t.Count),
                OpenedPerWeek = flaggedPerWeek
            };
             
            return Ok(data);
        }

        /// <summary>
        /// Returns two weekly series of COMPLETED step rows for the chosen month. The first counts
        /// every completion. The second counts, for each week, the distinct users who completed at
        /// least one step in it.
        /// </summary>
        [Authorize]
        [HttpGet("api/analytics/GetEngagedUsers")]
        public async Task<IActionResult> GetEngagedUsers(int SelectedMonth)
        {
            var userId = User.FindFirst("id")?.Value;

            if (userId == null)
                return Forbid();

            if (!ModelState.IsValid) return BadRequest(ModelState);

            if (SelectedMonth < 1 || SelectedMonth > 12) return BadRequest("No such month.");

            var startDate = new DateTime(DateTime.Now.Year, SelectedMonth, 1);
            var endDate = startDate.AddMonths(1).AddDays(-1);

            // Designated culture
            var culture = CultureInfo.CurrentCulture;
            var calendar = culture.Calendar;

            var weekList = WeeksOfMonth(startDate, endDate, culture);

            var opened = _context.OnboardingStepAnalytics
                .Where(s => s.Type == FeedbackType.Type.COMPLETED && (s.Timestamp >= startDate && s.Timestamp < endDate.AddDays(1)))
                .ToList();

            var tasksByWeekAll = opened
                .GroupBy(t => calendar.GetWeekOfYear(t.Timestamp, culture.DateTimeFormat.CalendarWeekRule, culture.DateTimeFormat.FirstDayOfWeek))
                .OrderBy(g => g.Key)
                .Select(g => new WeekCountDTO { WeekNumber = g.Key, Count = g.Count() })
                .ToList();

            var openedPerWeekAll = weekList.Select(week => new WeekCountDTO { WeekNumber = week, Count = tasksByWeekAll.Any(w => w.WeekNumber == week) ? tasksByWeekAll.FirstOrDefault(w => w.WeekNumber == week).Count : 0 }).ToList();


            // Unique

            var userIdGroups = opened.GroupBy(x => x.UserId).ToList();

            // adding unique weeks
            var scaffold = userIdGroups.ToDictionary(
                u => u.Key,
                u => weekList.ToDictionary(w => w, w => 0)
            );

            // scaffold starts each user at 0 for every week of weekList. This loop then tallies
            // each user's completions into their own weeks.
            foreach (var group in userIdGroups)
            {
                foreach (var onboarding in group)
                {
                    int weekOfYear = calendar.GetWeekOfYear(
                        onboarding.Timestamp,
                        culture.DateTimeFormat.CalendarWeekRule,
                        culture.DateTimeFormat.FirstDayOfWeek
                    );

                    // Every row falls on a day of the month, and WeeksOfMonth covered each of
                    // those days, so this guard only skips weeks that are not in the scaffold.
                    if (scaffold[group.Key].ContainsKey(weekOfYear))
                    {
                        scaffold[group.Key][weekOfYear]++;
                    }
                 }
            }

            // A user contributes a week once if their counter there is above 0, so each weekly
            // count is a number of distinct users. Example: user A with 3 completions in week 10
            // and user B with 1 gives all = 4 and unique = 2.
            var tasksByWeekUnique = scaffold
                .Values
                .SelectMany(weeks => weeks.Where(w => w.Value > 0).Select(w => w.Key))
                .GroupBy(weekNumber => weekNumber)
                .Select(group => new WeekCountDTO { WeekNumber = group.Key, Count = group.Count() })
                .ToList();

            var openedPerWeekUnique = weekList.Select(week => new WeekCountDTO { WeekNumber = week, Count = tasksByWeekUnique.Any(w => w.WeekNumber == week) ? tasksByWeekUnique.FirstOrDefault(w => w.WeekNumber == week).Count : 0 }).ToList();

            var dataAll = new OnboardingDataDTO
            {
                NumberOfOpenedOrClosedOnboardings = tasksByWeekAll.Sum(t => t.Count),
                OpenedPerWeek = openedPerWeekAll
            };

            // The unique total adds the weekly distinct-user counts, so a user active in two weeks
            // counts twice.
            var dataUnique = new OnboardingDataDTO
            {
                NumberOfOpenedOrClosedOnboardings = tasksByWeekUnique.Sum(t => t.Count),
                OpenedPerWeek = openedPerWeekUnique
            };

            return Ok(new { allCompletedOnboardings = dataAll, uniqueCompletedOnboardings = dataUnique});
        }

        /// <summary>
        /// Lists onboardings that have rows of the given type this calendar year, followed by
        /// onboardings with no rows of any type this year. AsEnumerable moves the joins into
        /// memory, so the joined tables are read in full.
        /// </summary>
        [Authorize]
        [HttpGet("api/analytics/GetLatestOnboardings")]
        public async Task<IActionResult> GetLatestOnboardings(int type = 1)
        {
            try
            {
                var onboardingsWithAnalytics = (
                    from analytics in _context.OnboardingAnalytics.AsEnumerable()
                    join onboarding in _context.Onboardings on analytics.OnboardingId equals onboarding.Id
                    join owner in _context.Users on onboarding.Owner equals owner.Id into ownerGroup
                    from owner in ownerGroup.DefaultIfEmpty()
                    join role in _context.Roles on onboarding.Role equals role.Id into roleGroup
                    from role in roleGroup.DefaultIfEmpty()
                    where
                        analytics.TimeStamp >= new DateTime(DateTime.Now.Year, 1, 1) &&
                        analytics.TimeStamp <= new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59) &&
                        analytics.Type == (Enums.OnboardingType.OnboardingTypeEnum)type
                    group new { analytics, owner, role } by onboarding.Id into g
                    select new LatestOnboardingDTO
                    {
                        // name is the role's name, or null when the onboarding has no matching
                        // role. startDate comes from whichever row comes first in the group.
                        // numberOfSteps counts the group's analytics rows of this type.
                        name = g.First().role?.Name,
                        startDate = g.First().analytics.TimeStamp.Date,
                        numberOfSteps = g.Count()
                    })
                    .ToList();

                // Excludes any onboarding with a row of any type this year. So an onboarding that
                // has only rows of a type other than the requested one this year appears in
                // neither list.
                var onboardingsWithoutAnalytics = (
                        from onboarding in _context.Onboardings.AsEnumerable()
                        where !(
                            (from analytics in _context.OnboardingAnalytics.AsEnumerable()
                             where
                                 analytics.TimeStamp >= new DateTime(DateTime.Now.Year, 1, 1) &&
                                 analytics.TimeStamp <= new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59)
                             select analytics.OnboardingId)
                             .Contains(onboarding.Id)
                        )
                        group onboarding by onboarding.Id
                        into g
                        select new LatestOnboardingDTO
                        {
                            // Each group holds exactly one onboarding, so Max simply returns its
                            // Name and its LastModified date; numberOfSteps is fixed at 0.
                            name = g.Max(x => x.Name),
                            startDate = g.Max(x => x.LastModified).Date,
                            numberOfSteps = 0
                        })
                    .ToList();

                // Onboardings with analytics come first, then those without.
                var result = onboardingsWithAnalytics.Concat(onboardingsWithoutAnalytics).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Groups this year's analytics by onboarding, optionally keeping only onboardings with the
        /// given role. Each group is labeled with the owner's name and the role, and onboardings
        /// with no analytics this year are listed after them. Like GetLatestOnboardings, the joins
        /// run in memory over whole tables.
        /// </summary>
        [Authorize]
        [HttpGet("api/analytics/GetOnboardingsByRole")]
        public async Task<IActionResult> GetOnboardingsByRole(string? roleId = null)
        {
            try
            {
                var onboardingsWithAnalytics = (from analytics in _context.OnboardingAnalytics.AsEnumerable()
                                                      where analytics.TimeStamp >= new DateTime(DateTime.Now.Year, 1, 1) &&
                                                      analytics.TimeStamp <= new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59)
                                                      join onboarding in _context.Onboardings on analytics.OnboardingId equals onboarding.Id into onboardingGroup
                                                      from onboarding in onboardingGroup.DefaultIfEmpty()
                                                      where !string.IsNullOrEmpty(roleId) ? onboarding.Role == roleId : true
                                                      join owner in _context.Users on onboarding.Owner equals owner.Id into ownerGroup
                                                      from owner in ownerGroup.DefaultIfEmpty()
                                                      join role in _context.Roles on onboarding.Role equals role.Id into roleGroup
                                                      from role in roleGroup.DefaultIfEmpty()
                                                      group new { analytics, onboarding, owner, role } by analytics.OnboardingId into g
                                                      select new OnboardingsByRoleDTO
                                                      {
                                                          // Name tries, in order: the owner's DisplayName,
                                                          // then "First Last" when either part is set, then
                                                          // the owner's e-mail, and "User id" plus the first
                                                          // row's UserID when there is no owner. Example:
                                                          // blank DisplayName, FirstName "Jo" and blank
                                                          // LastName gives "Jo " with a trailing space.
                                                          // Created is the earliest timestamp in the group.
                                                          // NumberOfSteps runs one extra database count per
                                                          // group, covering all years and types for the first
                                                          // row's user.
                                                          Name = g.First().owner != null 
                                                              ? (string.IsNullOrWhiteSpace(g.First().owner.DisplayName)
                                                              ? ((string.IsNullOrWhiteSpace(g.First().owner.FirstName) && string.IsNullOrWhiteSpace(g.First().owner.LastName)) 
                                                                  ? $"{g.First().owner.Email}"
                                                                  : $"{g.First().owner.FirstName} {g.First().owner.LastName}")
                                                              : g.First().owner.DisplayName) : $"User id {g.First().analytics.UserID}",
                                                          Role = g.First().role?.Name,
                                                          Created = g.Min(x => x.analytics.TimeStamp).Date,
                                                          NumberOfSteps = _context.OnboardingAnalytics
                                                          .Count(x => x.OnboardingId == g.First().analytics.OnboardingId && x.UserID == g.First().analytics.UserID)
                                                      })
                                          .ToList();


                // The exclusion subquery checks for rows of any type this year, the same rule as
                // in GetLatestOnboardings.
                var onboardingsWithoutAnalytics = (from onboarding in _context.Onboardings.AsEnumerable()
                                                         where !((
                                                             from analytics in _context.OnboardingAnalytics.AsEnumerable()
                                                             where analytics.TimeStamp >= new DateTime(DateTime.Now.Year, 1, 1) &&
                                                             analytics.TimeStamp <= new DateTime(DateTime.Now.Year, 12, 31, 23, 59, 59)
                                                             select analytics.OnboardingId
                                                         ).Contains(onboarding.Id))
                                                         join owner in _context.Users on onboarding.Owner equals owner.Id into ownerGroup
                                                         from owner in ownerGroup.DefaultIfEmpty()
                                                         join role in _context.Roles on onboarding.Role equals role.Id into roleGroup
                                                         from role in roleGroup.DefaultIfEmpty()
                                                         where !string.IsNullOrEmpty(roleId) ? onboarding.Role == roleId : true
                                                         select new OnboardingsByRoleDTO
                                                         {
                                                             // Uses the same name fallback, ending with the
                                                             // onboarding's Owner id when no user matches.
                                                             // Created is the date part of LastModified, and
                                                             // NumberOfSteps is 0.
                                                             Name = owner != null
                                                              ? (string.IsNullOrWhiteSpace(owner.DisplayName)
                                                              ? ((string.IsNullOrWhiteSpace(owner.FirstName) && string.IsNullOrWhiteSpace(owner.LastName))
                                                                  ? $"{owner.Email}"
                                                                  : $"{owner.FirstName} {owner.LastName}")
                                                              : owner.DisplayName) : $"User id {onboarding.Owner}",
                                                             Role = role?.Name,
                                                             Created = onboarding.LastModified.Date,
                                                             NumberOfSteps = 0
                                                         }).ToList();

                // Concat stays lazy over the two lists and is enumerated when the response is
                // serialized.
                var result = onboardingsWithAnalytics.Concat(onboardingsWithoutAnalytics);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Ranks up to 30 users by COMPLETED onboarding rows inside the filter window. Candidates
        /// come from the top 30 all-time completers, role-filtered when RoleId is set, whose
        /// LastLoginDate falls in the window. The rows counted for the ranking cover every
        /// onboarding these users touched in the window, regardless of role.
        /// </summary>
        [Authorize]
        [HttpPost("api/analytics/GetUserWithMostaCompletedOnboardings")]
        public async Task<IActionResult> GetUserWithMostaCompletedOnboardings([FromBody] HeatMapFilters filters)
        {
            try
            {
                // pre-filter good users
                var allAnalytics = await _context.OnboardingAnalytics.Where(x => filters.RoleId == null ? true : _context.Onboardings.Any(onb => onb.Id == x.OnboardingId && onb.Role == filters.RoleId)).ToListAsync();
                // Takes the top 30 by all-time completion count. OrderByDescending is stable, so
                // users tied at the cut-off are kept in the order GroupBy produced them.
                var validUserIdsByCount = allAnalytics.Where(x => x.Type == Enums.OnboardingType.OnboardingTypeEnum.COMPLETED).GroupBy(x => x.UserID).Select(x => new { key = x.Key, count = x.Count() }).OrderByDescending(x => x.count).Select(x => x.key).Take(30).ToHashSet();
                // Both ends of the LastLoginDate window are inclusive.
                var validUserIdsByLogin = (await _context.Users.Where(x => validUserIdsByCount.Contains(x.Id) && x.LastLoginDate >= filters.StartDate && x.LastLoginDate <= filters.EndDate).ToListAsync()).Select(x => x.Id).ToHashSet();


                var periodAnalytics = await _context.OnboardingAnalytics
                .Where(x => x.TimeStamp >= filters.StartDate && x.TimeStamp <= filters.EndDate && validUserIdsByLogin.Contains(x.UserID))
                .ToListAsync();

                // onboardings is the distinct set of onboardings these users touched in the
                // window. Its Count is the denominator and the base for the two achievement fields
                // below.
                var taskIds = periodAnalytics.Select(t=>t.OnboardingId).ToHashSet();
                var onboardings = await _context.Onboardings.Where(x=> taskIds.Contains(x.Id)).ToListAsync();
                var tempUsers = new List<TempUserDTO>();
                
                // Ranks by COMPLETED rows in the window. A user whose rows in the window are all
                // of other types still appears with 0 if there is room in the top 30.
                var topUsers = periodAnalytics
                    .GroupBy(x => x.UserID)
                    .Select(g => new
                    {
                        UserId = g.Key,
                        CompletedOnboardings = g.Count(x => x.Type == Enums.OnboardingType.OnboardingTypeEnum.COMPLETED)
                    })
                    .OrderByDescending(x => x.CompletedOnboardings)
                    .Take(30)
                    .ToList().Select(x => { 
                        // Runs one synchronous user query per ranked entry, inside the Select.
                        var user = _context.Users.FirstOrDefault(u => u.Id == x.UserId); 
                        
                        tempUsers.Add(new TempUserDTO() 
                        {
                            UserName = user.UserName,
                            FirstName = user.FirstName,
                            LastName = user.LastName,
                            Email = user.Email,
                            DisplayName = user.DisplayName
                        });

                        // Integer division applies. Example: 2 completions over 4 onboardings
                        // gives achievments 0 and noOfAchievments 2. userActibvityLevel is always
                        // 10, and the name comes from GetFriendlyUserName on the entry matched by
                        // e-mail.
                        return new UserWithMostCompletedOnboardingsDTO { 
                        
                            Name = GetFriendlyUserName(tempUsers.FirstOrDefault(u => u.Email == user.Email) ) ?? "", 
                            completedOnboardings = x.CompletedOnboardings, 
                            achievments = x.CompletedOnboardings / onboardings.Count, 
                            noOfAchievments = onboardings.Count - x.CompletedOnboardings, 
                            userActibvityLevel = 10 };
                    })
                    .ToList();

                return Ok(topUsers);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Builds a heat map with a row for each user and a cell for each onboarding seen, and
        /// returns feedback statistics for the same users. The filters apply in stages: live
        /// onboardings (optionally of one role), rows inside the window, users whose LastLoginDate
        /// is in the window, and then the optional LastLoginDays cut-off.
        /// </summary>
        [Authorize]
        [HttpPost("api/analytics/GetHeatMapAndMetricsData")]
        public async Task<IActionResult> GetHeatMapAndMetricsData([FromBody] HeatMapFilters heatMapFilters)
        {

            try
            {
                List<int> scopeOnboardings = new();
                // SoftDelete == 0 keeps only onboardings that are not soft-deleted; RoleId narrows
                // the scope further when it is set.
                if(heatMapFilters.RoleId == null)
                {
                    scopeOnboardings = await _context.Onboardings.Where(x => x.SoftDelete == 0).Select(x => x.Id).ToListAsync();
                }
                else
                {
                    scopeOnboardings = await _context.Onboardings.Where(x => x.Role == heatMapFilters.RoleId && x.SoftDelete == 0).Select(x => x.Id).ToListAsync();
                }

                var allAnalytics = await _context.OnboardingAnalytics
                    .Where(x => scopeOnboardings.Contains(x.OnboardingId) && x.TimeStamp >= heatMapFilters.StartDate && x.TimeStamp <= heatMapFilters.EndDate)
                    .ToListAsync();

                var userIds = allAnalytics.Select(x => x.UserID).ToHashSet();

                // A user needs both activity inside the window and a LastLoginDate inside it to
                // stay.
                var userIdsInTime = (await _context.Users.Where(x => userIds.Contains(x.Id) && x.LastLoginDate >= heatMapFilters.StartDate && x.LastLoginDate <= heatMapFilters.EndDate).Select(x => x.Id).ToListAsync()).ToHashSet();

                var inTimeAnalytics = allAnalytics.Where(x => userIdsInTime.Contains(x.UserID)).ToList();

                // The cut-off is DateTime.Now plus LastLoginDays; for example, -7 keeps users who
                // logged in during the last seven days. Null skips this filter.
                var userIdsByRole = await _context.Users.Where(x => userIdsInTime.Contains(x.Id) &&
                                                (!heatMapFilters.LastLoginDays.HasValue ||
                                                x.LastLoginDate >= DateTime.Now.AddDays((double)heatMapFilters.LastLoginDays)))
                                                .Select(x => x.Id)
                                                .ToListAsync();

                var finalAnalytics = inTimeAnalytics.Where(x => userIdsByRole.Contains(x.UserID)).ToList();

                var users = new Dictionary<string, List<OnboardingStatus>>();
                // The columns are the distinct onboarding ids across all remaining users, in
                // ascending order. Every row gets one status per column, in this order, so the
                // cells line up.
                var onboardingIds = finalAnalytics.Select(x => x.OnboardingId).ToHashSet().Order();
                
                // Maps each user to the onboarding ids they have any row for; duplicates are
                // possible, which Contains below ignores.
                var usersByOnboardings = finalAnalytics.GroupBy( x=> x.UserID).Select( y => new {k = y.Key, v = y.Select(z=>z.OnboardingId) }).ToDictionary( q => q.k, q => q.v);

                foreach (var userIdAndTask in usersByOnboardings)
                {
                    var userStatuses = new List<OnboardingStatus>();

                    foreach(var o_id in onboardingIds)
                    {
                        // An onboarding with a row for this user leaves IsFinished unset. Any
                        // other column is marked IsFinished = true, and the cell loop below turns
                        // that into value 4.
                        if(userIdAndTask.Value.Contains(o_id))
                        {
                            userStatuses.Add(new OnboardingStatus() { UserId = userIdAndTask.Key, OnboardingId = o_id });
                        }
                        else
                        {
                            userStatuses.Add(new OnboardingStatus() { UserId = userIdAndTask.Key, OnboardingId = o_id, IsFinished = true });
                        }
                    }

                    users.Add(userIdAndTask.Key, userStatuses);
                }

                var heatTable = new List<HeatMapTable>();

                foreach (var userIdTasks in users)
                {
                    var heatMapRow = new HeatMapTable();

                    // Runs one query per row to load the user behind the display name.
                    var userName = await _context.Users.Where(x => x.Id == userIdTasks.Key).FirstOrDefaultAsync();

                    heatMapRow.UserName = GetFriendlyUserName(new TempUserDTO() {UserName = userName.UserName, FirstName = userName.FirstName, LastName = userName.LastName, Email = userName.Email, DisplayName = userName.DisplayName });

                    foreach (var value in userIdTasks.Value)
                    {
                        // Gathers all of this user's rows for the onboarding, highest Type first;
                        // only the COMPLETED check below reads them.
                        var allAnalyticsForOnboardingAndUser = finalAnalytics
                            .Where(x => x.OnboardingId == value.OnboardingId && x.UserID == value.UserId)
                            .OrderByDescending(x => x.Type)
                            .ToList();
                        // Cell values are 4 when the user has no row for this onboarding, 5 when
                        // any row is COMPLETED, and 1 when rows exist but none is a completion.
                        if (value.IsFinished == true)
                        {
                            heatMapRow.TaskStatuses.Add(new HeatMapCell()
                            {
                                Value = 4,
                                HoverInfo = $"{heatMapRow.UserName}'s task status was never recorded."
                            });
                        } 
                        else if (allAnalyticsForOnboardingAndUser.Any(x => x.Type == Enums.OnboardingType.OnboardingTypeEnum.COMPLETED))
                        {
                            heatMapRow.TaskStatuses.Add(new HeatMapCell()
                            {
                                Value = 5,
                                HoverInfo = $"{heatMapRow.UserName} has completed this Onboarding."
                            });
                        }
                        else
                        {
                            heatMapRow.TaskStatuses.Add(new HeatMapCell()
                            {
                                Value = 1,
                                HoverInfo = $"{heatMapRow.UserName} has opened this Onboarding but hasn't completed."
                            });
                        }
                    }

                    heatTable.Add(heatMapRow);
                }

                // The statistics get the same filtered user ids as the heat map rows, so the two
                // halves describe the same people.
                return Ok(new { heatMapData = heatTable, metricsData = await GetFeedbackStatisticsData(heatMapFilters, userIdsByRole) });
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Pages through step feedback other than COMPLETED and VIEW inside the filter window,
        /// newest first. It can be limited to one feedback type and one role. The query stays an
        /// IQueryable up to ToListAsync, so filtering, counting, ordering and paging run in the
        /// database.
        /// </summary>
        [Authorize]
        [HttpPost("api/analytics/GetLatestSteps")]
        public async Task<IActionResult> GetLatestSteps([FromBody] HeatMapFilters filters, [FromQuery] int? type = null, int? skip = null, int? take = null)
        {
            try
            {
                // Owner and role are left joins. reporter is the user whose UserName equals the
                // step's UserId, and it becomes the sender when the onboarding has no owner.
                var query =
                        from step in _context.OnboardingStepAnalytics
                        join onboarding in _context.Onboardings on step.OnboardingId equals onboarding.Id
                        join owner in _context.Users on onboarding.Owner equals owner.Id into ownerGroup
                        from owner in ownerGroup.DefaultIfEmpty()
                        join role in _context.Roles on onboarding.Role equals role.Id into roleGroup
                        from role in roleGroup.DefaultIfEmpty()
                        join resolver in _context.Users on step.ResolvedBy equals resolver.Id into resolverGroup
                        from resolver in resolverGroup.DefaultIfEmpty()
                        let reporter = _context.Users
                            .Where(u => u.UserName == step.UserId)
                            .FirstOrDefault()
                        where step.Timestamp >= filters.StartDate &&
                              step.Timestamp <= filters.EndDate &&
                              step.Type != FeedbackType.Type.COMPLETED &&
                              step.Type != FeedbackType.Type.VIEW &&
                              (type == null || step.Type == (FeedbackType.Type)type)
                                    && (filters.RoleId == null || onboarding.Role == filters.RoleId) 
                        select new
                        {
                            // stepIndex is filters.StepStatuses.StepId for every row. resolver is
                            // ResolvedBy when it contains "@", and otherwise the e-mail of the
                            // user joined by that id.
                            stepName = onboarding.Name,
                            stepFlag = (int)step.Type,
                            FileName = onboarding.FileName,
                            timestamp = step.Timestamp,
                            resolved = step.Resolved,
                            sender = owner ?? reporter,
                            stepComment = step.Reason,
                            stepIndex = filters.StepStatuses.StepId,
                            resolvedComment = (step.ResolvedComment != null) ? step.ResolvedComment : "",
                            resolver = (step.ResolvedBy != null && step.ResolvedBy.Contains("@")) ? step.ResolvedBy : resolver.Email,
                            id = step.Id,
                            onboardingId = step.OnboardingId,
                            stepId = step.StepId,
                            stepReport = step,
                            role
                        };

                // This extra filter applies only when the StepStatuses cell has a value that is
                // neither null nor 4 (the heat map's no-record value) and carries both a user id
                // and an onboarding id. It keeps rows whose StepId equals that cell's StepId.
                if (filters.StepStatuses.Value != 4 && filters.StepStatuses.Value != null && filters.StepStatuses.UserId != null && filters.StepStatuses.OnboardingId != null)
                {
                    query = query.Where(x => x.stepId == filters.StepStatuses.StepId);
                }

                // The count runs before paging, so hasMoreData reflects all matches. Example: skip
                // 0, take 5 and 12 matches give true. If skip or take is null, their sum is null
                // and the comparison is false.
                var totalCount = await query.CountAsync();
                var hasMoreData = totalCount > (skip + take);

                // Defaults to skip 0 and take 5 when they are omitted.
                var step_analytics = await query
                    .OrderByDescending(x => x.timestamp)
                    .Skip(skip ?? 0)
                    .Take(take ?? 5)
                    .ToListAsync();

                var result = new List<Dictionary<string, object>>();
                foreach (var step in step_analytics)
                {   
                    // Every dictionary carries the same hasMoreData value. time uses the
                    // dd.MM.yyyy HH:mm format, reportedBy names the owner or else the reporter,
                    // and svod holds the role name.
                    result.Add(new Dictionary<string, object>
                    {
                        { "taskName", step.stepName },
                        { "flag", step.stepFlag },
                        { "time", step.timestamp.ToString("dd.MM.yyyy HH:mm") },
                        { "reportedBy", GetFriendlyUserName(new TempUserDTO() { UserName = step.sender?.UserName, FirstName = step.sender?.FirstName, LastName = step.sender?.LastName, Email = step.sender?.Email, DisplayName = step.sender?.DisplayName }) },
                        { "fileName", step.FileName },
                        { "stepNo", step.stepIndex },
                        { "id", step.id },
                        { "stepComment", step.stepComment },
                        { "resolved", step.resolved ? 1 : 0 },
                        { "resolvedComment", step.resolvedComment },
                        { "resolver", step.resolver },
                        { "svod", step.role?.Name },
                        { "stepUrl", $"/pages/pdf-view?oid={step.onboardingId}&stepId={step.stepId}" },
                        { "hasMoreData", hasMoreData }
                    });
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// Calls the two-argument GetFeedbackStatisticsData with null user ids, whereas the heat
        /// map passes its filtered list. Any exception returns 400.
        /// </summary>
        [Authorize]
        [HttpPost("api/analytics/GetFeedbackStatisticsData")]
        public async Task<IActionResult> GetFeedbackStatisticsData([FromBody] HeatMapFilters filters)
        {
            // The result is declared outside the try so that the success path can return it after
            // the catch.
            FeedbackStatisticsData data;

            try
            {
                data = await GetFeedbackStatisticsData(filters, null);
            }
            catch(Exception ex)
            {
                return BadRequest();
            }
            
            return Ok(data);
        }
    }
}
