using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using TormeVan.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace TormeVan.Controllers
{
    public partial class AnalyticsController : Controller
    {
        [HttpPost]
        public async Task<IActionResult> GetHeatMapData([FromForm] HeatMapFilters filters)
        {
            var allOnboardingIds = _context.OnboardingsInSpaces
                .Where(x => filters.SpaceIds.Contains(x.SpaceId))
                .Select(y => y.OnboardingId).ToList();
            allOnboardingIds.AddRange(filters.OnboardingIds);

            var tomorrow = DateTime.Now.AddDays(1);
            var startDateFeedback = tomorrow.AddDays((-(filters.Days + 1)).Value);
            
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
            
            return Ok(new
            {
                Result = results
            });
        }
    }
}
