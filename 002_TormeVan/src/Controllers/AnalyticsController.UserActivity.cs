/*
 * Builds one newest-first activity timeline for the signed-in user over a window of recent days.
 * Three queries run in turn: onboarding events and step events matched on the user's lowercased
 * email, and feedback matched on the user id claim. Each query is inner-joined to Onboardings for
 * the name and description, so an event whose onboarding row does not exist is dropped. The rows
 * are then mapped to display records with prefixed ids, text, icon and colour names, concatenated,
 * re-sorted across all sources, and returned with a count and the window used.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using TormeVan.Models;
using TormeVan.Enums;
using AngleSharp;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace TormeVan.Controllers;

public partial class AnalyticsController : Controller
{
    /// <summary>
    /// The days query value sets how far back the window reaches and defaults to 30 when it is
    /// absent.
    /// </summary>
    public async Task<IActionResult> GetUserActivity([FromQuery] int days = 30)
    {
        // Everything, including claim lookup and all three database queries, runs inside this try
        // so that any exception becomes the catch's response.
        try
        {
            // The user id is read from a claim named "id", and the same value is used to load the
            // user row and to match feedback rows.
            string? userId = User.FindFirst("id")?.Value;

            // With no such claim the request gets a Forbid result before any database work is
            // done.
            if (userId == null)
            {
                return Forbid();
            }

            // A days value that cannot bind as an integer leaves ModelState invalid, and the
            // request ends here with a 400 that carries the binding errors.
            if (!ModelState.IsValid) return BadRequest(ModelState);
            
            // Both window bounds are inclusive in every query, and endDate is fixed once so all
            // three queries use the same moment.
            DateTime endDate = DateTime.Now;
            // For example, days = 30 gives a start exactly 30 days before now. With days = 0 the
            // window collapses to a single instant, and a negative days puts the start after the
            // end, so every query returns nothing.
            DateTime startDate = endDate.AddDays(-days);
            
            // Get the user's email for matching with email-based analytics
            AspNetUser? user = await _context.AspNetUsers.FirstOrDefaultAsync(u => u.Id == userId);
            // No user row for the claimed id returns 400 rather than an empty timeline.
            if (user == null)
            {
                // Returned as plain text.
                return BadRequest("User not found");
            }
            // Onboarding and step analytics store the email as their user key, and lowering both
            // sides makes the match case-insensitive. A user whose Email is null makes ToLower
            // throw, and the catch then answers 400.
            string userEmail = user.Email.ToLower();
            
            // Fetch onboarding events (open, complete, certificate) filtered by email
            var onboardingEvents = await _context.OnboardingAnalytics
                .Where(oa => 
                    oa.UserID.ToLower() == userEmail && 
                    oa.TimeStamp >= startDate && 
                    oa.TimeStamp <= endDate &&
                     (oa.Type == OnboardingType.OnboardingTypeEnum.OPEN ||
                     oa.Type == OnboardingType.OnboardingTypeEnum.COMPLETED ||
                     oa.Type == OnboardingType.OnboardingTypeEnum.CERTIFICATE_ISSUED))
                .Join(_context.Onboardings,
                    oa => oa.OnboardingId,
                    o => o.Id,
                    (oa, o) => new
                    {
                        oa.Id,
                        oa.OnboardingId,
                        OnboardingName = o.Name,
                        OnboardingDescription = o.Description,
                        oa.Type,
                        oa.TimeStamp
                    })
                .OrderByDescending(x => x.TimeStamp)
                .ToListAsync();
                
            // Fetch step events (flags and completions) filtered by email
            var stepEvents = await _context.OnboardingStepAnalytics
                .Where(sa => 
                    sa.UserId.ToLower() == userEmail && 
                    sa.Timestamp >= startDate && 
                    sa.Timestamp <= endDate &&
                    (sa.Type == FeedbackType.Type.BLOCKED || sa.Type == FeedbackType.Type.COMPLETED))
                .Join(_context.Onboardings,
                    sa => sa.OnboardingId,
                    o => o.Id,
                    (sa, o) => new
                    {
                        sa.Id,
                        sa.OnboardingId,
                        OnboardingName = o.Name,
                        OnboardingDescription = o.Description,
                        sa.StepId,
                        sa.Type,
                        sa.Reason,
                        sa.Resolved,
                        sa.ResolvedBy,
                        sa.ResolvedComment,
                        TimeStamp = sa.Timestamp
                    })
                .OrderByDescending(x => x.TimeStamp)
                .ToListAsync();
                
            // Fetch feedback events filtered by user id
            var feedbackEvents = await _context.OnboardingFeedbacks
                .Where(f => 
                    f.UserId == userId && 
                    f.Timestamp >= startDate && 
                    f.Timestamp <= endDate)
                .Join(_context.Onboardings,
                    f => f.OnboardingId,
                    o => o.Id,
                    (f, o) => new
                    {
                        f.Id,
                        f.OnboardingId,
                        OnboardingName = o.Name,
                        OnboardingDescription = o.Description,
                        f.Rating,
                        f.Comment,
                        f.WasArticleHelpful,
                        f.WasAlreadyKnown,
                        f.DidArticleSaveTime,
                        f.TimeSaved,
                        TimeStamp = f.Timestamp
                    })
                .OrderByDescending(x => x.TimeStamp)
                .ToListAsync();
                
            // Combine all activities into a unified timeline
            IEnumerable<object?> activities = onboardingEvents.Select(oe => new
                {
                    Id = $"sop_{oe.Id}",
                    Type = oe.Type.ToString(),
                    ActivityType = oe.Type switch { 
                        OnboardingType.OnboardingTypeEnum.OPEN => "sop_opened", 
                        OnboardingType.OnboardingTypeEnum.COMPLETED => "sop_completed",
                        OnboardingType.OnboardingTypeEnum.CERTIFICATE_ISSUED => "certificate_issued",
                        _ => "unknown"
                    },
                    OnboardingId = oe.OnboardingId,
                    OnboardingName = oe.OnboardingName, 
                    OnboardingDescription = oe.OnboardingDescription,
                    TimeStamp = oe.TimeStamp,
                    Description = oe.Type switch { 
                        OnboardingType.OnboardingTypeEnum.OPEN => $"Opened '{oe.OnboardingName}'", 
                        OnboardingType.OnboardingTypeEnum.COMPLETED => $"Completed '{oe.OnboardingName}'",
                        OnboardingType.OnboardingTypeEnum.CERTIFICATE_ISSUED => $"Earned certificate for '{oe.OnboardingName}'",
                        _ => "Unknown event"
                    },
                    Details = oe.OnboardingDescription,
                    Icon = oe.Type switch { 
                        OnboardingType.OnboardingTypeEnum.OPEN => "play-circle", 
                        OnboardingType.OnboardingTypeEnum.COMPLETED => "check-circle",
                        OnboardingType.OnboardingTypeEnum.CERTIFICATE_ISSUED => "award",
                        _ => "circle"
                    },
                    Color = oe.Type switch { 
                        OnboardingType.OnboardingTypeEnum.OPEN => "blue", 
                        OnboardingType.OnboardingTypeEnum.COMPLETED => "green",
                        OnboardingType.OnboardingTypeEnum.CERTIFICATE_ISSUED => "purple",
                        _ => "gray"
                    }
                }).Concat(stepEvents
                    .Where(se => se.Type == FeedbackType.Type.BLOCKED || se.Type == FeedbackType.Type.COMPLETED)
                    .Select(se =>
                    se.Type == FeedbackType.Type.BLOCKED
                        ? (object?)new
                        {
                            // Prefixes keep ids unique across sources: step row 7 becomes
                            // "step_flag_7" while feedback row 7 becomes "feedback_7". Flags and
                            // completions build different anonymous shapes, so each is cast to
                            // object? to share one sequence. Only a Resolved value of true turns a
                            // flag green with a check icon; false or no value leaves it red.
                            // Completed step records carry no reason or resolution fields.
                            // Feedback colour comes from the rating: 4 or 5 is green, 3 is yellow,
                            // and anything lower is red. The combined list is sorted by reading
                            // each record's TimeStamp property through reflection, because the
                            // records are different anonymous types; every shape defines
                            // TimeStamp, so the lookup finds it.
                            Id = $"step_flag_{se.Id}",
                            Type = "step_flagged",
                            ActivityType = "step_flagged",
                            OnboardingId = se.OnboardingId,
                            OnboardingName = se.OnboardingName,
                            OnboardingDescription = se.OnboardingDescription,
                            StepId = se.StepId,
                            Reason = se.Reason,
                            Resolved = se.Resolved,
                            ResolvedBy = se.ResolvedBy,
                            ResolvedComment = se.ResolvedComment,
                            TimeStamp = se.TimeStamp,
                            Description = $"Flagged step in '{se.OnboardingName}'",
                            Details = se.Reason ?? "No reason provided",
                            Icon = se.Resolved == true ? "check-circle" : "flag",
                            Color = se.Resolved == true ? "green" : "red"
                        }
                        : new
                        {
                            Id = $"step_completed_{se.Id}",
                            Type = "step_completed",
                            ActivityType = "step_completed",
                            OnboardingId = se.OnboardingId,
                            OnboardingName = se.OnboardingName,
                            OnboardingDescription = se.OnboardingDescription,
                            StepId = se.StepId,
                            TimeStamp = se.TimeStamp,
                            Description = $"Completed step in '{se.OnboardingName}'",
                            Details = $"Step {se.StepId} completed",
                            Icon = "check-circle",
                            Color = "green"
                        }
                )).Concat(feedbackEvents.Select(fe => new
                {
                    Id = $"feedback_{fe.Id}",
                    Type = "feedback",
                    ActivityType = "feedback",
                    OnboardingId = fe.OnboardingId,
                    OnboardingName = fe.OnboardingName,
                    OnboardingDescription = fe.OnboardingDescription,
                    Rating = fe.Rating,
                    Comment = fe.Comment,
                    WasArticleHelpful = fe.WasArticleHelpful,
                    WasAlreadyKnown = fe.WasAlreadyKnown,
                    DidArticleSaveTime = fe.DidArticleSaveTime,
                    TimeSaved = fe.TimeSaved,
                    TimeStamp = fe.TimeStamp,
                    Description = $"Rated '{fe.OnboardingName}' ({fe.Rating}/5 stars)",
                    Details = fe.Comment ?? "No comment provided",
                    Icon = "star",
                    Color = fe.Rating >= 4 ? "green" : fe.Rating >= 3 ? "yellow" : "red"
                }))
                .OrderByDescending(e => e!.GetType().GetProperty("TimeStamp")!.GetValue(e))
                .ToList();
            
            // activities is already a materialised list, so Count() does not rerun the queries.
            // DateRange echoes the computed bounds and the raw days value, so callers can see the
            // exact window that was applied.
            return Ok(new
            {
                Items = activities,
                Count = activities.Count(),
                DateRange = new { StartDate = startDate, EndDate = endDate, DaysParam = days }
            });
        }
        catch (Exception ex)
        {
            // Any failure, including database errors, is returned as 400 without its details.
            return BadRequest();
        }
    }
}
