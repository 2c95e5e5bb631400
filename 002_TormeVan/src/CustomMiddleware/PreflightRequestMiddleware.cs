/*
 * Adds CORS method and header allow-lists to every response, echoes the request's Origin back only
 * when it passes IsAllowedOrigin, and ends OPTIONS requests here. A preflight therefore returns
 * with the default 200 status and these headers, and never reaches later middleware.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TormeVan.CustomMiddleware
{
    public class PreflightRequestMiddleware
    {
        private readonly RequestDelegate _next;

        public PreflightRequestMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            context.Response.Headers.Add(
                "Access-Control-Allow-Methods",
                "GET, POST, PUT, DELETE, OPTIONS"
            );
            context.Response.Headers.Add(
                "Access-Control-Allow-Headers",
                "Content-Type, ApiKey, Authorization"
            );
            // Echoing the exact origin is needed because browsers accept only a single matching
            // origin in this header.
            var origin = context.Request.Headers["Origin"].FirstOrDefault();
            if (!string.IsNullOrEmpty(origin) && IsAllowedOrigin(origin))
            {
                context.Response.Headers.Add("Access-Control-Allow-Origin", origin);
            }

            // Runs after the headers are set, so the preflight answer carries them.
            if (context.Request.Method == HttpMethods.Options)
            {
                return;
            }

            await _next(context);
        }

        private bool IsAllowedOrigin(string origin)
        {
            return origin == "http://localhost:5173"
                || origin.StartsWith("http://localhost")
                || origin.StartsWith("https://localhost")
                || origin.EndsWith(".app.example");
        }
    }
}
