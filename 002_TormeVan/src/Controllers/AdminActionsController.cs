/*
 * Admin HTTP endpoints that act on files beside the running app and on account and webhook rows.
 * Database downloads and the favicon, settings and inject-script writes work on paths resolved
 * from the working directory. Key, user and webhook calls go through Identity's UserManager, the
 * EF context and the memory cache. A cached entry whose key is an API key plus "_API_KEY" is
 * dropped whenever that key changes or its owner is deleted. The static settings readers let other
 * code load the file that UpdateSystemSettings writes, without a controller instance.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using TormeVan.Secuirty;
using TormeVan.Webhooks;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory;

namespace TormeVan.Controllers
{
    public class IconUploadModel
    {
        public string FileName { get; set; }
        public string FileData { get; set; }
    }

    public class WebhookDTO
    {
        public int? Id { get; set; }
        public string? Title { get; set; }
        public string? URL { get; set; }
        public int EventType { get; set; }
        public string? Headers { get; set; }
    }



    public class AdminActionsController : Controller
    {
        private static string systemSettingsFilePath = "systemsettings.json";
        /// <summary>
        /// Resolved once, when the class is first used, from the process working directory; every
        /// wwwroot write below targets this folder.
        /// </summary>
        private static string wwwrootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
        private readonly ApplicationDbContext _context;
        private readonly WebHookManager _webHookManager;
        private readonly UserManager<AspNetUser> _userManager;
        
        private readonly IConfiguration _config;
        private readonly Microsoft.FeatureManagement.IFeatureManager _featureManager;
        private readonly IMemoryCache _memoryCache;
        
        public AdminActionsController(ApplicationDbContext context,
            WebHookManager webHookManager,
            UserManager<AspNetUser> userManager, 
            IConfiguration config, Microsoft.FeatureManagement.IFeatureManager featureManager, 
            IMemoryCache memoryCache)
        {
            this._context = context;
            this._userManager = userManager;
            this._config = config;
            this._featureManager = featureManager;
            this._memoryCache = memoryCache;
            this._webHookManager = webHookManager;
        }

        [HttpGet("/api/admin/DownloadDatabase")]
        [Authorize]
        public async Task<IActionResult> DownloadDatabase()
        {
            if (!await CallerIsAdmin())
                return Forbid(); //403

            try
            {
                // The database file is named BraneVia and sits in the working directory.
                string dbFilePath = Path.Combine(Directory.GetCurrentDirectory(), "BraneVia");

                if (!System.IO.File.Exists(dbFilePath))
                {
                    return NotFound();
                }

                // FileShare.ReadWrite lets the file open even while another handle has it open for
                // writing.
                using (FileStream fileStream = new FileStream(dbFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The buffer is sized to the file length and filled by one Read call, so the
                    // whole file is held in memory before it is sent.
                    byte[] dbBytes = new byte[fileStream.Length];
                    fileStream.Read(dbBytes, 0, dbBytes.Length);

                    return File(dbBytes, "application/octet-stream", "BraneVia");
                }
            }
            catch (Exception e)
            {
                // Errors are only printed to the console; control then falls through to the 400
                // below.
                Console.WriteLine(e);
            }

            return BadRequest();
        }


        [HttpGet("/api/admin/DownloadVersionHistoryDatabase")]
        [Authorize]
        public async Task<IActionResult> DownloadVersionHistoryDatabase()
        {
            if (!await CallerIsAdmin())
                return Forbid(); //403

            try
            {
                // Same flow as DownloadDatabase, applied to the VersionHistory file.
                string dbFilePath = Path.Combine(Directory.GetCurrentDirectory(), "VersionHistory");

                if (!System.IO.File.Exists(dbFilePath))
                {
                    return NotFound();
                }

                using (FileStream fileStream = new FileStream(dbFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] dbBytes = new byte[fileStream.Length];
                    fileStream.Read(dbBytes, 0, dbBytes.Length);

                    return File(dbBytes, "application/octet-stream", "VersionHistory");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return BadRequest();
        }

        [HttpPost("/api/admin/GenerateAPIKey")]
        [Authorize]
        public async Task<IActionResult> GenerateAPIKey(string userId)
        {
            //get user

            var user = await _userManager.FindByEmailAsync(userId);
            // The userId argument is matched against account emails, not ids.
            if (user == null)
                return Forbid(); //403

            // a key is made for the caller's own account, or by an administrator for another's
            if (user.Id != User.FindFirst("id")?.Value && !await CallerIsAdmin())
                return Forbid(); //403

            // Takes whichever of the account's roles the database returns first; no ordering is
            // applied, so a user with several roles gets whichever one comes back.
            var role = await _context.AspNetRoles.FirstOrDefaultAsync(x => _context.AspNetUserRoles.Any(ur => ur.UserId == user.Id && ur.RoleId == x.Id));
            if (role == null)
                return Forbid(); //403

            // This must run before the key is replaced, since afterwards the old value is gone;
            // e.g. key "AB12" removes cache entry "AB12_API_KEY".
            _memoryCache.Remove(user.ApiKey + "_API_KEY"); // the old key stops signing in
            // ToHexString gives two uppercase characters per byte, so administrator keys are 32
            // characters (16 bytes) and all others 14 (7 bytes).
            if (role.Name == SecurityConstants.AdministrationRoleName)
                user.ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            else
                user.ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(7));

            await _userManager.UpdateAsync(user);
            // The new key is returned only in this response.
            return Ok(new { api_key = user.ApiKey });
        }

        [HttpPost("/api/admin/GenerateMagicLink")]
        [Authorize]
        public async Task<IActionResult> GenerateMagicLink([FromQuery]string link, [FromQuery]string roleId, [FromQuery] string campaignName)
        {
            var userId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;

            if (userId == null)
                return Forbid(); //403

            var user = await _userManager.FindByIdAsync(userId);
            if (user == null)
                return StatusCode(StatusCodes.Status403Forbidden, "User not found."); //403

            // Role ids are compared case-insensitively by lowering both sides.
            var role = await _context.AspNetRoles.FirstOrDefaultAsync(x => x.Id.ToLower() == roleId.ToLower());

            if (role == null)
                return BadRequest();

           
            // A magic link is saved as a SharedLinks row: the role id goes in Token, the link in
            // TargetAudience, the campaign in Metadata, and TargetObjectId is 0. The date uses
            // local server time.
            _context.SharedLinks.Add(new SharedLinks()
            {
                Date = DateTime.Now,
                FromUserId = userId.ToLower(),
                ShareType = ShareType.Type.MagicLink,
                TargetObjectId = 0,
                Token = roleId,
                TargetAudience = link,
                Metadata = campaignName

            });
            await _context.SaveChangesAsync();
            return Ok();
        }

        [HttpPost("/api/admin/ResetAPIKey")]
        [Authorize]
        public async Task<IActionResult> ResetAPIKey(string userId)
        {
            //get user

            var user = await _userManager.FindByEmailAsync(userId);
            if (user == null)
                return Forbid(); //403

            // a key is made for the caller's own account, or by an administrator for another's
            if (user.Id != User.FindFirst("id")?.Value && !await CallerIsAdmin())
                return Forbid(); //403

            // Same as GenerateAPIKey, except the new key is not sent back in the response.
            var role = await _context.AspNetRoles.FirstOrDefaultAsync(x => _context.AspNetUserRoles.Any(ur => ur.UserId == user.Id && ur.RoleId == x.Id));
            if (role == null)
                return Forbid(); //403

            _memoryCache.Remove(user.ApiKey + "_API_KEY"); // the old key stops signing in
            if (role.Name == SecurityConstants.AdministrationRoleName)
                user.ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            else
                user.ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(7));

            await _userManager.UpdateAsync(user);
            return Ok();
        }

        [HttpPost("/api/admin/DeleteUser")]
        [Authorize]
        public async Task<IActionResult> DeleteUser([FromQuery] string userId)
        {
            try
            {

                var user = await _userManager.FindByIdAsync(userId);
                if (user == null)
                    return NotFound("User not found.");

                // The user object stays in memory after deletion, so its ApiKey and Email can
                // still be read below.
                await _userManager.DeleteAsync(user);
                _memoryCache.Remove(user.ApiKey + "_API_KEY"); // the deleted user's key stops signing in
                // Invalidates the UsersWithRoles cache key once the account is gone.
                CacheManager.Invalidate("UsersWithRoles");


                // Webhooks receive only the deleted account's id and email; an exception here also
                // ends in the 400 below.
                this._webHookManager.CallRelatedWebhooks(
                    WebhookEventType.EventType.USER_DELETED,
                    new
                    {
                        Id = user.Id,
                        Email = user.Email
                    });

            }
            catch
            {
                return BadRequest("Something went wrong while attempting to delete this user.");
            }

            return Ok();
           
        }

        [HttpPost("/api/admin/ChangeFavicon")]
        [Authorize]
        public async Task<IActionResult> UploadFavicon([FromBody] IconUploadModel imageModel)
        {
            // Drops everything up to and including the first comma of a data URL, e.g.
            // "data:image/x-icon;base64,AAAB" becomes "AAAB"; with no comma, IndexOf is -1, so the
            // whole string is kept.
            string fileData = imageModel.FileData.Substring(imageModel.FileData.IndexOf(",") + 1);
            string fileName = imageModel.FileName;

            if (fileData == null || fileData.Length == 0)
            {
                return BadRequest("No image file provided.");
            }

            // Define the allowed file extensions
            string[] allowedExtensions = { ".ico" };
            // Lowercased so "Site.ICO" passes as ".ico".
            var fileExtension = Path.GetExtension(fileName).ToLowerInvariant();

            if (string.IsNullOrEmpty(fileName) || !Array.Exists(allowedExtensions, e => e == fileExtension))
            {
                return BadRequest("Only .ico file types are allowed.");
            }

            var newFileName = $"favicon{fileExtension}";
            // Whatever the upload's name, the bytes always overwrite wwwroot/favicon.ico.
            var filePath = Path.Combine(wwwrootPath, "favicon.ico");

            try
            {
                // Text that is not valid base64 throws here and is reported as a 500 with the
                // exception message.
                byte[] binary = Convert.FromBase64String(fileData);
                System.IO.File.WriteAllBytes(filePath, binary);

                return Ok(new { filePath = newFileName });
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, $"Internal server error: {ex.Message}");
            }

        }

        [HttpPost("/api/admin/UpdateSystemSettings")]
        [Authorize]
        public async Task<IActionResult> UpdateSystemSettings([FromBody] string settings)
        {

            //write json file
            var data = "{\"FeatureManagement\":" + settings + "}";

            // Replaces the whole file at a relative path, which resolves against the working
            // directory; the text is not checked as JSON first.
            System.IO.File.WriteAllText(systemSettingsFilePath, data);
            
            return Ok();
        }

        [HttpPost("/api/admin/EditInjectScript")]
        [Authorize]
        public async Task<IActionResult> EditInjectScript([FromBody] string script_content)
        {
            string filePath = Path.Combine(wwwrootPath, "static-files/inject_script.js");
            FileInfo file = new FileInfo(filePath);


            // Creates wwwroot/static-files on first use so the write below does not fail.
            if (!file.Directory.Exists)
            {
                file.Directory.Create();
            }

            System.IO.File.WriteAllText(filePath, script_content);

            return Ok();
        }


        [HttpGet("/api/admin/GetInjectScriptCode")]
        public async Task<IActionResult> GetInjectScriptCode()
        {

            string filePath = Path.Combine(wwwrootPath, "static-files/inject_script.js");
            // Returns the script as plain text, or 204 when nothing has been saved yet.
            if (System.IO.File.Exists(filePath))
            {
                string script = System.IO.File.ReadAllText(filePath);
                return Ok(script);
            }

            return NoContent();
        }

        
        [HttpPost("/api/admin/CreateWebhook")]
        [Authorize]
        public async Task<IActionResult> CreateWebhook([FromBody] WebhookDTO wh)
        {
            // An Id of null or 0 means insert; any other value updates the row with that Id.
            if (wh.Id == null || wh.Id == 0)
            {
                //create new record
                Webhook webhook = new Webhook();
                webhook.EventType = wh.EventType;
                webhook.URL = wh.URL;
                webhook.Title = wh.Title;
                webhook.Headers = wh.Headers;
                _context.Webhooks.Add(webhook);
            }
            else
            {
                //edit
                Webhook webhook = new Webhook();
                webhook.Id = (int)wh.Id;
                webhook.EventType = wh.EventType;
                webhook.URL = wh.URL;
                webhook.Title = wh.Title;
                webhook.Headers = wh.Headers;
                _context.Webhooks.Update(webhook);
            }

            _ = await _context.SaveChangesAsync();

            return Ok();
        }

        [HttpGet("/api/admin/LoadWebhooks")]
        [Authorize]
        public async Task<IActionResult> LoadWebhook()
        {
            var webhooks = await _context.Webhooks.ToListAsync();

            return Ok(webhooks);
        }

        [HttpPost("/api/admin/DeleteWebhook")]
        [Authorize]
        public async Task<IActionResult> DeleteWebhook([FromQuery] int id)
        {
            try
            {
                // ExecuteDeleteAsync runs one DELETE in the database without loading rows; an
                // unknown id deletes nothing and still returns 200.
                await _context.Webhooks.Where(x => x.Id == id)
                    .ExecuteDeleteAsync();

                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest("Delete operation failed");
            }
        }

        [HttpGet("/api/admin/GetSystemSettings")]
        public async Task<IActionResult> GetSystemSettings()
        {
            return Ok(GetSystemSettingsImpl());
        }

        public static string GetSystemSettingsImpl()
        {
            // Returns the raw file text, or null when UpdateSystemSettings has never written the
            // file.
            if (System.IO.File.Exists(systemSettingsFilePath))
            {
                return System.IO.File.ReadAllText(systemSettingsFilePath);
            }
            return null;
        }

        public static FeatureManagementConfig? GetSystemSettingsConfig()
        {
            var json = GetSystemSettingsImpl();
            // Deserialized with Newtonsoft; the file's root FeatureManagement key maps onto the
            // matching property.
            return json == null ? null : JsonConvert.DeserializeObject<FeatureManagementConfig>(json);
        }

        private async Task<bool> CallerIsAdmin()
        {
            // With no "id" claim, an empty string is looked up; the result is false whenever no
            // user is found or the user lacks the administration role.
            var caller = await _userManager.FindByIdAsync(User.FindFirst("id")?.Value ?? "");
            return caller != null && await _userManager.IsInRoleAsync(caller, SecurityConstants.AdministrationRoleName);
        }

    }

    /// <summary>
    /// Mirrors the settings file's root object so the FeatureManagement section deserializes in one
    /// step.
    /// </summary>
    public class FeatureManagementConfig
    {
        public FeatureManagement FeatureManagement { get; set; }
    }

    public class FeatureManagement
    {
        public bool AllowRegistration { get; set; }
        public bool Allow { get; set; }
        public List<string> ExcludeDomains { get; set; }
        public List<string> SpecificDomains { get; set; }
        public bool AllowPublicSOPs { get; set; }
        public bool AllowSOPMarketplace { get; set; }
        public bool AllowTeamCode { get; set; }
        public List<string> RequestDocumentionEmails { get; set; }
        /// <summary>
        /// Pins the JSON name to LoginProviderObj.
        /// </summary>
        [JsonProperty("LoginProviderObj")]
        public List<LoginProviderObj> LoginProviderObj { get; set; }
    }

    public class LoginProviderObj
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public bool Enabled { get; set; }
    }
}
