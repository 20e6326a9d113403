using BiPortal.Models;
using BiPortal.Models.Entities;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Web;

namespace BiPortal.Classes.DirectoryServices.Azure
{
    /// <summary>
    /// ADAL token cache persisted as one database row per user, keyed by UserId, holding the
    /// serialized cache bytes and a LastWrite time.
    /// </summary>
    public class DbTokenCache : TokenCache
    {
        BiPortalDbContext db;
        Guid UserId;
        OAuthToken Cache;
        public DbTokenCache(String userId)
        {

            db = new BiPortalDbContext();
            // Throws if userId is not a GUID string, so no cache can be built for such a user.
            UserId = Guid.Parse(userId);
            this.AfterAccess = AfterAccessNotification;
            this.BeforeAccess = BeforeAccessNotification;
            this.BeforeWrite = BeforeWriteNotification;
            // look up the entry in the database
            Cache = db.OAuthTokenCaches.FirstOrDefault(c => c.UserId == UserId);
            // place the entry in memory
            this.Deserialize((Cache == null) ? null : Cache.CacheBytes);
        }
        public override void Clear()
        {
            base.Clear();
            foreach (var cacheEntry in db.OAuthTokenCaches.Where(c => c.UserId == UserId).ToList())
                db.OAuthTokenCaches.Remove(cacheEntry);
            db.SaveChanges();
            Cache = null;
        }

        // Notification raised before ADAL accesses the cache.
        // This is your chance to update the in-memory copy from the DB, if the in-memory version is stale
        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (Cache == null)
            {
                // first time access
                Cache = db.OAuthTokenCaches.FirstOrDefault(c => c.UserId == UserId);
            }
            else
            {   // retrieve last write from the DB
                // Projects only LastWrite so staleness can be checked without loading the cache
                // bytes.
                var status = from e in db.OAuthTokenCaches
                             where (e.UserId == UserId)
                             select new
                             {
                                 LastWrite = e.LastWrite
                             };
                // if the in-memory copy is older than the persistent copy
                if (status.First().LastWrite > Cache.LastWrite)
                // read from storage, update in-memory copy
                {
                    Cache = db.OAuthTokenCaches.FirstOrDefault(c => c.UserId == UserId);
                }
            }
            // Reloads ADAL's in-memory state on every access; null when no row exists for this
            // user.
            this.Deserialize((Cache == null) ? null : Cache.CacheBytes);
        }
        // Notification raised after ADAL accessed the cache.
        // If the HasStateChanged flag is set, ADAL changed the content of the cache
        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if state changed
            if (this.HasStateChanged)
            {
                // This LastWrite, taken in local time, is what other instances for the same user
                // compare against to detect a newer copy.
                Cache = new OAuthToken
                {
                    UserId = UserId,
                    CacheBytes = this.Serialize(),
                    LastWrite = DateTime.Now
                };
                db.OAuthTokenCaches.AddOrUpdate(x => x.UserId, Cache);
                db.SaveChanges();
                // Cleared after saving so an unchanged cache is not written again.
                this.HasStateChanged = false;
            }
        }

        void BeforeWriteNotification(TokenCacheNotificationArgs args)
        {
        }
    }



}
