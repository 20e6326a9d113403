/*
 * Stores and serves script files tied to BI asset types. Anyone can download a file's raw bytes by
 * id. Administrators upload and delete files, and read or record validation results. Consumers get
 * an info model that combines the file's validation flags with its asset type's OAuth proxy ids
 * and HTTP call id, plus the current user's UPN. Uploads are accepted only when FileTools reports
 * the data URI's mime type as JavaScript. An upload either creates a row with its validation flags
 * cleared, or replaces just the file fields of the existing row. Validation results arrive
 * separately and overwrite the stored flags.
 */
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Controllers.WebApiControllers
{
    public class AssetLibraryController : BaseController
    {

        [HttpGet]
        [Route("api/AssetLibrary/{id}")]
        [AllowAnonymous]
        public HttpResponseMessage GetAssetLibraryById(int id)
        {
            // This anonymous route returns the stored bytes unchanged, with the stored MimeType as
            // the content type. A missing row gives 404 with no body.
            AssetLibrary assetLibrary = db.AssetLibraries.FirstOrDefault(x => x.Id == id);
            if (assetLibrary == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // The MemoryStream wraps the stored byte array, and StreamContent sends it as the
            // response body.
            Stream stream = new MemoryStream(assetLibrary.Data);
            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(stream)
            };

            result.Content.Headers.ContentType = new MediaTypeHeaderValue(assetLibrary.MimeType);

            return result;
        }

        [HttpPost]
        [Route("api/AssetLibrary/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostAssetLibrary([FromUri]int id, FileUpload file )
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The mime type is read from the data URI and checked before any decoding, so a
            // non-JavaScript upload is refused without touching the database.
            string mimeType = FileTools.GetMimeTypeFromDataUri(file.FileData);
            if (!FileTools.IsJavascriptFile(mimeType))
                return BadRequest("Not a JavaScript file");


            // These decoded bytes are what gets stored and later served by the anonymous download
            // route.
            byte[] base64Data = FileTools.GetBase64FromDataUri(file.FileData);
            AssetLibrary existing = db.AssetLibraries.FirstOrDefault(x => x.Id == id);

            // A new row takes the id from the route rather than a generated one. It starts with
            // IsValid false and an empty ErrorMessage and Version until a validation is posted.
            if (existing == null)
            { 
                AssetLibrary al = new AssetLibrary
                {
                    Filename = file.FileName,
                    Data = base64Data,
                    MimeType = mimeType,
                    Id = id,
                    ErrorMessage = string.Empty,
                    HasEmbedding = false,
                    IsValid = false,
                    RequiresOAuthProxy = false,
                    RequiresHttpCall = false,
                    Version = string.Empty
                };
                db.AssetLibraries.Add(al);
            }
            else
            {
                // Replacing a file changes only its name, data and mime type. The previous
                // validation results stay until a new validation is posted.
                existing.Filename = file.FileName;
                existing.Data = base64Data;
                existing.MimeType = mimeType;
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpGet]
        [Route("api/AssetLibrary/{id}/info")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IHttpActionResult GetAssetLibraryInfo(int id)
        {
            // Include loads the asset type in the same query, because its OAuthProxyIds and
            // HttpCallId are read below.
            AssetLibrary file = db.AssetLibraries.Include(x=>x.BIAssetType).FirstOrDefault(x => x.Id == id);
            if (file == null) return NotFound();

            // The UPN is filled in on every call, whether or not RequiresUpn is set on the file.
            IDirectoryActions directoryService = DirectoryServicesFactory.GetActions();
            HostedAssetLibrary model = new HostedAssetLibrary()
            {
                Id = file.Id,
                Name = file.Filename,
                Path = file.Path,
                ErrorMessage = file.ErrorMessage,
                HasEmbedding = file.HasEmbedding,
                IsValid = file.IsValid,
                RequiresOAuthProxy = file.RequiresOAuthProxy,
                RequiresHttpCall = file.RequiresHttpCall,
                RequiresUpn = file.RequiresUpn,
                Version = file.Version,
                OAuthProxyIds = file.BIAssetType.OAuthProxyIds,
                HttpCall = file.BIAssetType.HttpCallId,
                Upn = directoryService.GetCurrentUserUpn()
            };

            return Ok(model);
        }


        // DELETE: api/AssetLibrary/5
        [HttpDelete]
        [Route("api/AssetLibrary/{id}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteAssetLibrary([FromUri]int id)
        {
            AssetLibrary file = db.AssetLibraries.FirstOrDefault(x => x.Id == id);
            if (file == null)
            {
                return NotFound();
            }

            db.AssetLibraries.Remove(file);
            // Deleting the library also turns off EmbedAssets on the asset type with the same id.
            // Both changes are saved together by one SaveChangesAsync.
            BIAssetType assetType = db.BIAssetTypes.FirstOrDefault(x => x.Id == id);
            assetType.EmbedAssets = false;

            await db.SaveChangesAsync();

            return Ok();
        }

        [HttpGet]
        [Route("api/AssetLibrary/{id}/validation")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public IHttpActionResult GetAssetLibraryValidation(int id)
        {
            AssetLibrary file = db.AssetLibraries.FirstOrDefault(x => x.Id == id);
            if (file == null) return NotFound();

            // Returns only the stored validation results, without the file name, path, proxy ids
            // or UPN that the info route adds.
            var model = new AssetLibraryValidation
            {
                Id = file.Id,
                ErrorMessage = file.ErrorMessage,
                HasEmbedding = file.HasEmbedding,
                IsValid = file.IsValid,
                RequiresOAuthProxy = file.RequiresOAuthProxy,
                RequiresUpn = file.RequiresUpn,
                RequiresHttpCall = file.RequiresHttpCall,
                Version = file.Version
            };

            return Ok(model);
        }

        [HttpPost]
        [Route("api/AssetLibrary/validation")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostAssetLibraryValidation(AssetLibraryValidation validation)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The target id comes from the request body, not the route. All seven result fields
            // are then overwritten with what the client sent.
            AssetLibrary assetLibrary = db.AssetLibraries.FirstOrDefault(x => x.Id == validation.Id);
            if (assetLibrary == null) return NotFound();

            assetLibrary.ErrorMessage = validation.ErrorMessage;
            assetLibrary.HasEmbedding = validation.HasEmbedding;
            assetLibrary.IsValid = validation.IsValid;
            assetLibrary.RequiresOAuthProxy = validation.RequiresOAuthProxy;
            assetLibrary.Version = validation.Version;
            assetLibrary.RequiresUpn = validation.RequiresUpn;
            assetLibrary.RequiresHttpCall = validation.RequiresHttpCall;

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

    }
}
