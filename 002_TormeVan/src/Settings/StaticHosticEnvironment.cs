namespace TormeVan.Settings
{
    public static class StaticHosticEnvironment
    {
        public static IWebHostEnvironment WebHostEnvironment { get; set; }
    }
}
