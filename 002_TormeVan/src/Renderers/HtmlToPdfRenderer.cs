/*
 * Joins the onboardings named by repeated oid query values into one HTML string, in the order the
 * ids were given. Each name and description is HTML-encoded, and the onboarding's
 * MinimalRawContent is appended as markup after CalculateRawContent runs. iTextSharp's simple HTML
 * worker then lays the result out on A4 pages.
 */
using System.Net;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;
using Microsoft.EntityFrameworkCore;
using TormeVan.Data;

namespace TormeVan.Renderers
{
    /// <summary>
    /// Prints the onboardings of the request's oid values (as the pdf-view page shows them: name, description
    /// and content without images) to a PDF; the name is the onboarding's, or "onboardings" for several.
    /// </summary>
    public class HtmlToPdfRenderer
    {
        private readonly IHttpContextAccessor _accessor;

        public HtmlToPdfRenderer(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        public async Task<(byte[], string)> PrintHTMLToPDF(string tenantId)
        {
            var httpContext = _accessor.HttpContext;
            // int.Parse throws on any oid that is not a number. A repeated id stays in the list,
            // but its onboarding is fetched once.
            var ids = httpContext.Request.Query["oid"].Select(int.Parse).ToList();
            var context = httpContext.RequestServices.GetRequiredService<ApplicationDbContext>();
            // The database does not keep the query's order, so sorting by IndexOf restores it:
            // oid=7&oid=3 yields 7 before 3.
            var onboardings = (await context.Onboardings.Where(o => ids.Contains(o.Id)).ToListAsync()).OrderBy(o => ids.IndexOf(o.Id)).ToList();
            // The exception is thrown only when nothing matches; ids with no onboarding are
            // skipped silently while others are found.
            if (onboardings.Count == 0)
                throw new KeyNotFoundException("No onboarding " + string.Join(",", ids));

            var html = "";
            foreach (var onboarding in onboardings)
            {
                onboarding.CalculateRawContent();
                html += "<h1>" + WebUtility.HtmlEncode(onboarding.Name) + "</h1><p>" + WebUtility.HtmlEncode(onboarding.Description) + "</p>" + onboarding.MinimalRawContent;
            }

            using var stream = new MemoryStream();
            var document = new Document(PageSize.A4);
            PdfWriter.GetInstance(document, stream);
            document.Open();
            foreach (var element in HtmlWorker.ParseToList(new StringReader(html), new StyleSheet()))
                document.Add(element);
            // Close finishes writing the PDF into the stream, so ToArray has to come after it.
            document.Close();
            return (stream.ToArray(), onboardings.Count == 1 ? onboardings[0].Name : "onboardings");
        }
    }
}
