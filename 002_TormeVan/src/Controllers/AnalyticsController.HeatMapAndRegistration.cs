/*
 * HeatMapAsync ranks users by how many COMPLETED analytics events they logged in the last Days
 * days. It matches each event's UserID to a user's Email ignoring case, keeps users who hold one
 * of RoleIds (everyone when RoleIds is empty), keeps events for onboardings in SpaceIds, and
 * returns the ten highest counts. RegisterAnalytics writes one analytics event for the caller,
 * after checking that the onboarding exists. AssignUserRequest and AssignRoleRequest are request
 * shapes that carry an item id and a share object type.
 */
using Microsoft.AspNetCore.Mvc;
using TormeVan.Models;
using TormeVan.Data;
using Microsoft.AspNetCore.Authorization;
using TormeVan.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;

namespace TormeVan.Controllers
{
    public partial class AnalyticsController : Controller
    {
        /// <summary>
        /// Gets heat map data with the number of completions per user.
        /// </summary>
        /// <param name="filters">The filters to apply in the report. SpaceIds, RoleIds and Days are mandatory.
        /// The filters object is comprised of SpaceIds and RoleIds, wich are collections (from HTTP API: ?SpaceIds=1&SpaceIds=2&RoleIds=a&RoleIds=b&Days=30).</param>
        /// <returns>A list of objects containing username and number of completions for each user which matches the filters</returns>
        [HttpGet("api/analytics/heat-map")]
        [Authorize]
        public async Task<IActionResult> HeatMapAsync([FromQuery] HeatMapFilters filters)
        {
            // This is loaded into memory here, so the space filter below runs against a fixed list
            // of onboarding ids.
            var allOnboardingIds = _context.OnboardingsInSpaces
                .Where(x => filters.SpaceIds.Contains(x.SpaceId))
                .Select(y => y.OnboardingId)
                .ToList();
            
            var today = DateTime.Today;
            // Days must have a value; a null Days throws here.
            var startDate = today.AddDays(-filters.Days!.Value);

            var dateRange = Enumerable.Range(0, filters.Days.Value)
                .Select(i => startDate.AddDays(i).Date)
                .ToList();

            // The window is inclusive at both ends by calendar date, so Days = 7 with today the
            // 10th takes events from the 3rd to the 10th, which is eight days.
            var onboardings = _context.OnboardingAnalytics
                .Where(item => item.Type == OnboardingType.OnboardingTypeEnum.COMPLETED
                    && item.TimeStamp.Date >= startDate
                    && item.TimeStamp.Date <= today);

            // The queries below are composed lazily and run as one database query at the final
            // ToList.
            var users = _context.Users;

            // Join the tables
            var data = onboardings
                .Join(
                    users,
                    onboarding => onboarding.UserID.ToLower(),
                    user => user.Email!.ToLower(),
                    (onboarding, user) => new
                    {
                        Id = onboarding.Id,
                        OnboardingId = onboarding.OnboardingId,
                        UserID = onboarding.UserID,
                        AvatarUrl = user.AvatarUrl,
                        UserName = user.UserName,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        UserId = user.Id
                    });

            // Filter on the roles, keeping each completion once whatever number of roles its user holds
            var roleData = data
                .Where(onboardedUser => !filters.RoleIds.Any() || _context.AspNetUserRoles.Any(role => role.UserId.ToLower() == onboardedUser.UserId.ToLower() && filters.RoleIds.Contains(role.RoleId.ToLower())))
                .Select(onboardedUser => new
                    {
                        Id = onboardedUser.Id,
                        OnboardingId = onboardedUser.OnboardingId,
                        UserID = onboardedUser.UserID,
                        avatarUrl = onboardedUser.AvatarUrl,
                        UserName = onboardedUser.UserName,
                        FirstName = onboardedUser.FirstName,
                        LastName = onboardedUser.LastName
                    });

            // When SpaceIds is empty, every onboarding is kept.
            var filteredData = roleData
                .Where(x => filters.SpaceIds == null || !filters.SpaceIds.Any() || allOnboardingIds.Contains(x.OnboardingId));

            // Group by user
            return Ok(filteredData
                .GroupBy(x => new { x.UserName, x.avatarUrl, x.FirstName, x.LastName })
                .Select(group => new
                {
                    User = group.Key,
                    Count = group.Count()
                })
                .OrderByDescending(x => x.Count)
                .Take(10)
                .ToList());
        }

        [HttpPost("api/analytics/new")]
        [Authorize]
        public async Task<IActionResult> RegisterAnalytics([FromQuery] string? UserEmail, [FromQuery] int OnboardingId, [FromQuery] int OnboardingType)
        {
            try
            {
                // The request is refused only when there is neither a principal nor an email.
                if (HttpContext.User == null && UserEmail == null) return Forbid();

                // By default the event is recorded under the caller's "id" claim.
                var id = User.FindFirst("id")?.Value;
                // A supplied UserEmail replaces the claim as the stored UserID, but only when
                // IsCallersEmail accepts it.
                if (UserEmail != null)
                {
                    if (!IsCallersEmail(UserEmail))
                        return Forbid();
                    id = UserEmail;

                }
                if (id == null)
                {
                    return Forbid();
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Find looks the onboarding up by primary key; it is only checked for existence.
                var onboarding = _context.Onboardings.Find(OnboardingId);

                if (onboarding == null)
                {
                    return BadRequest("No such onboarding.");
                }

                // The integer OnboardingType is cast directly to the enum. The time is local time,
                // the same clock HeatMapAsync compares against with DateTime.Today.
                _context.OnboardingAnalytics.Add(new OnboardingAnalytics
                {
                    UserID = id,
                    OnboardingId = OnboardingId,
                    Type = (TormeVan.Enums.OnboardingType.OnboardingTypeEnum?)OnboardingType,
                    TimeStamp = DateTime.Now
                });

                // SaveChanges returns the number of rows written, which is 1 for the single added
                // event.
                var result = _context.SaveChanges();

                return Ok(result);
            }
            catch (Exception e)
            {
                // Any exception gives 400 with no body.
                return BadRequest();
            }
        }
        
    }

    /// <summary>
    /// Request body for sharing an item with users by email.
    /// </summary>
    public class AssignUserRequest
    {
        public int itemId { get; set; }
        public List<string> emails { get; set; }
        public int shareObjectType { get; set; }
    }

    /// <summary>
    /// Request body for sharing an item with one role.
    /// </summary>
    public class AssignRoleRequest
    {
        public int itemId { get; set; }
        public string roleId { get; set; }
        public int shareObjectType { get; set; }
    }
}
