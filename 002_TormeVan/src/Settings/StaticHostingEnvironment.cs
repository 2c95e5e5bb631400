/*
 * Holds the web host environment, which Program sets once after building.
 */
namespace TormeVan.Settings
{
    public static class StaticHostingEnvironment
    {
        public static IWebHostEnvironment WebHostEnvironment { get; set; }
    }
}
