/*
 * Serves an authenticated GET endpoint that renders a PDF through HtmlToPdfRenderer, built from
 * the injected IHttpContextAccessor, and returns the bytes as a download named by the renderer.
 */
using System;
using System.Threading.Tasks;
using Duende.IdentityServer.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace TormeVan.Controllers;

public class PdfController : Controller
{

    public IHttpContextAccessor _accessor = null!;

    public PdfController(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    [HttpGet("/api/renderers/pdf")]
    [Authorize]
    public async Task<FileContentResult> Get_PDF()
    {
        try
        {

            // Any failure here, including this unauthenticated case, is logged by the catch block
            // and then rethrown to the request pipeline.
            if (!HttpContext.User.IsAuthenticated())
            {
                throw new Exception("Invalid token");
            }

            var tenantId = string.Empty;
            if (HttpContext.User != null)
            {
                // The renderer's tenant argument is the raw Authorization header value, passed on
                // as it is.
                tenantId = HttpContext.Request.Headers.Authorization;
            }

            var renderer = new TormeVan.Renderers.HtmlToPdfRenderer(_accessor );
            var (result, name) = await renderer.PrintHTMLToPDF(tenantId);

            return File(result, "application/pdf", name +".pdf");
        }
        catch(Exception e)
        {
            Log.Logger.Error(e, "ERROR GENERATING PDF");
            throw;
        }
    }






}
