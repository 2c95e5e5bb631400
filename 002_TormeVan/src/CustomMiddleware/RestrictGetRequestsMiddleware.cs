/*
 * Returns 403 with a short text body for GET requests under /Logs, and passes every other method
 * and path on unchanged.
 */
namespace TormeVan.CustomMiddleware
{
    public class RestrictGetRequestsMiddleware
    {
        private readonly RequestDelegate _next;

        public RestrictGetRequestsMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                // StartsWithSegments ignores case and matches whole segments, so "/logs/a.txt" is
                // blocked but "/Logsheet" is not.
                if (context.Request.Path.StartsWithSegments("/Logs"))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsync(
                        "Access to this folder is forbidden."
                    );
                    return;
                }
            }

            await _next(context);
        }
    }
}
