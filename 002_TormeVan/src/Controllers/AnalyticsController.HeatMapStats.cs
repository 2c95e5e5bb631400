/*
 * Returns one page of unresolved onboarding step events, newest first, grouped by onboarding with
 * each event's user details. The body's space and onboarding ids narrow which onboardings count,
 * and the optional type narrows which event types count. The page is cut from individual events
 * before grouping, so a page of 20 can span several onboardings.
 */
using HotChocolate;
using HotChocolate.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TormeVan.Interfaces;
using TormeVan.Models;
using static TormeVan.Controllers.AnalyticsController;

namespace TormeVan.Controllers {
    public partial class AnalyticsController : Controller {

        [HttpPost]
        public async Task<IActionResult> HeatMapStats([FromBody] HeatMapFilters filters, int? type, int? skip = 0, int? take = 20) {

            try {
                // Null query values fall back to the same defaults as the parameters, 0 and 20.
                skip ??= 0;
                take ??= 20;

                // The "id" claim must be present, or the request ends with 403 before any query
                // runs. Its value does not filter the results.
                if(User.FindFirst("id")?.Value is not string userId) return Forbid();

                if(!ModelState.IsValid) return BadRequest(ModelState);

                // Onboarding ids from the requested spaces and the directly listed ids share one
                // list. Duplicates are harmless because the list is only used through Contains.
                var allOnboardingIds = _context.OnboardingsInSpaces.Where(x => filters.SpaceIds.Contains(x.SpaceId)).Select(y => y.OnboardingId).ToList();

                allOnboardingIds.AddRange(filters.OnboardingIds);

                // With no ids from either source, the onboarding filter is switched off and events
                // from every onboarding qualify.
                var anyOnboardings = allOnboardingIds.Any();

                // A null type keeps every event type. Resolved must be null or false.
                var stepAnalytics = _context.OnboardingStepAnalytics
                     .Where(os => (type.HasValue && (int)os.Type == type) || !type.HasValue)
                     .Where(os => os.Resolved == null || os.Resolved == false)
                     .Where(os => !anyOnboardings || allOnboardingIds.Contains(os.OnboardingId));

                // The joins are inner joins, and the step's UserId is matched against a user's
                // Email, so events without such a user are dropped. Skip and Take run before
                // GroupBy, so skip 20 and take 20 give events 21 to 40 by timestamp. UniqueUsers
                // and Items then count only within that page.
                var heatMapStepStats = stepAnalytics
                    .Join(_context.Onboardings, step => step.OnboardingId, onboarding => onboarding.Id, (step, onboarding) => new { step, onboarding })
                    .Join(_context.Users, combined => combined.step.UserId, user => user.Email, (combined, user) => new {
                        OnboardingName = combined.onboarding.Name,
                        Id = combined.step.Id,
                        OnboardingId = combined.step.OnboardingId,
                        Timestamp = combined.step.Timestamp,
                        User = combined.step.UserId,
                        avatarUrl = user.AvatarUrl,
                        UserName = user.UserName,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        StepId = combined.step.StepId,
                        Status = combined.step.Type.ToString(),
                        Reason = combined.step.Reason != null ? combined.step.Reason : ""
                    })
                    .OrderByDescending(e => e.Timestamp)
                    .Skip(skip.Value)
                    .Take(take.Value)
                    .GroupBy(x => x.OnboardingId)
                    .Select(group => new {
                        OnboardingId = group.Key,
                        OnboardingName = group.First().OnboardingName,
                        UniqueUsers = group.Select(item => item.User).Distinct().Count(),
                        Items = group.Select(item => new {
                            item.Timestamp,
                            item.User,
                            item.Id,
                            AvatarUrl = item.avatarUrl,
                            item.UserName,
                            item.FirstName,
                            item.LastName,
                            item.StepId,
                            item.Status,
                            item.Reason
                        }).ToList()
                    })
                    .ToList();

                return Ok(heatMapStepStats);
            }
            catch(Exception err) {
                // Any exception becomes a 400 with no body.
                return BadRequest();
            }
        }
    }
}
