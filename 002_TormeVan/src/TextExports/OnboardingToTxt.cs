/*
 * Loads the requested onboardings through the request's database context and writes them in the
 * order of the given ids. AngleSharp turns each RawContent from HTML into trimmed text lines. A
 * blank line separates onboardings, and the result is returned as UTF-8 bytes.
 */
using System.Text;
using AngleSharp.Html.Parser;
using Microsoft.EntityFrameworkCore;
using TormeVan.Data;

namespace TormeVan.TextExports
{
    /// <summary>
    /// Writes onboardings as one plain text file: each one's name, description and the text of its content,
    /// one line per block of the content.
    /// </summary>
    public class OnboardingToTxt
    {
        private readonly IHttpContextAccessor _accessor;

        public OnboardingToTxt(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        public async Task<byte[]> ExportToTxt(List<int> onboardingIds)
        {
            var context = _accessor.HttpContext.RequestServices.GetRequiredService<ApplicationDbContext>();
            var onboardings = await context.Onboardings.Where(o => onboardingIds.Contains(o.Id)).ToListAsync();
            var text = new StringBuilder();
            foreach (var onboarding in onboardings.OrderBy(o => onboardingIds.IndexOf(o.Id)))
            {
                text.AppendLine(onboarding.Name).AppendLine(onboarding.Description);
                foreach (var line in TextLines(onboarding.RawContent))
                    text.AppendLine(line);
                text.AppendLine();
            }
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        private static IEnumerable<string> TextLines(string html)
        {
            // Null content parses as an empty document and yields no lines.
            var document = new HtmlParser().ParseDocument(html ?? "");
            // A newline is added after each block element and each br, so the flattened text
            // breaks where blocks end; <p>a</p><p>b</p> gives "a" and "b" rather than "ab". ToList
            // takes the matches before the tree is changed.
            foreach (var block in document.Body.QuerySelectorAll("p, div, li, tr, br, h1, h2, h3, h4, h5, h6").ToList())
                block.After(document.CreateTextNode("\n"));
            return document.Body.TextContent.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
        }
    }
}
