/*
 * Runs the sharing workflow for onboardings and spaces: creating share records, confirming who may
 * open them, emailing verification codes, exchanging codes for a JWT, and listing or editing role
 * assignments. ShareOnboarding writes a SharedLinks row keyed by a random GUID token and, for
 * email shares, a SharedLinksTokens row for the recipient. ConfirmTargetAudience and
 * AuthorizeLoggedInUser add SharedLinksTokens rows for other emails that pass the share type's
 * check. SendVerificationEmail then puts a PIN on that row, and VerifyPIN trades the PIN for a
 * bearer token, creating a guest account when needed. A separate completion-check flow keeps its
 * PIN only in IMemoryCache under "VerC_" plus the email.
 */
using Syridor.CodeKnight.Email;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using TormeVan.Data;
using TormeVan.Enums;
using TormeVan.Models;
using TormeVan.Secuirty;
using TormeVan.Secuirty.TokenGeneration;
using static TormeVan.Controllers.ShareController;

namespace TormeVan.Controllers
{
    public class ShareController : Controller
    {
        /// <summary>
        /// Every endpoint reads and writes through this context, and most call SaveChanges right
        /// after adding rows rather than batching.
        /// </summary>
        ApplicationDbContext _context;
        /// <summary>
        /// Used to look up accounts by email and to create guest accounts in VerifyPIN.
        /// </summary>
        private readonly UserManager<AspNetUser> _userManager;
        private readonly SignInManager<AspNetUser> _signInManager;
        private readonly IConfiguration _config;
        /// <summary>
        /// Holds only the completion PINs, keyed "VerC_" + email, each living 30 minutes.
        /// </summary>
        private IMemoryCache _cache;

        public ShareController(
         ApplicationDbContext context,
         UserManager<AspNetUser> userManager,
         SignInManager<AspNetUser> signInManager,
         IConfiguration configuration,
         IMemoryCache cache
        )
        {

            _userManager = userManager;
            this._signInManager = signInManager;
            _context = context;
            this._config = configuration;
            this._cache = cache;
        }

