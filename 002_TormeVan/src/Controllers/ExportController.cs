/*
 * Exposes one authorized GET endpoint that turns a list of onboarding ids into a plain-text
 * download. The text is built by OnboardingToTxt, which is created per request with the HTTP
 * context accessor.
 */
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Settings;
using TormeVan.TextExports;
using HotChocolate.Types;

namespace TormeVan.Controllers
{
    public class ExportController : Controller
    {
        protected readonly ApplicationDbContext _context;
        protected readonly IHttpContextAccessor _httpAccessor;

        public ExportController(ApplicationDbContext context, IHttpContextAccessor accessor)
        {
            this._context = context;
            this._httpAccessor = accessor;
        }

        [HttpGet("/api/export/ExportToTxt")]
        [Authorize]
        public async Task<FileContentResult> Export(List<int> onboardingIds)
        {
            TormeVan.TextExports.OnboardingToTxt processor = new OnboardingToTxt(_httpAccessor);
            var bytes = await processor.ExportToTxt(onboardingIds);
            // The file is always named onboardings.txt, whatever ids were requested.
            return File(bytes, "text/plain", "onboardings.txt");
        }
    }
}
