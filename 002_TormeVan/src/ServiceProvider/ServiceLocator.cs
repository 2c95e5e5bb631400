namespace TormeVan.ServiceProvider
{
    /// <summary>
    /// The application's services for code that is not built by dependency injection; set at start.
    /// </summary>
    public static class ServiceLocator
    {
        public static IServiceProvider Instance { get; set; }

        public static T GetService<T>()
        {
            var accessor = Instance.GetService<IHttpContextAccessor>();
            return (accessor?.HttpContext?.RequestServices ?? Instance).GetRequiredService<T>();
        }
    }
}
