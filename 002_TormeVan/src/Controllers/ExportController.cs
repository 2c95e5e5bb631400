using Syridor.CodeKnight.AspNetCore.Attributes;
using Syridor.CodeKnight.AspNetCore.Models.Utilities.Objects;
using Syridor.CodeKnight.AspNetCore.Extensions;
using Syridor.CodeKnight.Core.Attributes;
using Syridor.CodeKnight.Core.Objects;
using Syridor.CodeKnight.Utilities.Files;
using iTextSharp.text.pdf;
using iTextSharp.tool.xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using TormeVan.Configuration;
using TormeVan.Data;
using TormeVan.Discord;
using TormeVan.ElasticSearch.Queries;
using TormeVan.Enums;
using TormeVan.Settings;
using TormeVan.Services.Azure;
using TormeVan.TextExports;
using Microsoft.SemanticKernel;
using Syridor.CodeKnight.AspNetCore.Collections;
using HotChocolate.Authorization;
using HotChocolate.Types;
using Syridor.CodeKnight.AspNetCore.Models.ViewModels;
using Syridor.CodeKnight.Data;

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
        [HotChocolate.Authorization.Authorize]
        public async Task<FileContentResult> Export(List<int> onboardingIds)
        {
            TormeVan.TextExports.OnboardingToTxt processor = new OnboardingToTxt(_httpAccessor);
            var bytes = await processor.ExportToTxt(onboardingIds);
            return File(bytes, "text/plain", "onboardings.txt");
        }
    }
}
