/*
 * Manages CSS and JavaScript resource files held in the database. Administrators list, upload,
 * toggle global loading, reorder and delete them, while anyone can download one by file name,
 * served from the stored bytes with the stored MIME type. File name is the key for upload,
 * download and delete, while PutFile and reordering go by Id. A new upload is placed after the
 * highest existing LoadOrder.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    public class ResourceFilesController : BaseController
    {
        
        [HttpGet]
        [Route("api/ResourceFiles")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public IHttpActionResult GetFiles()
        {

            // ToList loads the entities first and the projection to HostedResourceFile runs in
            // memory; Data and MimeType are not copied into the result.
            var files = db.ResourceFiles.OrderBy(x=>x.LoadOrder).ToList().Select(x=>new HostedResourceFile { Name = x.Filename, Path=x.Path, LoadGlobal=x.LoadGlobal, LoadOrder=x.LoadOrder,  Id = x.Id });
            return Ok(files);
        }

        [HttpGet]
        [Route("api/ResourceFiles/{fileName}")]
        [AllowAnonymous]
        public HttpResponseMessage GetFile(string fileName)
        {
            // Lookup is by exact file name; if several rows share a name, FirstOrDefault returns
            // one of them.
            var file = db.ResourceFiles.FirstOrDefault(x => x.Filename == fileName);
            if (file == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else
            {
                // The stored bytes are wrapped in a stream, and the response declares the MIME
                // type saved at upload.
                var resultStream = new MemoryStream(file.Data);
                var result = new HttpResponseMessage(HttpStatusCode.OK);

                result.Content = new StreamContent(resultStream);
                result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.MimeType);
                return result;
            }
        }


        
        [Route("api/ResourceFiles")]
        [HttpPost]
        
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostFile(FileUpload file)
        {
            if(!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The MIME type is read from the header part of the uploaded data URI.
            var mimeType = FileTools.GetMimeTypeFromDataUri(file.FileData);

            // Each side is lower-cased, so the check ignores case; text/plain is allowed along
            // with the CSS and JavaScript types, and any other type ends with 400 before anything
            // is written.
            if (mimeType.ToLower() != "text/css".ToLower() && mimeType.ToLower() != "text/plain".ToLower()
                && mimeType.ToLower() != "text/javascript".ToLower()
                && mimeType.ToLower() != "application/javascript".ToLower())
                return BadRequest("Not a CSS or JavaScript file");

            var base64Data = FileTools.GetBase64FromDataUri(file.FileData);

            // An upload whose name matches an existing file replaces its data and MIME type,
            // keeping its Id, LoadOrder and LoadGlobal.
            var existing = db.ResourceFiles.FirstOrDefault(x => x.Filename == file.FileName);

            if (existing == null)
            {
                // DefaultIfEmpty(0) makes Max return 0 on an empty table, so the first file gets
                // LoadOrder 1; with existing orders 1, 2 and 5 the new file gets 6.
                var maxOrder = db.ResourceFiles.Select(x => x.LoadOrder).DefaultIfEmpty(0).Max();

                // A new file starts with LoadGlobal false and stays so until PutFile changes it.
                var resourceFile = new ResourceFile
                {
                    Filename = file.FileName,
                    Data = base64Data,
                    MimeType = mimeType,
                    LoadOrder = maxOrder + 1,
                    LoadGlobal = false,
                    SourceSystemId = 1
                };
                db.ResourceFiles.Add(resourceFile);
            } else
            {
                existing.Data = base64Data;
                existing.MimeType = mimeType;
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);


        }

        [HttpPut]
        [Route("api/ResourceFiles")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutFile(HostedResourceFile hostedResourceFile)
        {
            var file = db.ResourceFiles.FirstOrDefault(x => x.Id == hostedResourceFile.Id);
            if (file == null)
            {
                return StatusCode(HttpStatusCode.NotFound);
            }
            // Only LoadGlobal is taken from the request body; other fields sent in it are ignored.
            file.LoadGlobal = hostedResourceFile.LoadGlobal;
            
            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.OK);

        }

        [HttpPut]
        [Route("api/ResourceFiles/order")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> OrderResourceFiles(System.Collections.Generic.List<ItemOrder> itemOrders)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Each Order value is written to the file with the matching Id, ids with no file are
            // skipped, and duplicate or gapped orders are stored as given.
            foreach(var itemOrder in itemOrders)
            {
                var file = db.ResourceFiles.FirstOrDefault(x => x.Id == itemOrder.Id);
                if (file != null)
                {
                    file.LoadOrder = itemOrder.Order;
                }
            }            

            // All order changes are written together by this one save.
            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);

        }

        [Route("api/ResourceFiles/{fileName}")]
        [HttpDelete]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteFile([FromUri]string fileName)
        {

            // Deletion is by file name, matching how GetFile finds files.
            var file = db.ResourceFiles.FirstOrDefault(x => x.Filename == fileName);
            if (file == null) return NotFound();
           
            db.ResourceFiles.Remove(file);
            await db.SaveChangesAsync();

            return Ok();
        }


        

    }
}
