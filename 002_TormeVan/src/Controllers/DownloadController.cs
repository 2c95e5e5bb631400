/*
 * Stores and serves image files in a protected folder under the content root. Both endpoints pass
 * the client's id through ResolveProtectedPath, which turns it into an absolute path and returns
 * null for any path outside that folder. GetFile returns the stored bytes as a PNG download.
 * SaveImage takes the id from the query string of the submitted image URL, or makes a new
 * GUID-based name when there is none. It then decodes the base64 payload and writes it to that
 * path.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using TormeVan.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Web;
using TormeVan.Settings;

namespace TormeVan.Controllers
{
    public class DownloadController : Controller
    {
        public IHttpContextAccessor _accessor;

        public DownloadController(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }

        [HttpGet("/api/download/GetFile")]
        public async Task<FileContentResult> GetFile(string id)
        {
            string fullPathToFile = ResolveProtectedPath(id);
            if (fullPathToFile == null)
            {
                return null;
            }
            // Bytes are read only when the file exists. A missing file, or a null id (which
            // resolves to the folder itself), falls through to the final null return.
            byte[] content = System.IO.File.Exists(fullPathToFile) ? System.IO.File.ReadAllBytes(fullPathToFile) : null;

            FileInfo info = new FileInfo(fullPathToFile);

            if (info.Exists)
            {
                // The download name adds ".png" to the stored file name, so a stored "abc.jpg"
                // downloads as "abc.jpg.png".
                return File(content, "image/png", info.Name + ".png");
            }

            return null;
        }


        [HttpPost("/api/download/SaveImage")]
        [Authorize]
        public async Task<object> SaveImage([FromBody]SaveImageRequest req)
        {
            Uri uri = new Uri(req.ImageUrl);
            var qs = HttpUtility.ParseQueryString(uri.Query);
            string id = qs["id"];

            if (id == null)
            {
                id = Guid.NewGuid().ToString() + ".jpg";
                // When a name is generated, ImageUrl is overwritten with the server-side path.
                // That path is what noveId carries back in the response.
                req.ImageUrl = StaticHostingEnvironment.WebHostEnvironment.ContentRootPath + "/protected/" + id;
            }

            string fullPathToFile = ResolveProtectedPath(id);
            if (fullPathToFile == null)
            {
                return BadRequest();
            }

            // This keeps only the text after the first comma, which drops a data-URL prefix such
            // as "data:image/png;base64,". With no comma, IndexOf gives -1, the start index is 0,
            // and the whole string is decoded.
            string base64 = req.Base64.Substring(req.Base64.IndexOf(",") + 1);

            byte[] content = Convert.FromBase64String(base64);

            System.IO.File.WriteAllBytes(fullPathToFile, content);

            return new { someresult = true, noveId = req.ImageUrl };
        }

        private static string ResolveProtectedPath(string id)
        {
            // Combine and GetFullPath collapse ".." segments and accept absolute ids. The ordinal
            // prefix test then returns null for anything outside the folder, for example "../x".
            string baseDir = Path.GetFullPath(StaticHostingEnvironment.WebHostEnvironment.ContentRootPath + "/protected/");
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, id ?? string.Empty));
            return fullPath.StartsWith(baseDir, StringComparison.Ordinal) ? fullPath : null;
        }

    }

    public class SaveImageRequest
    {
        public string ImageUrl { get; set; }
        public string Base64 { get; set; }
    }
}
