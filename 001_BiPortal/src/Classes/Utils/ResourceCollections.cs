/*
 * Exposes static properties that query the database on every get, each opening its own context and
 * returning a fully loaded list, so every access gives a new list and nothing is cached. Css and
 * JavaScript return resource files flagged LoadGlobal, filtered by MIME type; AzureEndPoints
 * returns every endpoint row.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.Utils
{
    public class ResourceCollections
    {
        public static List<ResourceFile> Css
        {
            get
            {
                List<ResourceFile> externalFiles = new List<ResourceFile>();
                using (var ctx = new BiPortalDbContext())
                {
                    // Both sides are lowered, so the match ignores case; "TEXT/CSS" matches too.
                    externalFiles = ctx.ResourceFiles.Where(x => x.LoadGlobal == true && x.MimeType.ToLower() == "text/css".ToLower()).ToList();
                }
                return externalFiles;
            }
        }

        public static List<ResourceFile> JavaScript
        {
            get
            {
                List<ResourceFile> externalFiles = new List<ResourceFile>();
                using (var ctx = new BiPortalDbContext())
                {
                    // text/plain counts as script here, alongside the two JavaScript MIME types.
                    externalFiles = ctx.ResourceFiles.Where(x => x.LoadGlobal == true 
                    && (x.MimeType.ToLower() == "text/plain".ToLower()
                    || x.MimeType.ToLower() == "text/javascript".ToLower()
                    || x.MimeType.ToLower() == "application/javascript".ToLower())).ToList();
                }
                return externalFiles;
            }
        }

        public static List<AzureEndPoint> AzureEndPoints
        {
            get
            {
                List<AzureEndPoint> endpoints = new List<AzureEndPoint>();
                using (var ctx = new BiPortalDbContext())
                {
                    // ToList runs inside the using block so the query executes before the context
                    // is disposed.
                    endpoints = ctx.AzureEndPoint.ToList();
                }
                return endpoints;
            }
        }
    }
}
