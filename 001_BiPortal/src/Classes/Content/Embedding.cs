/*
 * Turns built-in embedding support for a group of BI asset types on or off by editing the portal
 * database, using a new BiPortalDbContext per call that is disposed in a finally block. Enabling
 * gives each matching BIAssetType an AssetLibrary whose script bytes are read from the embedding
 * library folder. It also adds or refreshes the group's resource files by name and adds missing
 * Azure endpoints; disabling clears the types and deletes those files and endpoints. Async and
 * synchronous versions of enable and disable exist, but only EnableTypeAsync creates asset types
 * that are missing, from BiAssetTypeDefaults. CreateOAuthProxyAsync and CreateHttpCallAsync add or
 * update proxy and HTTP call rows and return their database ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Classes.SeedData;
using BiPortal.Classes.BuiltInTypes;
using System.Data.Entity;

namespace BiPortal.Classes.Content
{
    /// <summary>
    /// Stateless helpers: every method is static and opens its own context, so calls share nothing
    /// but the database.
    /// </summary>
    class Embedding
    {
        /// <summary>
        /// Clears embedding on each of the group's asset types, then deletes the group's resource
        /// files, then its Azure endpoints. Every change is saved as soon as it is made, so an
        /// exception part-way through leaves the earlier steps committed.
        /// </summary>
        internal static async Task DisableTypeAsync(IBuiltInAssetGroup builtInAssetGroup)
        {
            BiPortalDbContext ctx = null;
            try
            {
                ctx = new BiPortalDbContext();

                // Disable the asset types
                foreach (IBuiltInAssetType builtInAssetType in builtInAssetGroup.SubTypes)
                {
                    // A sub type is found by its Type and SubType pair; Include loads the current
                    // AssetLibrary with it, so the null assigned below replaces a loaded
                    // reference.
                    BIAssetType assetType = ctx.BIAssetTypes.Include(x => x.AssetLibrary).FirstOrDefault(x => x.Type == builtInAssetGroup.Type && x.SubType == builtInAssetType.SubType);
                    if (assetType != null)
                    {
                        assetType.EmbedAssets = false;
                        assetType.AssetLibrary = null;
                        // The proxy id list is reset to the text "[]" and HttpCallId to 0 as the
                        // cleared values; ShowLink is left unchanged.
                        assetType.OAuthProxyIds = "[]";
                        assetType.HttpCallId = 0;
                        await ctx.SaveChangesAsync();
                    }
                }

                // Remove any of the built in support files
                IEnumerable<string> builtInResourceFileNames = builtInAssetGroup.ResourceFiles.Select(x => x.FileName);
                // The in-memory name list is used inside the database query, so Count() and
                // RemoveRange each run it. Any stored file with a matching Filename is removed,
                // whatever its SourceSystemId.
                IQueryable<ResourceFile> resourceFiles = ctx.ResourceFiles.Where(x => builtInResourceFileNames.Contains(x.Filename));
                // The Count check skips the delete and save when no stored file matched.
                if (resourceFiles.Count() > 0)
                {
                    ctx.ResourceFiles.RemoveRange(resourceFiles);
                    await ctx.SaveChangesAsync();
                }

                // Remove any azure endpoints for Power BI
                foreach (AzureEndPoint endpoint in builtInAssetGroup.AzureEndpoints)
                {
                    // Removes at most one stored row per group entry: the first whose Endpoint
                    // equals that entry's ResourceId.
                    AzureEndPoint existingEndpoint =  ctx.AzureEndPoint.FirstOrDefault(x => x.Endpoint == endpoint.ResourceId);
                    if (existingEndpoint != null)
                    {
                        ctx.AzureEndPoint.Remove(existingEndpoint);
                        await ctx.SaveChangesAsync();
                    }
                }
            }
            finally
            {
                // ctx stays null if the constructor throws, hence the null check before disposing.
                if (ctx != null) ctx.Dispose();
            }
        }

        /// <summary>
        /// Enables embedding for every sub type in the group, creating missing asset types from the
        /// defaults. It then adds or refreshes the group's resource files and adds Azure endpoints
        /// not yet stored, saving after each item.
        /// </summary>
        internal static async Task EnableTypeAsync(IBuiltInAssetGroup builtInAssetGroup)
        {
            BiPortalDbContext ctx = null;
            try
            {
                ctx = new BiPortalDbContext();

                // The default asset types are read once, before the loop, and serve as templates
                // for any type missing from the database.
                List<BIAssetType> defaultAssetTypes = BiAssetTypeDefaults.Get();
                // Enable the asset types
                foreach (IBuiltInAssetType builtInAssetType in builtInAssetGroup.SubTypes)
                {
                    BIAssetType assetType = ctx.BIAssetTypes.Include(x => x.AssetLibrary).FirstOrDefault(x => x.Type == builtInAssetGroup.Type && x.SubType == builtInAssetType.SubType);
                    if (assetType == null)
                    {
                        // Single throws unless the defaults hold exactly one entry for this Type
                        // and SubType pair, so every sub type of a group needs one default. The
                        // new type is saved before its library is attached below.
                        assetType = defaultAssetTypes.Single(defaultAssetType => defaultAssetType.Type == builtInAssetGroup.Type && defaultAssetType.SubType == builtInAssetType.SubType);
                        ctx.BIAssetTypes.Add(assetType);
                        await ctx.SaveChangesAsync();
                    }
                    // EmbedAssets follows the built-in library's HasEmbedding flag, and ShowLink
                    // follows the sub type's EnableOpenLink.
                    assetType.EmbedAssets = builtInAssetType.AssetLibrary.HasEmbedding;
                    assetType.ShowLink = builtInAssetType.EnableOpenLink;
                    // A new AssetLibrary object is assigned on every enable, copied field by field
                    // from the built-in definition. Its Data is the bytes of the file at the
                    // asset-type-libraries path plus the library's FileName.
                    assetType.AssetLibrary = new AssetLibrary()
                    {
                        ErrorMessage = builtInAssetType.AssetLibrary.ErrorMessage,
                        Filename = builtInAssetType.AssetLibrary.FileName,
                        HasEmbedding = builtInAssetType.AssetLibrary.HasEmbedding,
                        IsValid = builtInAssetType.AssetLibrary.IsValid,
                        RequiresOAuthProxy = builtInAssetType.AssetLibrary.RequiresOAuthProxy,
                        RequiresHttpCall = builtInAssetType.AssetLibrary.RequiresHttpCall,
                        RequiresUpn = builtInAssetType.AssetLibrary.RequiresUpn,
                        Version = builtInAssetType.AssetLibrary.Version,
                        MimeType = builtInAssetType.AssetLibrary.MimeType,
                        Data = FileTools.ReadBytesForFile("~/libraries/embedding/asset-type-libraries/" + builtInAssetType.AssetLibrary.FileName)
                    };
                    // Proxy ids and the HTTP call id are only overwritten when the library
                    // requires them; otherwise the values already on the type stay.
                    if (builtInAssetType.AssetLibrary.RequiresOAuthProxy) assetType.OAuthProxyIds = BIAssetType.ConvertOAuthProxies(builtInAssetType.AssetLibrary.OAuthProxyIds);
                    if (builtInAssetType.AssetLibrary.RequiresHttpCall) assetType.HttpCallId = builtInAssetType.AssetLibrary.HttpCallId;
                    await ctx.SaveChangesAsync();
                }

                // Add any of the built in support files
                foreach (BuiltInResourceFile supportingFile in builtInAssetGroup.ResourceFiles)
                {
                    // Resource files are matched by Filename only. An existing match gets fresh
                    // bytes from disk, but keeps its MimeType, LoadGlobal, LoadOrder and
                    // SourceSystemId.
                    ResourceFile resourceFile = ctx.ResourceFiles.FirstOrDefault(x => x.Filename == supportingFile.FileName);
                    if (resourceFile == null) {
                        // LoadOrder is the number of stored resource files at that moment, which
                        // puts a new file after the existing ones. With 3 files stored, the first
                        // new file gets 3; it is saved before the next pass, so a second new file
                        // gets 4.
                        resourceFile = new ResourceFile() {
                            Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/" + supportingFile.FileName),
                            MimeType = supportingFile.MimeType,
                            Filename = supportingFile.FileName,
                            LoadGlobal = supportingFile.LoadGlobal,
                            LoadOrder = ctx.ResourceFiles.Count(),
                            SourceSystemId = (int)SourceSystems.BuiltIn
                        };
                        ctx.ResourceFiles.Add(resourceFile);
                    } else {
                        resourceFile.Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/" + supportingFile.FileName);
                    }
                    await ctx.SaveChangesAsync();
                }

                // Add any azure endpoints for Power BI
                foreach (AzureEndPoint endpoint in builtInAssetGroup.AzureEndpoints)
                {
                    // Endpoints are matched on Endpoint, and a missing one is inserted as the
                    // group's own AzureEndPoint instance, not a copy.
                    AzureEndPoint existingEndpoint = ctx.AzureEndPoint.FirstOrDefault(x => x.Endpoint == endpoint.Endpoint);
                    if (existingEndpoint == null)
                    {
                        ctx.AzureEndPoint.Add(endpoint);
                        await ctx.SaveChangesAsync();
                    }
                }
            }
            finally
            {
                if (ctx != null) ctx.Dispose();
            }
        }

        /// <summary>
        /// Adds or updates one OAuth proxy per app registration, keyed by AppId, and returns the
        /// proxy ids in input order. An empty list gives an empty result. Each save happens before
        /// the next lookup, so a repeated AppId updates the row just written and its id appears
        /// twice.
        /// </summary>
        internal static async Task<List<int>> CreateOAuthProxyAsync(List<PbiAppOwnsData> appRegistrations)
        {
            List<int> proxyIds = new List<int>();

            BiPortalDbContext ctx = null;
            try
            {
                ctx = new BiPortalDbContext();

                foreach (PbiAppOwnsData appRegistration in appRegistrations)
                {
                    OAuthProxy existing = ctx.OAuthProxies.FirstOrDefault(x => x.AppId == appRegistration.ApplicationId);
                    if (existing != null)
                    {
                        existing.AppId = appRegistration.ApplicationId;
                        existing.Username = appRegistration.Username;
                        // The authority URI is the Microsoft sign-in authority with the
                        // registration's TenantId appended as its last path segment. ResourceUri
                        // is the fixed Power BI API resource.
                        existing.AuthorityUri = "https://login.microsoftonline.com/" + appRegistration.TenantId;
                        existing.ResourceUri = "https://analysis.windows.net/powerbi/api";
                        // The password is stored as the output of Encryption.Encrypt, not as the
                        // value taken from the registration.
                        existing.Password = Encryption.Encrypt(appRegistration.Password);
                        existing.Title = appRegistration.Name;
                        await ctx.SaveChangesAsync();

                        proxyIds.Add(existing.Id);
                    }
                    else
                    {
                        // New proxies are marked as built-in and not accessible client side; an
                        // updated proxy keeps its existing SourceSystemId and ClientSideAccessible
                        // values.
                        OAuthProxy addedProxy = new OAuthProxy()
                        {
                            AppId = appRegistration.ApplicationId,
                            Username = appRegistration.Username,
                            AuthorityUri = "https://login.microsoftonline.com/" + appRegistration.TenantId,
                            ResourceUri = "https://analysis.windows.net/powerbi/api",
                            Title = appRegistration.Name,
                            Password = Encryption.Encrypt(appRegistration.Password),
                            SourceSystemId = (int)SourceSystems.BuiltIn,
                            ClientSideAccessible = false
                        };
                        ctx.OAuthProxies.Add(addedProxy);
                        // Entity Framework fills in the generated Id during SaveChangesAsync, so
                        // the id is read only after the save.
                        await ctx.SaveChangesAsync();

                        proxyIds.Add(addedProxy.Id);
                    }
                }
            }
            finally
            {
                if (ctx != null) ctx.Dispose();
            }

            return proxyIds;
        }

        /// <summary>
        /// Adds or updates the HTTP call whose Name matches the config and returns its id. On
        /// update, every field but Name and SourceSystemId is overwritten.
        /// </summary>
        internal static async Task<int> CreateHttpCallAsync(HttpCallConfig httpCallConfig)
        {
            // Both branches assign the id after saving, so 0 is only the starting value; a failure
            // throws instead of returning it.
            int httpCallId = 0;

            BiPortalDbContext ctx = null;
            try
            {
                ctx = new BiPortalDbContext();

                HttpCall existing = ctx.HttpCalls.FirstOrDefault(x => x.Name == httpCallConfig.Name);
                if (existing != null)
                {
                    existing.Body = httpCallConfig.Body;
                    existing.ContentType = httpCallConfig.ContentType;
                    existing.Headers = httpCallConfig.Headers;
                    existing.Method = httpCallConfig.Method;
                    existing.Url = httpCallConfig.Url;
                    await ctx.SaveChangesAsync();

                    httpCallId = existing.Id;
                }
                else
                {
                    HttpCall addedHttpCall = new HttpCall()
                    {
                        Body = httpCallConfig.Body,
                        ContentType = httpCallConfig.ContentType,
                        Headers = httpCallConfig.Headers,
                        Method = httpCallConfig.Method,
                        Name = httpCallConfig.Name,
                        Url = httpCallConfig.Url,
                        SourceSystemId = (int)SourceSystems.BuiltIn
                    };
                    ctx.HttpCalls.Add(addedHttpCall);
                    await ctx.SaveChangesAsync();

                    httpCallId = addedHttpCall.Id;
                }
                
            }
            finally
            {
                if (ctx != null) ctx.Dispose();
            }

            return httpCallId;
        }

        /// <summary>
        /// Synchronous version of DisableTypeAsync with the same steps and matching rules, saving
        /// with SaveChanges after each change.
        /// </summary>
        internal static void DisableType(IBuiltInAssetGroup builtInAssetGroup)
        {
            BiPortalDbContext ctx = null;
            try
            {
                ctx = new BiPortalDbContext();

                // Disable the asset types
                foreach (IBuiltInAssetType builtInAssetType in builtInAssetGroup.SubTypes)
                {
                    // Include loads the current AssetLibrary so the null assigned below replaces a
                    // loaded reference.
                    BIAssetType assetType = ctx.BIAssetTypes.Include(x => x.AssetLibrary).FirstOrDefault(x => x.Type == builtInAssetGroup.Type && x.SubType == builtInAssetType.SubType);
                    if (assetType != null)
                    {
                        assetType.EmbedAssets = false;
                        assetType.AssetLibrary = null;
                        assetType.OAuthProxyIds = "[]";
                        assetType.HttpCallId = 0;
                        ctx.SaveChanges();
                    }
                }

                // Remove any of the built in support files
                IEnumerable<string> builtInResourceFileNames = builtInAssetGroup.ResourceFiles.Select(x => x.FileName);
                // Any stored file whose Filename is in the group's list is deleted, whatever its
                // SourceSystemId; the query runs once for Count and again for RemoveRange.
                IQueryable<ResourceFile> resourceFiles = ctx.ResourceFiles.Where(x => builtInResourceFileNames.Contains(x.Filename));
                if (resourceFiles.Count() > 0)
                {
                    ctx.ResourceFiles.RemoveRange(resourceFiles);
                    ctx.SaveChanges();
                }

                // Remove any azure endpoints for Power BI
                foreach (AzureEndPoint endpoint in builtInAssetGroup.AzureEndpoints)
                {
                    // At most one stored endpoint is removed per group entry, the first whose
                    // Endpoint equals the entry's ResourceId.
                    AzureEndPoint azureEndpoint = ctx.AzureEndPoint.FirstOrDefault(x => x.Endpoint == endpoint.ResourceId);
                    if (azureEndpoint != null)
                    {
                        ctx.AzureEndPoint.Remove(azureEndpoint);
                        ctx.SaveChanges();
                    }
                }
            }
            finally
            {
                if (ctx != null) ctx.Dispose();
            }
        }

        /// <summary>
        /// Synchronous version of enabling. Unlike EnableTypeAsync, it skips a sub type with no
        /// stored BIAssetType rather than creating it from the defaults. The resource file and
        /// endpoint steps are the same.
        /// </summary>
        internal static void EnableType(IBuiltInAssetGroup builtInAssetGroup)
        {
            BiPortalDbContext ctx = null;
            try
            {
                ctx = new BiPortalDbContext();

                // Enable the asset types
                foreach (IBuiltInAssetType builtInAssetType in builtInAssetGroup.SubTypes)
                {
                    BIAssetType assetType = ctx.BIAssetTypes.Include(x => x.AssetLibrary).FirstOrDefault(x => x.Type == builtInAssetGroup.Type && x.SubType == builtInAssetType.SubType);
                    // Only asset types already in the database are updated here.
                    if (assetType != null)
                    {
                        assetType.EmbedAssets = builtInAssetType.AssetLibrary.HasEmbedding;
                        assetType.ShowLink = builtInAssetType.EnableOpenLink;
                        assetType.AssetLibrary = new AssetLibrary()
                        {
                            ErrorMessage = builtInAssetType.AssetLibrary.ErrorMessage,
                            Filename = builtInAssetType.AssetLibrary.FileName,
                            HasEmbedding = builtInAssetType.AssetLibrary.HasEmbedding,
                            IsValid = builtInAssetType.AssetLibrary.IsValid,
                            RequiresOAuthProxy = builtInAssetType.AssetLibrary.RequiresOAuthProxy,
                            RequiresHttpCall = builtInAssetType.AssetLibrary.RequiresHttpCall,
                            RequiresUpn = builtInAssetType.AssetLibrary.RequiresUpn,
                            Version = builtInAssetType.AssetLibrary.Version,
                            MimeType = builtInAssetType.AssetLibrary.MimeType,
                            Data = FileTools.ReadBytesForFile("~/libraries/embedding/asset-type-libraries/" + builtInAssetType.AssetLibrary.FileName)
                        };
                        // Proxy ids and the HTTP call id change only when the library requires
                        // them, keeping earlier values otherwise.
                        if (builtInAssetType.AssetLibrary.RequiresOAuthProxy) assetType.OAuthProxyIds = BIAssetType.ConvertOAuthProxies(builtInAssetType.AssetLibrary.OAuthProxyIds);
                        if (builtInAssetType.AssetLibrary.RequiresHttpCall) assetType.HttpCallId = builtInAssetType.AssetLibrary.HttpCallId;
                        ctx.SaveChanges();
                    }
                }

                // Add any of the built in support files
                foreach (BuiltInResourceFile supportingFile in builtInAssetGroup.ResourceFiles)
                {
                    // A stored file with the same Filename only has its bytes refreshed; its other
                    // fields are kept.
                    ResourceFile resourceFile = ctx.ResourceFiles.FirstOrDefault(x => x.Filename == supportingFile.FileName);
                    if (resourceFile == null)
                    {
                        // LoadOrder is the current count of stored files, which places the new
                        // file last; the save after each file makes the next count one higher.
                        resourceFile = new ResourceFile()
                        {
                            Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/" + supportingFile.FileName),
                            MimeType = supportingFile.MimeType,
                            Filename = supportingFile.FileName,
                            LoadGlobal = supportingFile.LoadGlobal,
                            LoadOrder = ctx.ResourceFiles.Count(),
                            SourceSystemId = (int)SourceSystems.BuiltIn
                        };
                        ctx.ResourceFiles.Add(resourceFile);
                    }
                    else
                    {
                        resourceFile.Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/" + supportingFile.FileName);
                    }
                    ctx.SaveChanges();
                }

                // Add any azure endpoints for Power BI
                foreach (AzureEndPoint endpoint in builtInAssetGroup.AzureEndpoints)
                {
                    // A missing endpoint is inserted as the group's own AzureEndPoint instance,
                    // matched on Endpoint.
                    AzureEndPoint azureEndpoint = ctx.AzureEndPoint.FirstOrDefault(x => x.Endpoint == endpoint.Endpoint);
                    if (azureEndpoint == null)
                    {
                        ctx.AzureEndPoint.Add(endpoint);
                        ctx.SaveChanges();
                    }
                }
            }
            finally
            {
                if (ctx != null) ctx.Dispose();
            }
        }
    }
}
