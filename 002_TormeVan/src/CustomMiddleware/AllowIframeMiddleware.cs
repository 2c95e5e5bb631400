/*
 * Middleware that replaces the X-Frame-Options and Content-Security-Policy response headers before
 * the rest of the pipeline runs, so its pages can be loaded inside frames on other sites.
 */
namespace TormeVan.CustomMiddleware
{
    public class AllowIframeMiddleware
    {
        private readonly RequestDelegate _next;

        public AllowIframeMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Each header is removed first because Headers.Add throws when the key already exists.
            // Replacing the whole Content-Security-Policy drops any other directives set earlier.
            context.Response.Headers.Remove("X-Frame-Options");
            context.Response.Headers.Add("X-Frame-Options", "ALLOWALL");
            context.Response.Headers.Remove("Content-Security-Policy");
            context.Response.Headers.Add(
                "Content-Security-Policy",
                "frame-ancestors *"
            );

            await _next(context);
        }
    }
}
