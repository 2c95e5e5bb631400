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

        public static void Invalidate(string key) => Cache.Remove(key);

        /// <summary>
        /// Puts the edited user in place of its stale copy in the cached user list.
        /// </summary>
        public void UpdateUsers(AspNetUser user)
        {
            if (Cache.TryGetValue("UsersWithRoles", out List<AspNetUser> users))
            {
                var index = users.FindIndex(u => u.Id == user.Id);
                if (index >= 0) users[index] = user;
            }
        }
    }
}