        /// <summary>
        /// Creates a share and returns the URL the recipient should open. shareObjectType picks the
        /// table that targetObjectId is looked up in, and shareType decides who the share is for.
        /// An email share also sends the recipient a message in the background.
        /// </summary>
        [Route("api/share/ShareOnboarding"), HttpPost]
        [Authorize]
        public async Task<IActionResult> ShareOnboarding([FromQuery] int targetObjectId, string ToEmail, int shareType, int shareObjectType, string targetAudience, bool? requireEmailVerification)
        {
            if (HttpContext.User == null)
            {
                return Forbid();
            }
            // The "id" claim is the user key. The sender lookup runs on it before the other
            // checks, so a missing claim usually ends at the sender check.
            string? UserId = this.User.FindFirst("id")?.Value;
            AspNetUser? senderUser = await this._context.Users.FirstOrDefaultAsync(x => x.Id == UserId);
            if (senderUser == null)
            {
                return BadRequest("Sender not logged in properly.");
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            if (string.IsNullOrWhiteSpace(UserId))
            {
                return BadRequest("No user");
            }



            // Only feeds the email title and body. It is filled for both object kinds.
            ShareDetails shareDetails = new ShareDetails();
            // Any value other than ONBOARDING is looked up as a space. A value that is neither
            // ONBOARDING nor SPACE can pass this check but leaves url empty further down.
            if (shareObjectType == (int)ShareObjectType.ShareObjectTypeEnum.ONBOARDING)
            {
                var onboarding = _context.Onboardings.Find(targetObjectId);
                if (onboarding == null)
                {
                    return BadRequest("No such onboarding.");
                }
                shareDetails.Title = onboarding.Name;
                shareDetails.Description = onboarding.Description;
            }
            else
            {
                var space = _context.Spaces.Find(targetObjectId);
                if (space == null)
                {
                    return BadRequest("No such space.");
                }
                shareDetails.Title = space.Title;
                shareDetails.Description = space.Description;

            }

            // The GUID string is the only key linking the SharedLinks row, its SharedLinksTokens
            // rows and the returned URL.
            string token = Guid.NewGuid().ToString();
            // For an email share the audience is overwritten with the recipient address, and for a
            // link share it is blanked. Any other type, such as SpecificDomains, keeps the
            // caller's targetAudience, which ConfirmTargetAudience later matches as a domain
            // suffix.
            if (shareType == (int)ShareType.Type.Email)
            {
                targetAudience = ToEmail;
            }

            if (shareType == (int)ShareType.Type.Link)
            {
                targetAudience = "";
            }

            // Store metadata for shared link
            string? metadata = null;
            // Metadata is written only for link shares whose caller sent the flag. For example,
            // true is stored as {"requireEmailVerification":true}. IsSharedOnboarding reads it
            // back, and a null value there means no verification.
            if (shareType == (int)ShareType.Type.Link && requireEmailVerification.HasValue) {
                metadata = JsonConvert.SerializeObject(new { requireEmailVerification = requireEmailVerification.Value });
            }

            // OnboardingId and TargetObjectId both get targetObjectId, even for spaces.
            // IsSharedOnboarding and SendVerificationEmail compare OnboardingId, while
            // AuthorizeLoggedInUser and IsSharedSpace compare TargetObjectId. Date is local time,
            // matching the one-month expiry check in SendVerificationEmail.
            _context.SharedLinks.Add(new SharedLinks()
            {
                FromUserId = UserId,
                OnboardingId = targetObjectId,
                TargetObjectId = targetObjectId,
                TargetAudience = targetAudience,
                ShareType = (ShareType.Type)shareType,
                ShareObjectType = (ShareObjectType.ShareObjectTypeEnum)shareObjectType,
                Date = DateTime.Now,
                Token = token,
                Metadata = metadata
            });
            // Pre-registers the recipient for the token. ConfirmTargetAudience therefore returns
            // Ok for that address at once, and SendVerificationEmail finds the row to attach a PIN
            // to.
            if(shareType == (int)ShareType.Type.Email)
            {
                _context.SharedLinksTokens.Add(new SharedLinkToken()
                {
                    Email = ToEmail,
                    TokenId = token
                });
            }
            // The share is saved before the URL is built and the email queued, so it exists even
            // if sending fails.
            this._context.SaveChanges();

            string url = "";
            if (shareObjectType == (int)ShareObjectType.ShareObjectTypeEnum.ONBOARDING)
            {
                // The URL reuses the scheme and host of the current request. Onboardings open the
                // pdf-view page with oid and token, and spaces open their page with spaceToken.
                url = this.HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/pages/pdf-view?oid=" + targetObjectId.ToString() + "&token=" + token;
            }
            else if (shareObjectType == (int)ShareObjectType.ShareObjectTypeEnum.SPACE)
            {
                url = this.HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/pages/space/" + targetObjectId.ToString() + "?spaceToken=" + token;
            }


            // Only failures while building the email payload reach this catch. They are logged,
            // and the caller still gets ok = true.
            try
            {
                if (shareType == (int)ShareType.Type.Email)
                {
                    // The html field carries the full URL with scheme. The separate url field is
                    // always the pdf-view path without a scheme, even for a space.
                    var requestObject = JObject.FromObject(new
                    {
                        html = @"<h1>" + shareDetails.Title + "</h1>"
                        + "<p>" + shareDetails.Description + "</p>"
                        + "<strong>Full url:</strong>" + "<a href='" + url + "'>" + url + "</a><br/><br/><br/>",
                        from = senderUser.Email,
                        url = HttpContext.Request.Host.ToString() + "/pages/pdf-view?oid=" + targetObjectId.ToString() + "&token=" + token,
                        home = this.HttpContext.Request.Host,
                        motto = "Cool | Not cool"
                    });
                    // The send is not awaited, so the response does not wait for the mail server.
                    // Failures inside are only logged and never change the result.
                    Task.Run(() =>
                    {
                        try
                        {
                            EmailManager.SendEmailWithTemplate(new List<string> { ToEmail }, "[MelvoVel] " + shareDetails.Title + " was shared with you by " + senderUser.Email, "MaterialShare", requestObject);
                        }
                        catch (Exception)
                        {
                            Log.Error("[SHARE] [EMAIL] Error sharing " + shareType + " " + shareObjectType + " " + targetObjectId);
                        }
                    });


                }
            }
            catch (Exception)
            {
                Log.Error("[SHARE] Error sharing " + shareType + " " + shareObjectType + " " + targetObjectId);
            }

            // type is the enum name lowercased, so ONBOARDING gives "onboarding". A number with no
            // enum member is cast as is and yields its digits.
            return Json(new { ok = true, url = url, type = ((ShareObjectType.ShareObjectTypeEnum)shareObjectType).ToString().ToLower() });
        }

        /// <summary>
        /// Gives the recipient of a share a PIN by email, or reports that a recent one is still
        /// valid. The steps run in order: find the link by token, match OnboardingId, check expiry,
        /// then find the SharedLinksTokens row. The row must already exist, so link and domain
        /// shares need ConfirmTargetAudience or AuthorizeLoggedInUser first.
        /// </summary>
        [Route("api/share/SendVerificationEmail"), HttpPost]
        public async Task<IActionResult> SendVerificationEmail([FromQuery] int OnboardingId, string token, string email, bool? forceEmailOnExistingToken)
        {
            var link = _context.SharedLinks.FirstOrDefault(x => x.Token == token);
            // Placeholder that the email lookups below replace. When a lookup finds no account,
            // the response's email is null.
            var foundUser = new AspNetUser();
            if (link == null)
            {
                return NotFound();
            }
            if (link.OnboardingId != OnboardingId)
            {
                return BadRequest();
            }
            // A link is deleted on first access after a month. For example, one created 40 days
            // ago fails this test, is removed and returns BadRequest.
            if (link.Date.AddMonths(1) < DateTime.Now)
            {
                _context.SharedLinks.Remove(link);
                _context.SaveChanges();
                return BadRequest();
            }
            try
            {

                // For email shares the supplied email is ignored, and only the recorded recipient
                // can receive a PIN.
                if (link.ShareType == ShareType.Type.Email)
                {
                    email = link.TargetAudience;
                }

                // Both the email and the token must match one row. Otherwise the caller gets
                // NotFound and no mail is sent.
                var request = _context.SharedLinksTokens.FirstOrDefault(x => x.Email == email && x.TokenId == token);
                if (request == null)
                {
                    return NotFound();
                }

                // A new GUID PIN is issued only when the stored one is over 30 minutes old.
                // VerifyPIN applies the same 30-minute window, so a PIN is reused until it would
                // expire.
                if (request.PIN_Timestamp.AddMinutes(30) < DateTime.Now)
                {
                  
                    request.PIN = Guid.NewGuid().ToString();
                    request.PIN_Timestamp = DateTime.Now;
                }
                else
                {
                    // Inside the 30-minute window with no force flag, nothing is mailed and 202 is
                    // returned. Any non-null force value, even false, skips this and resends the
                    // existing PIN.
                    if (forceEmailOnExistingToken == null)
                    {
                        foundUser = await this._userManager.FindByEmailAsync(email);
                        if (foundUser != null)
                        {
                            return Accepted(new { email = foundUser.Email });
                        }
                        return Accepted(new { email = foundUser });
                    }
                    
                }
                // Unlike ShareOnboarding, the mail is sent synchronously inside the try block.
                var requestObject = JObject.FromObject(new
                {
                    html = "<p>Your verification code is </p><strong>" + request.PIN + "</strong><br/><br/>",
                    url = HttpContext.Request.Host,
                    motto = "Cool | Not cool",
                    from = "MelvoVel System"
                });
                EmailManager.SendEmailWithTemplate(new List<string> { request.Email }, "[MelvoVel] Verification token", "MaterialShare", requestObject);
            }
            catch (Exception)
            {
                //ignore
            }
            // Runs whenever the try block did not return early, so a regenerated PIN is stored
            // even if sending threw.
            _context.SaveChanges();
            // A 200 here, against the 202 above, tells the client a mail was attempted. The email
            // field tells it whether an account already exists.
            foundUser = await this._userManager.FindByEmailAsync(email);
            if (foundUser != null)
            {
                return Ok(new { email = foundUser.Email });
            }
            return Ok(new { email = foundUser });
        }

        /// <summary>
        /// Emails a completion code that is kept only in the cache and tied to no share record.
        /// Each address gets at most one mail per 30 minutes, and repeat calls within that time
        /// return Ok without resending. The caller always gets 200 with the email echoed back.
        /// </summary>
        [Route("api/share/SendEmailForCompletionVerification"), HttpPost]
        public async Task<IActionResult> SendEmailForCompletionVerification([FromQuery] string email)
        {
            try
            {
                // Any cached entry, even one made seconds earlier, blocks a second mail until it
                // expires.
                var isAdded = _cache.Get("VerC_" + email);
                if (isAdded != null)
                {
                    return Ok();
                }
                var pin = Guid.NewGuid().ToString();
                // The entry expires 30 minutes after it is set, which bounds how long
                // VerifyEmailForCompletion accepts the code.
                _cache.Set("VerC_" + email, pin, TimeSpan.FromMinutes(30));
                var requestObject = JObject.FromObject(new
                {
                    html = "<p>Your verification code is </p><strong>" + pin + "</strong><br/><br/>",
                    url = HttpContext.Request.Host,
                    motto = "Cool | Not cool",
                    from = "MelvoVel System"
                });
                EmailManager.SendEmailWithTemplate(new List<string> { email }, "[MelvoVel] Verification token", "MaterialShare", requestObject);
            }
            catch (Exception ex)
            {
                Log.Error("[FAILED TO SEND EMAILS FOR VERIFYING ANONYMOUS USER" + ex);
                // Removing the entry after a failed send lets the next call try again at once
                // instead of waiting out the 30 minutes.
                _cache.Remove("VerC_" + email);
            }
            return Ok(email);
        }

        /// <summary>
        /// Checks a completion code against the cache only. A match removes the entry, so each code
        /// works once. A mismatch, an expired entry or an unknown email all return Forbid.
        /// </summary>
        [Route("api/share/VerifyEmailForCompletion"), HttpPost]
        public async Task<IActionResult> VerifyEmailForCompletion([FromQuery] string email, string pin)
        {
            try
            {
                string pinCached = "VerC_" + email;
                // outPin stays null when there is no entry, which the comparison below treats as a
                // failure.
                _cache.TryGetValue(pinCached, out string? outPin);
                if (outPin != null && outPin == pin)
                {
                    _cache.Remove(pinCached);
                    return Ok();
                }
                else
                {
                    return Forbid();
                }
            }
            catch (Exception)
            {
                //ignore
            }
            return Forbid();
        }

        /// <summary>
        /// Deletes every AssignedItemsByRoles row matching item, role id and object type in one
        /// statement. The role id is compared exactly, while AssignRoleToItem stores it lowercased,
        /// so callers must send it lowercase to hit those rows.
        /// </summary>
        [HttpPost("api/share/UnassignRoleToItem")]
        [Authorize]
        public async Task<IActionResult> UnassignRoleToItem([FromBody] AssignRoleRequest req)
        {
            if (HttpContext.User == null)
            {
                return Forbid();
            }

            try
            {

                // ExecuteDeleteAsync runs directly in the database and bypasses the change
                // tracker, so no SaveChanges is needed.
                await this._context.AssignedItemsByRoles.Where(x => x.ItemId == req.itemId && x.RoleId == req.roleId && (int)x.ShareObjectType == req.shareObjectType).ExecuteDeleteAsync();
                // Invalidated with the same key as AssignRoleToItem, after the database change has
                // been made.
                CacheManager.Invalidate("AssignedItemsByRoles");
            }
            catch (Exception)
            {
                //ignore
            }

            return Ok();
        }

        /// <summary>
        /// Links a role to an item after checking that the role exists. The code does not look for
        /// an identical existing row, so repeated calls add repeated rows. Errors while saving are
        /// swallowed and Ok is still returned.
        /// </summary>
        [HttpPost("api/share/AssignRoleToItem")]
        [Authorize]
        public async Task<IActionResult> AssignRoleToItem([FromBody] AssignRoleRequest req)
        {

            if (HttpContext.User == null)
            {
                return Forbid();
            }

            // Both sides are lowercased, so "Editor" finds a role whose id is "editor".
            AspNetRole? foundRole = await this._context.AspNetRoles.FirstOrDefaultAsync(x => x.Id.ToLower() == req.roleId.ToLower());
            if (foundRole == null)
            {
                return BadRequest();
            }
            try
            {
                await this._context.AssignedItemsByRoles.AddAsync(new AssignedItemsByRole()
                {
                    ItemId = req.itemId,
                    RoleId = req.roleId.ToLower(),
                    ShareObjectType = (ShareObjectType.ShareObjectTypeEnum)req.shareObjectType
                });
                await this._context.SaveChangesAsync();
                CacheManager.Invalidate("AssignedItemsByRoles");
            }
            catch (Exception)
            {
                //ignore
            }
            return Ok();
        }

        /// <summary>
        /// Shares an item by email with each listed account, with no mail sent. Each email gets its
        /// own token, an email-type SharedLinks row and a pre-verified SharedLinksTokens row, saved
        /// one email at a time. OnboardingId is left unset.
        /// </summary>
        [HttpPost("api/share/AssignUsersToItem")]
        [Authorize]
        public async Task<IActionResult> AssignUsersToItem([FromBody] AssignUserRequest req)
        {

            if (HttpContext.User == null)
            {
                return Forbid();
            }
            // Stored as FromUserId on every share row this request creates.
            string? shareUserId = this.User.FindFirst("id")?.Value;
            // Processing stops at the first email without an account. With [a, b, c] and b
            // unknown, a is already saved, BadRequest is returned, and c is never reached.
            foreach (string email in req.emails)
            {
                AspNetUser? foundUser = await this._userManager.FindByEmailAsync(email);
                if (foundUser == null)
                {
                    return BadRequest();
                }
                try
                {
                    if (foundUser == null)
                    {
                        return BadRequest();
                    }

                    // A separate token per recipient means deleting or reading one share does not
                    // affect the others.
                    string token = Guid.NewGuid().ToString();
                    this._context.SharedLinks.Add(new SharedLinks()
                    {
                        TargetObjectId = req.itemId,
                        TargetAudience = email,
                        ShareType = ShareType.Type.Email,
                        ShareObjectType = (ShareObjectType.ShareObjectTypeEnum)req.shareObjectType,
                        Token = token,
                        Date = DateTime.UtcNow,
                        FromUserId = shareUserId,
                    });
                    this._context.SharedLinksTokens.Add(new SharedLinkToken()
                    {
                        TokenId = token,
                        Email = email
                    });
                    this._context.SaveChanges();
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            return Ok();
        }

        /// <summary>
        /// Records that an email may open a share, according to the share's type. An email already
        /// registered for the token returns Ok without change. Link shares accept any email. Domain
        /// shares accept only a matching suffix. Email shares accept only the pre-registered
        /// recipient. Other types return Ok without writing.
        /// </summary>
        [HttpPost("api/share/ConfirmTargetAudience")]
        public async Task<IActionResult> ConfirmTargetAudience(string email, string token)
        {



            var link = await this._context.SharedLinks.FirstOrDefaultAsync(x => x.Token == token);
            if(link == null)
            {
                return NotFound();
            }
            var foundToken = this._context.SharedLinksTokens.FirstOrDefault(x => x.Email == email && x.TokenId == token);
            if(foundToken != null)
            {
                return Ok();
            }
            if (link.ShareType == ShareType.Type.SpecificDomains)
            {
                if (email != "" && link.TargetAudience != "" && email.EndsWith("@" + link.TargetAudience.TrimStart('@')))
                {
                    _context.SharedLinksTokens.Add(new SharedLinkToken()
                    {
                        Email = email,
                        TokenId = token
                    });
                    this._context.SaveChanges();
                    return Ok();
                }else{
                  return BadRequest();
                }
                
            }
            else if (link.ShareType == ShareType.Type.Link)
            {
                    _context.SharedLinksTokens.Add(new SharedLinkToken()
                {
                    Email = email,
                    TokenId = token
                });
                this._context.SaveChanges();
                return Ok();
            }
            // Reached for email shares only when the address is not the registered one, because
            // that one returned Ok earlier.
            return link.ShareType == ShareType.Type.Email ? BadRequest() : Ok();
        }
    
        /// <summary>
        /// Returns a code the client uses to pick the next step. Link shares return 0 when their
        /// metadata asks for email verification and 2 otherwise, and every other type returns its
        /// ShareType value.
        /// </summary>
        [HttpPost("api/share/IsSharedOnboarding")]
        public async Task<IActionResult> IsSharedOnboarding([FromQuery] int OnboardingId, string token)
        {
            var link = _context.SharedLinks.FirstOrDefault(x => x.Token == token);
            if (link == null)
            {
                return NotFound();
            }
            if (link.OnboardingId != OnboardingId)
            {
                return NotFound();
            }
            
            if (link.ShareType == ShareType.Type.Link)
            {
                try
                {
                    if (!string.IsNullOrEmpty(link.Metadata))
                    {
                        // Newtonsoft reads the JSON true as a boxed bool, which Convert.ToBoolean
                        // accepts. Any parse error falls through to 2.
                        var metadata = JsonConvert.DeserializeObject<Dictionary<string, object>>(link.Metadata);
                        if (metadata != null && metadata.ContainsKey("requireEmailVerification"))
                        {
                            var requireEmailVerification = Convert.ToBoolean(metadata["requireEmailVerification"]);
                            if (requireEmailVerification)
                            {
                                return Ok(0); // Require email verification
                            }
                        }
                    }
                    return Ok(2); // No verification needed
                }
                catch (Exception ex)
                {
                    Log.Warning("Failed to parse metadata for shared link {Token}: {Error}", token, ex.Message);
                    return Ok(2); // Default to no verification if metadata parsing fails
                }
            } else {
                return Ok(link.ShareType);
            }
        }

        /// <summary>
        /// Grants the caller access to a share by adding a SharedLinksTokens row for their email.
        /// The email comes from the JWT email claim or, failing that, from the X-Anonymous-Id
        /// header. Unlike ConfirmTargetAudience, nothing checks for an existing row, so each
        /// successful call adds another one.
        /// </summary>
        [HttpPost("api/share/AuthorizeLoggedInUser")]
        public async Task<IActionResult> AuthorizeLoggedInUser([FromQuery] int targetObjectId, string token_id)
        {
            string? userEmail = null;
            AspNetUser? user = null;
            
            // Check if user is logged in via JWT token
            if (HttpContext.User != null && HttpContext.User.Identity.IsAuthenticated)
            {
                try
                {
                    // Get email from JWT token claims
                    userEmail = HttpContext.User.FindFirst(ClaimTypes.Email)?.Value;
                    
                    if (!string.IsNullOrEmpty(userEmail))
                    {
                        user = await this._userManager.FindByEmailAsync(userEmail);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to get user from JWT token: {Error}", ex.Message);
                }
            }
            
            // Check for anonymous user via headers
            if (user == null)
            {
                // Used only when no account came from the JWT. The derived address is assigned
                // even when no account has it, so userEmail becomes non-empty while user may stay
                // null and skip the role check.
                var anonymousId = Request.Headers["X-Anonymous-Id"].FirstOrDefault();
                if (!string.IsNullOrEmpty(anonymousId))
                {
                    userEmail = $"anonymous-{anonymousId}@melvovel.example";
                    user = await this._userManager.FindByEmailAsync(userEmail);
                }
            }
            
            // Forbidden only when neither the JWT nor the header gave an email.
            if (string.IsNullOrEmpty(userEmail))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "No valid user found.");
            }
            
            // Check if user has appropriate role
            if (user != null)
            {
                // An account found here must hold the guest role, compared case-insensitively.
                // Otherwise the call returns 204 and no row is written.
                var hasRole = _context.AspNetUserRoles.FirstOrDefault(x => x.UserId == user.Id && x.RoleId.ToLower() == SecurityConstants.GuestRoleId.ToLower());
                if (hasRole == null)
                {
                    return NoContent();
                }
            }
            // The link must match both the token and TargetObjectId, the same pair IsSharedSpace
            // checks.
            var link = _context.SharedLinks.FirstOrDefault(x => x.Token == token_id && x.TargetObjectId == targetObjectId);
            if (link == null)
            {
                return NotFound();
            }
            
            if (link.ShareType == ShareType.Type.SpecificDomains)
            {
                if (userEmail != "" && link.TargetAudience != "" && userEmail.EndsWith("@" + link.TargetAudience.TrimStart('@')))
                {
                    _context.SharedLinksTokens.Add(new SharedLinkToken()
                    {
                        Email = userEmail,
                        TokenId = token_id
                    });
                    this._context.SaveChanges();
                    return Ok();
                }else{
                  return BadRequest();
                }
                
            }
            else if (link.ShareType == ShareType.Type.Link)
            {
                _context.SharedLinksTokens.Add(new SharedLinkToken()
                {
                    Email = userEmail,
                    TokenId = token_id
                });
                this._context.SaveChanges();
                return Ok();
            }

            else if (link.ShareType == ShareType.Type.Email)
            {
                // An exact, case-sensitive string comparison between the recorded recipient and
                // the caller's email.
                if(link.TargetAudience == userEmail)
                {
                    _context.SharedLinksTokens.Add(new SharedLinkToken()
                    {
                        Email = userEmail,
                        TokenId = token_id
                    });
                    this._context.SaveChanges();
                    return Ok();   
                }else{
                    return Forbid();
                }
            }
                // Share types other than the three above return Ok without writing a row.
                return Ok();
        }

        /// <summary>
        /// Trades a PIN for a bearer token. The PIN must belong to the token and be at most 30
        /// minutes old. If the email has no account, a guest account is created with the email as
        /// user name, the email confirmed, and the guest role. The user's roles and
        /// highest-priority role are returned with the JWT.
        /// </summary>
        [Route("api/share/VerifyPIN"), HttpPost]
        public async Task<IActionResult> VerifyPIN([FromQuery] string pin, string token)
        {


            try
            {
                var request = _context.SharedLinksTokens.FirstOrDefault(x=>x.TokenId== token && x.PIN == pin);
                // An expired row is kept, so the next SendVerificationEmail call issues a new PIN
                // for it.
                if(request == null || request.PIN == null || request.PIN_Timestamp.AddMinutes(30) < DateTime.Now)
                {
                   return NotFound();
                }
                var user = new AspNetUser();
                user.UserName = request.Email;
                user.Email = request.Email;
                if (await this._context.AspNetUsers.FirstOrDefaultAsync(x => x.Email == request.Email) == null)
                {
                   
                    // Created without a password, so the account is used through tokens like the
                    // one issued below.
                    IdentityResult resCreateUser = this._userManager.CreateAsync(user).Result;
                    user.EmailConfirmed = true;
                    IdentityResult resEmailConfirm = this._userManager.UpdateAsync(user).Result;
                    if (resCreateUser.Errors.Count() > 0 && resEmailConfirm.Errors.Count() > 0)
                    {
                        return BadRequest(new { ok = false, errors = resCreateUser.Errors });
                    }
                    
                    // Both ids are stored lowercased, and the join below lowercases both sides so
                    // the row still matches.
                    this._context.AspNetUserRoles.Add(new AspNetUserRole() { RoleId = SecurityConstants.GuestRoleId.ToLower(), UserId = user.Id.ToLower() });
                    try
                    {
                        this._context.SaveChanges();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
                else
                {
                    user = this._context.AspNetUsers.FirstOrDefault(x => x.Email == request.Email);
                }
                // Joins user-role rows to roles on lowercased ids and keeps each role name
                // lowercased, for comparison with RolePriorities.
                var roles = await this._context.AspNetUserRoles.Join(this._context.AspNetRoles, ur => ur.RoleId.ToLower(), r => r.Id.ToLower(), (ur, r) => new
                {
                    ur,
                    r
                }).Where(h => h.ur.UserId.ToLower() == user.Id.ToLower()).Select(h => h.r.Name.ToLower()).ToListAsync();
                // Takes the matching RolePriorities entry with the smallest value. If admin mapped
                // to 1 and guest to 3, a user holding both gets "admin". The result is null when
                // none match.
                string? highestRole = SecurityConstants.RolePriorities.Where(entry => roles.Contains(entry.Key.ToLower())).OrderBy(entry => entry.Value).Select(entry => entry.Key.ToLower()).FirstOrDefault();
                // Clients read the token from the beared_token field, spelled as it stands.
                var bearerToken = JWTTokenGeneration.GenerateJwtToken(user, HttpContext.Request.Host.ToString());
                return Ok(new { beared_token = bearerToken, user = new { user.Email, user.UserName }, iss = new { issuer = "Syridor" }, roles = roles, role = highestRole });
            }
            catch (Exception)
            {

            }
            // Any exception above ends here with a 200 and an empty body.
            return Ok();
        }
        /// <summary>
        /// Carries the title and description that ShareOnboarding puts into the share email.
        /// </summary>
        public class ShareDetails{
            public string Title {get;set;}
            public string Description{get;set;}
        }

     
        /// <summary>
        /// Lists the non-link shares of one item and its role and user assignments. Each share
        /// includes its sender, target account, the roles assigned to the item, and any verified
        /// emails other than the target. The assignments are returned twice, with the same data
        /// under PascalCase-style and camelCase-style member names.
        /// </summary>
        [Route("api/share/GetAllSharedItems"), Authorize, HttpGet]
        public async Task<IActionResult> GetAllSharedItems([FromQuery] int id, int shareObjectType)
        {
            // The nested queries sit inside the projection, so EF turns them into subqueries.
            // assignedRoles filters by ItemId only, while roleAssignments below also filters by
            // object type.
            var sharedLinks = await _context.SharedLinks
            .Where(x => x.TargetObjectId == id && (int)x.ShareObjectType == shareObjectType && x.ShareType!=ShareType.Type.Link)
            .Select(x=> new{x.Id,x.Date,x.Token,x.TargetObjectId,x.ShareObjectType,OnboardingId = x.OnboardingId, x.TargetAudience,x.FromUserId,x.SpaceId,x.ShareType,x.AddedAt,x.WasUpdated, FromUser = _context.AspNetUsers.Where(u => u.Id == x.FromUserId).Select(u => new {u.UserName,u.Id, u.Image}).FirstOrDefault(),TargetUser=_context.AspNetUsers.Where(u => u.Email == x.TargetAudience).Select(u => new {u.UserName,u.Id, u.Image}).FirstOrDefault(), assignedRoles = _context.AssignedItemsByRoles.Where(y=>y.ItemId == x.TargetObjectId).Select(y=> new{y.Id,y.RoleId,y.AssignedAt,roleName = _context.AspNetRoles.FirstOrDefault(r=> r.Id == y.RoleId).Name}).ToList(), verifiedEmails = _context.SharedLinksTokens.Where(v=>v.TokenId == x.Token && v.Email != x.TargetAudience).Select(v=> new{v.Email}).ToList()})
            .ToListAsync();

            // Loaded into memory once. The lookups that follow use in-memory id lists with
            // Contains.
            var roleAssignments = await _context.AssignedItemsByRoles
                .Where(x => x.ItemId == id && (int)x.ShareObjectType == shareObjectType)
                .ToListAsync();

            var roleIds = roleAssignments.Select(x => x.RoleId).ToList();
            var roles = await _context.AspNetRoles
                .Where(r => roleIds.Contains(r.Id))
                .ToListAsync();

            var users = await _context.AspNetUsers
                .Where(u => roleAssignments.Select(ra => ra.AssignedByUserId).Contains(u.Id))
                .ToListAsync();

            // Rows with an AspNetUserId are user assignments, typed "user" below. The rest are
            // typed "role".
            var aspNetUserIds = roleAssignments.Select(ra => ra.AspNetUserId).Where(id => !string.IsNullOrEmpty(id)).ToList();
            var aspNetUsers = await _context.AspNetUsers
                .Where(u => aspNetUserIds.Contains(u.Id))
                .ToListAsync();

            var roleAssignmentResults = roleAssignments.Select(ra => new
            {
                ra.Id,
                ra.ItemId,
                ra.RoleId,
                RoleName = roles.FirstOrDefault(r => r.Id == ra.RoleId)?.Name,
                ra.AssignedAt,
                ra.AssignedByUserId,
                AssignedByUserName = users.FirstOrDefault(u => u.Id == ra.AssignedByUserId)?.UserName,
                AssignedByUserEmail = users.FirstOrDefault(u => u.Id == ra.AssignedByUserId)?.Email,
                Type = string.IsNullOrEmpty(ra.AspNetUserId) ? "role" : "user",
                ra.AspNetUserId,
                AspNetUserName = aspNetUsers.FirstOrDefault(u => u.Id == ra.AspNetUserId)?.UserName,
                AspNetUserEmail = aspNetUsers.FirstOrDefault(u => u.Id == ra.AspNetUserId)?.Email
            }).ToList();

            var roleAssignmentsList = roleAssignments.Select(ra => new
            {
                id = ra.Id,
                itemId = ra.ItemId,
                roleId = ra.RoleId,
                roleName = roles.FirstOrDefault(r => r.Id == ra.RoleId)?.Name,
                assignedAt = ra.AssignedAt,
                assignedByUserId = ra.AssignedByUserId,
                assignedByUserName = users.FirstOrDefault(u => u.Id == ra.AssignedByUserId)?.UserName,
                assignedByUserEmail = users.FirstOrDefault(u => u.Id == ra.AssignedByUserId)?.Email,
                type = string.IsNullOrEmpty(ra.AspNetUserId) ? "role" : "user",
                aspNetUserId = ra.AspNetUserId,
                aspNetUserName = aspNetUsers.FirstOrDefault(u => u.Id == ra.AspNetUserId)?.UserName,
                aspNetUserEmail = aspNetUsers.FirstOrDefault(u => u.Id == ra.AspNetUserId)?.Email
            }).ToList();

            return Ok(new {
                sharedLinks,
                roleAssignmentResults,
                roleAssignmentsList
            });
        }

        /// <summary>
        /// Removes one SharedLinks row by its primary key. This method does not touch
        /// SharedLinksTokens rows for that token.
        /// </summary>
        [HttpPost, Route("api/share/DeleteSharedLink"), Authorize]
        public async Task<IActionResult> DeleteSharedLink([FromQuery] int id)
        {
            var sharedLink = _context.SharedLinks.Find(id);
            if (sharedLink == null)
            {
                return NotFound();
            }
            
            _context.SharedLinks.Remove(sharedLink);
            _context.SaveChanges();
            
            return Ok();
        }


        // the share token comes as the query value "token", which CheckForApiKey hands on as a bearer token, so no sign-in is asked here
        [HttpPost, Route("api/share/IsSharedSpace"), AllowAnonymous]
        public async Task<IActionResult> IsSharedSpace([FromQuery] int SpaceId, string token)
        {
            // Returns the stored ShareType so the client can choose the confirmation step. Unlike
            // IsSharedOnboarding, link metadata is not read here.
            var link = _context.SharedLinks.FirstOrDefault(x => x.Token == token&x.TargetObjectId == SpaceId);
            if(link == null)
            {
                
                return NotFound();
            }
            return Ok(link.ShareType);
        }

    }
}
