/*
 * Serves learner certificates and stores certificate images. Display looks up a user and a space,
 * fills an HTML template with the space title and the learner's full name, and returns the page.
 * Capture decodes base64 image data into a PNG under wwwroot/certificates and returns an absolute
 * URL to it. UploadCertificateIcon saves an uploaded image under wwwroot/certificate-icons and
 * returns a site-relative URL. Both upload actions share the static wwwroot path, which is
 * resolved from the process's current directory, and each creates its folder on first use.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using TormeVan.Data;
using TormeVan.Models;
using TormeVan.Settings;
using TormeVan.Webhooks;
using Serilog;
using Microsoft.AspNetCore.Authorization;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TormeVan.Controllers
{
    public class CertificateController : Controller
    {
        public IHttpContextAccessor _accessor;
        public ApplicationDbContext _context;
        private readonly WebHookManager _webHookManager;

        public CertificateController(IHttpContextAccessor accessor, ApplicationDbContext context, WebHookManager webHookManager)
        {
            _accessor = accessor;
            _context = context;
            _webHookManager = webHookManager;
        }

        /// <summary>
        /// Private field that will hold The web server directory
        /// </summary>
        private static string wwwrootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");

        /// <summary>
        /// Display Certificate 
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="spaceId"></param>
        /// <returns></returns>
        [HttpGet("/api/certificates/display")]
        public async Task<ActionResult> Display(string? userId, int? spaceId)
        {
            try
            {
                AspNetUser? user = null;
                Space? space = null;

                if (!string.IsNullOrWhiteSpace(userId))
                {
                    // Ids are matched case-insensitively by lowering both sides; a blank or
                    // missing userId leaves user null, so the request ends in 404.
                    user = _context.AspNetUsers.FirstOrDefault(u => u.Id.ToLower() == userId.ToLower());
                }

                if (spaceId != null)
                {
                    space = _context.Spaces.FirstOrDefault(s => s.Id == spaceId.Value);
                }


                // The user and the space must both be found; if either is missing, the action
                // returns 404 instead of a partial certificate.
                if (space is not null && user is not null)
                {
                    JObject content = JObject.FromObject(new
                    {
                        SpaceName = space.Title,
                        LearnerName = user.FirstName + " " + user.LastName,
                    });


                    var template = Path.Combine(StaticHostingEnvironment.WebHostEnvironment.ContentRootPath, "CertificateTemplates", "SpaceCompletion.html");
                    string templateHTML = System.IO.File.ReadAllText(template);


                    foreach (var property in content.Properties())
                    {
                        // Each property name is uppercased to form its placeholder, so LearnerName
                        // replaces (::LEARNERNAME::). Values are HTML-encoded, so a name such as
                        // "A<b>" shows as text, and any placeholder with no matching property
                        // stays in the output unchanged.
                        templateHTML = templateHTML.Replace("(::" + property.Name.ToUpper() + "::)", System.Net.WebUtility.HtmlEncode(property.Value?.ToString() ?? ""));
                    }

                    return Content(templateHTML, "text/html");
                }
                else
                {
                    return NotFound();
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "ERROR GENERATING PDF");

                // Rethrowing after logging keeps the original stack trace and leaves the error to
                // the framework's pipeline.
                throw;
            }
        }

        [HttpPost("/api/certificates/screencapture")]
        public async Task<IActionResult> Capture([FromBody] CertificateCaptureRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.imageData))
            {
                return BadRequest("Missing image");
            }

            var base64String = request.imageData;


            // Extract the base64 data (remove the data URL prefix if it exists)
            var dataPattern = @"data:image/(?<type>.+?),(?<data>.+)";
            var dataMatch = Regex.Match(base64String, dataPattern);
            // The regex keeps everything after the first comma that follows "data:image/", so
            // "data:image/png;base64,iVBOR..." yields "iVBOR...". Input without that prefix is
            // decoded as given, and invalid base64 makes Convert.FromBase64String throw a
            // FormatException that is not caught here.
            var base64Data = dataMatch.Success ? dataMatch.Groups["data"].Value : base64String;

            // Convert the base64 string to bytes
            byte[] imageBytes = Convert.FromBase64String(base64Data);
            // The file always gets a .png extension, whatever image type the prefix names, and the
            // GUID keeps names from colliding.
            var fileName = $"{Guid.NewGuid()}.png";

            // Save the image to a file
            string uploadsFolder = Path.Combine(wwwrootPath, "certificates");
            if (!Directory.Exists(uploadsFolder))
            {
                Directory.CreateDirectory(uploadsFolder);
            }

            string filePath = Path.Combine(uploadsFolder, fileName);
            await System.IO.File.WriteAllBytesAsync(filePath, imageBytes);

            // Construct the file URL
            string fileUrl = $"{Request.Scheme}://{Request.Host}/certificates/{fileName}";

            // The returned URL is absolute, built from the current request's scheme and host plus
            // the certificates folder name under wwwroot.
            return Ok(new CertificateCaptureResponse
            {
                CertificateFullImageUrl = fileUrl
            });
        }

        [HttpPost("/api/upload/certificate-icon")]
        [Authorize]
        public async Task<IActionResult> UploadCertificateIcon(IFormFile file)
        {
            if (file == null || file.Length == 0)
                return BadRequest("No file uploaded.");

            // icons are served from the public web root, so only image types are stored
            string[] allowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".ico" };
            // Only the lowercased file-name extension is checked, so ".PNG" passes, and a name
            // with no extension gives an empty string and is rejected.
            if (!allowedExtensions.Contains(Path.GetExtension(file.FileName).ToLowerInvariant()))
                return BadRequest("Only image file types are allowed.");

            string uploadsFolder = Path.Combine(wwwrootPath, "certificate-icons");
            if (!Directory.Exists(uploadsFolder))
            {
                Directory.CreateDirectory(uploadsFolder);
            }

            // The original extension's casing is kept, so "logo.PNG" is stored as "<guid>.PNG".
            var fileName = $"{Guid.NewGuid()}{Path.GetExtension(file.FileName)}";
            var filePath = Path.Combine(uploadsFolder, fileName);

            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                await file.CopyToAsync(stream);
            }

            // Construct the file URL
            var fileUrl = "/certificate-icons/" + fileName;

            // Unlike Capture, this returns a site-relative URL together with the generated file
            // name.
            return Ok(new
            {
                fileName = fileName,
                fileUrl = fileUrl
            });
        }
    }

    /// <summary>
    /// JSON body for Capture; imageData may be a full data URL or bare base64.
    /// </summary>
    public class CertificateCaptureRequest
    {
        public string imageData { get; set; }

    }

    public class CertificateCaptureResponse
    {
        public string CertificateFullImageUrl { get; set; }
    }


}
