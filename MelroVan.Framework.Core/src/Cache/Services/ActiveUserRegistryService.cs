/*
 * Tracks active users as cache entries with empty values. The key is built from the user id and
 * the origin, and each entry expires after a configured time. GetAll finds every key with the
 * shared prefix and splits each one back into its id and origin. Both constructors fix the expiry
 * once, so a later change to the setting has no effect on an existing instance.
 */
using System.Collections.Generic;
using MelroVan.Framework.Core.Cache.Models;
using System;
using System.Configuration;
using MelroVan.Framework.Core.Configuration;

namespace MelroVan.Framework.Core.Cache.Services
{
    public class ActiveUserRegistryService: IActiveUserRegistryService
    {
        private readonly TimeSpan timeToLive;
        private readonly ICacheManagerService cacheManagerService;

        /// <summary>
        /// Reads the expiry straight from the application's config file. The other constructor
        /// reads the same key through ISettingsManager.
        /// </summary>
        public ActiveUserRegistryService(ICacheManagerService cacheManagerService)
        {
            this.cacheManagerService = cacheManagerService;
            this.timeToLive = this.ConfigureExpiry();
        }

        public ActiveUserRegistryService(ICacheManagerService cacheManagerService, ISettingsManager settingsManager)
        {
            this.cacheManagerService = cacheManagerService;
            // The value is in milliseconds; a missing or empty setting falls back to
            // 10 minutes.
            var expiry = Convert.ToString(settingsManager.GetSetting("Cache.Redis.Database.OnlineUsers.Expiry"));
            this.timeToLive = string.IsNullOrEmpty(expiry) ? TimeSpan.FromMinutes(10) : TimeSpan.FromMilliseconds(Convert.ToInt32(expiry));
        }

        /// <summary>
        /// The value is in milliseconds, so "60000" gives one minute. A missing or empty value
        /// gives 10 minutes, and a non-numeric value makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private TimeSpan ConfigureExpiry()
        {
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["Cache.Redis.Database.OnlineUsers.Expiry"]))
            {
                return TimeSpan.FromMilliseconds(Convert.ToInt32(ConfigurationManager.AppSettings["Cache.Redis.Database.OnlineUsers.Expiry"]));

            }

            return TimeSpan.FromMinutes(10);
        }

        public void Add(string id, string origin)
        {
            // For id "42" and origin "web" the key is "OnlineUsers_42_web". Neither part may
            // contain an underscore, or GetAll reads the wrong segments.
            var key = string.Join("_", "OnlineUsers", id, origin);

            this.cacheManagerService.Set(key, string.Empty, this.timeToLive);
        }

        public List<ActiveUser> GetAll()
        {
            // The injected cache manager must also implement IOnlineUsersCachingService, or this
            // cast throws InvalidCastException.
            var keys = ((IOnlineUsersCachingService)this.cacheManagerService).GetByPrefix("OnlineUsers");

            var result = new List<ActiveUser>();
            foreach (var item in keys)
            {
                // Segment 0 is the prefix, so "OnlineUsers_42_web" gives Id "42" and Origin "web".
                var splittedItem = item.Split('_');
                var instance = new ActiveUser() { Id = splittedItem[1], Origin = splittedItem[2] };

                result.Add(instance);
            }

            return result;
        }
    }
}
