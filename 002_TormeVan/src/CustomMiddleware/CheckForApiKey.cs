/*
 * Turns a "token" query value or an "ApiKey" header into a Bearer Authorization header before the
 * request continues. A non-empty query token takes precedence. A key is looked up first in the
 * memory cache, then matched against AspNetUsers.ApiKey, and a JWT is generated for the matching
 * user and request host. Each path ends by calling the next delegate, so an unknown key reaches
 * the rest of the pipeline with its headers unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using System.IdentityModel.Tokens.Jwt;
using TormeVan.Data;
using TormeVan.Secuirty.TokenGeneration;
using System;

namespace TormeVan.CustomMiddleware
{
    public class CheckForApiKey
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Suffix that keeps these cache entries apart from other keys; header "abc" is stored
        /// under "abc_API_KEY".
        /// </summary>
        private readonly string API_KEY = "_API_KEY";

        public CheckForApiKey(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(
            HttpContext context,
            ApplicationDbContext dbContext,
            IMemoryCache cache
        )
        {
            StringValues apiKey;
            StringValues token;
            if (context.Request.Query.TryGetValue("token", out token))
            {
                // An empty token value falls through to the ApiKey check below.
                if (!string.IsNullOrEmpty(token))
                {
                    // Overwrites any Authorization header the client sent.
                    context.Request.Headers.Authorization = "Bearer " + token.ToString();
                    await _next(context);
                    return;
                }
            }
            if (context.Request.Headers.TryGetValue("ApiKey", out apiKey))
            {
                if (cache.TryGetValue(apiKey + API_KEY, out object res))
                {
                    context.Request.Headers.Authorization = "Bearer " + res.ToString();

                    await _next(context);
                    return;
                }

                var user = await dbContext.AspNetUsers.FirstOrDefaultAsync(x =>
                    x.ApiKey == apiKey.ToString()
                );

                // No matching user, so nothing is cached and no Authorization header is set.
                if (user == null)
                {
                    await _next(context);
                    return;
                }

                // The request host is passed in, so a token is minted per host, and the cache
                // entry below reuses it for that key.
                var jwtToken = JWTTokenGeneration.GenerateJwtToken(
                    user,
                    context.Request.Host.ToString()
                );
                // Kept well inside the token's 7 days, so an expired token is not served and a changed or
                // deleted key stops signing in once the entry lapses.
                cache.Set(apiKey + API_KEY, jwtToken, TimeSpan.FromMinutes(5));
                context.Request.Headers.Authorization = "Bearer " + jwtToken;

                await _next(context);
                return;
            }

            await _next(context);
        }
    }
}
