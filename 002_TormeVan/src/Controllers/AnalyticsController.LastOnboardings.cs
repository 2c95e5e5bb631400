/*
 * Returns the ten most recent onboarding analytics events to a signed-in caller, each combined
 * with its onboarding name and the related user's profile details. It reads the shared database
 * context through two inner joins, sorts newest first, and returns the list as the response body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using TormeVan.Models;

namespace TormeVan.Controllers
{
    public partial class AnalyticsController : Controller
    {
        public async Task<IActionResult> LastOnboardings()
        {
            try
            {
                // The caller is identified only by an "id" claim, and a missing claim ends the
                // request with Forbid before any query runs.
                string userId = User.FindFirst("id")?.Value;

                if (userId == null)
                    return Forbid();

                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // Both joins are inner, so an event is dropped when its onboarding or user has no
                // match. The user join compares the event's UserID with the user's Email, so
                // UserID holds an email address, and that value is returned as UserName.
                var res = _context.OnboardingAnalytics.Join(_context.Onboardings,
                                                        analytics => analytics.OnboardingId,
                                                        onboarding => onboarding.Id,
                                                        (analytics, onboarding) => new
                                                        {
                                                            analytics,
                                                            onboarding
                                                        })
                                                       .Join(_context.Users,
                                                       combined => combined.analytics.UserID,
                                                       user => user.Email,
                                                       (combined, user) => new
                                                       {
                                                           OnboardingName = combined.onboarding.Name,
                                                           OnboardingId = combined.analytics.OnboardingId,
                                                           Timestamp = combined.analytics.TimeStamp,
                                                           UserName = combined.analytics.UserID,
                                                           FirstName = user.FirstName,
                                                           LastName = user.LastName,
                                                           avatarUrl = user.AvatarUrl,
                                                           Status = combined.analytics.Type.ToString()
                                                       })
                                                       .OrderByDescending(e => e.Timestamp)
                                                       .Take(10)
                                                       .ToList();

                // Ordering comes before Take, so the ten items are the latest by Timestamp; fewer
                // are returned when fewer events match.
                return Ok(res);
            }
            catch (Exception ex)
            {
                // Any exception gives an empty 400 response with no error details.
                return BadRequest();
            }
        }
    }
}
