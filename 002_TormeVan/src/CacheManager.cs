using Microsoft.Extensions.Caching.Memory;
using TormeVan.Models;
using TormeVan.ServiceProvider;

namespace TormeVan
{
    /// <summary>
    /// Caches query results in the application's IMemoryCache under the keys that the mutations clear.
    /// </summary>
    public class CacheManager
    {
        private static IMemoryCache Cache => ServiceLocator.GetService<IMemoryCache>();

        public static List<T> GraphQLWithMemCache<T>(Func<List<T>> load, string key) =>
            Cache.GetOrCreate(key, _ => load());

        public static T GetOrSetCache<T>(string key, Func<T> load, TimeSpan absoluteExpiration, TimeSpan slidingExpiration) =>
            Cache.GetOrCreate(key, entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = absoluteExpiration;
                entry.SlidingExpiration = slidingExpiration;
                return load();
            });

        /// <summary>
        /// Removes what is cached under the name, together with its per-role and per-space keys (name_...).
        /// </summary>
        public static void Invalidate(string key)
        {
            Cache.Remove(key);
            foreach (var derived in ((MemoryCache)Cache).Keys.OfType<string>().Where(k => k.StartsWith(key + "_")).ToList())
                Cache.Remove(derived);
        }

        /// <summary>
        /// Puts the edited names on the user's copy in the cached user list, which keeps its roles.
        /// </summary>
        public void UpdateUsers(AspNetUser user)
        {
            if (Cache.TryGetValue("UsersWithRoles", out List<AspNetUser> users))
            {
                var index = users.FindIndex(u => u.Id == user.Id);
                if (index >= 0) (users[index].FirstName, users[index].LastName) = (user.FirstName, user.LastName);
            }
        }
    }
}
