/*
 * Holds the next request delegate passed to its constructor; CheckRole accepts an HttpContext.
 */
using Microsoft.Extensions.Primitives;

namespace TormeVan.CustomMiddleware
{
    public class GetRole
    {
        private readonly RequestDelegate _next;

        public GetRole(RequestDelegate next)
        {
            _next = next;
        }

        public async Task CheckRole(HttpContext context) { }
    }
}
