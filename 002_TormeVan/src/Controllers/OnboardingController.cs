/*
 * Provides onboarding endpoints. One returns an empty JSON object and one an empty array. One
 * emails shared content to one or more recipients through a template. One lists users next to
 * their schedule rows for a given onboarding and schedule type. Only the schedule query uses the
 * injected database context.
 */
using System.Collections.Generic;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Syridor.CodeKnight.Email;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using TormeVan.Enums;
using TormeVan.Models;
using HotChocolate;
using HotChocolate.Types;
using System.Collections.Concurrent;
using Microsoft.IdentityModel.Logging;
using System.Linq.Expressions;
using static TormeVan.Enums.OnboardingScheduleType;
using TormeVan.Data;
using Newtonsoft.Json.Linq;
using static TormeVan.Enums.OnboardingScheduleType;

namespace TormeVan.Controllers
{
    public class OnboardingController : Controller
    {

        private readonly TormeVan.Data.ApplicationDbContext _dbContext;

        public OnboardingController(TormeVan.Data.ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }


        [Authorize]
        public JObject GetOnboardingInfo()
        {

            // Always returns an empty JSON object.
            return JObject.FromObject(new {});
        }


        [HttpPost("api/onboarding/GetForUrl")]
        public JArray GetOnboardingsForUrl([FromBody] JObject request)
        {

            var url = request["url"]?.ToString();
            var relatedOnboarding = new List<JObject>();
            // The list is never filled, so the response is always an empty JSON array.
            return JArray.FromObject(relatedOnboarding);
        }

        [HttpPost("api/onboarding/ShareOnboardingRaw")]
        [Authorize]
        public bool ShareOnboardingRaw([FromBody] ShareOnboardingModel request)
        {
            try
            {
                // Only Message comes from the request; the sender, URLs and Type in the template
                // data are fixed values.
                var data = JObject.FromObject(new { Message = request.Content, SenderName = "Sample Sender", ServiceURL = "https://www.sample-service.example", AssetURL = "https://www.sample-service.example", Type = "Cool | Not cool" });
                var recipients = new List<string>();
                if(request.To.IndexOf(",") > -1 )
                {
                    recipients = request.To.Split(",", StringSplitOptions.RemoveEmptyEntries).Where(s => !string.IsNullOrWhiteSpace(s)).Select(itm => itm.Trim()).ToList();
                }
                else
                {
                    recipients = new List<string>() { request.To };
                }
                // Sends the recipients, title and data using the "MaterialShare" template.
                EmailManager.SendEmailWithTemplate(recipients, request.Title, "MaterialShare", data);
            }
            catch (Exception ex) { return false; }
            // Any exception while building or sending is swallowed by the catch above and reported
            // only as false.
            return true;
        }

        [HttpGet("api/onboarding/OnboardingSchedule")]
        [Authorize]
        public async Task<List<OnboardingReviewDTO>> OnboardingSchedule([FromQuery] int onboardingId, int type)
        {
            // Left outer join from users to the schedule rows matching the onboarding and type.
            // Each user appears once per matching row, or once with OnboardingId 0 if none match.
            // The integer type is cast to ScheduleType for the filter.
            return await _dbContext
            .AspNetUsers
            .GroupJoin(
            _dbContext.OnboardingSchedules.Where(reviewer =>reviewer.OnboardingId == onboardingId && reviewer.Type == (ScheduleType)type ),
            user => user.Id,
            reviewer => reviewer.UserId,
            (user, reviewers) => new {user, reviewers}
            ).SelectMany(x => x.reviewers.DefaultIfEmpty(),
            (x, review) => new OnboardingReviewDTO
            {
                Email = x.user.Email,
                UserId = x.user.Id,
                OnboardingId = review != null ? review.OnboardingId : 0,
                DateDue = review.DueForReview,
                Cadence = review.Cadence
            }
            ).ToListAsync();
        }
    }

    public class ShareOnboardingModel
    {
        public string Content { get; set; }
        public string To { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// One row of the schedule listing: the user, and the schedule fields when a matching row
    /// exists.
    /// </summary>
    public class OnboardingReviewDTO
    {
        public string Email { get; set; }
        public string UserId { get; set; }
        public int? OnboardingId { get; set; }
        public DateTime? DateDue { get; set; }
        public TormeVan.Enums.OnboardingSchedulePeriod.Cadence? Cadence { get; set; }
    }

}
