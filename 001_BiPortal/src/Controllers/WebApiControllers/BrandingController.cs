/*
 * Stores and serves site branding: two logos, two titles, colour settings and uploaded CSS and
 * font files, all kept in the inherited db context's Files and Branding sets. Write endpoints
 * carry the Administrator role attribute and follow one pattern: find the first row for a file
 * type or branding type, update it or insert a new one, then save. Most reads are anonymous and
 * stream the stored bytes back under the stored MIME type. Every CSS upload or delete ends with
 * CombineAndSaveCss, which rebuilds one CombinedCss row from all Css rows, and GetCombinedCss
 * serves that row. File names decide the stored type through GetExtension and GetFileType, so
 * upload, fetch and delete find the same row only because all three derive the type the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;

namespace BiPortal.Controllers.WebApiControllers
{
    public class BrandingController : BaseController
    {
        /// <summary>
        /// Upserts the single header logo. The image is passed to the resize helper with 200 and 60
        /// before it is stored, and its MIME type is read from the same data URI.
        /// </summary>
        [HttpPost]
        [Route("api/branding/logo")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutLogo(FileUpload image)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var base64Data = FileTools.GetResizedImageBase64FromDataUri(image.FileData, 200, 60);
            var mimeType = FileTools.GetMimeTypeFromDataUri(image.FileData);

            // Only the first BrandingLogo row is read. Updating it in place, rather than adding
            // another, keeps repeated uploads from creating more logo rows.
            var existing = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.BrandingLogo.ToString());

            if (existing == null)
            {
                var sf = new StoredFile()
                {
                    SourceSystemId = 1,
                    Filename = image.FileName,
                    Data = base64Data,
                    FileType = StoredFileType.BrandingLogo,
                    MimeType = mimeType
                };

                db.Files.Add(sf);
            }
            else
            {
                // The stored file name follows each new upload, and the row's other fields stay as
                // they were.
                existing.Data = base64Data;
                existing.Filename = image.FileName;
                existing.MimeType = mimeType;
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Anonymous so the logo can load before sign-in. It returns 204 with no body when no logo
        /// row exists, and otherwise streams Data under the stored MIME type.
        /// </summary>
        [HttpGet]
        [Route("api/branding/logo")]
        [AllowAnonymous]
        public HttpResponseMessage GetLogo()
        {
            var content = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.BrandingLogo.ToString());

            if (content == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }

            var stream = new MemoryStream(content?.Data);

            var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(stream) };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(content.MimeType);
            return result;
        }

        /// <summary>
        /// Deleting a missing logo still returns 204, so the call can be repeated.
        /// </summary>
        [HttpDelete]
        [Route("api/branding/logo")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteLogo()
        {
            var logo = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.BrandingLogo.ToString());

            if (logo != null)
            {
                db.Files.Remove(logo);
                await db.SaveChangesAsync();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Upserts the Title setting. A new row starts from Branding.DefaultTitle(), so it picks up
        /// that template's defaults, and only Value is taken from the request body.
        /// </summary>
        [HttpPost]
        [Route("api/branding/title")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostTitle([FromBody] string title)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var titleSetting = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.Title.ToString());

            if (titleSetting == null)
            {
                titleSetting = Branding.DefaultTitle();
                titleSetting.Value = title;
                db.Branding.Add(titleSetting);
                await db.SaveChangesAsync();
            }
            else
            {
                titleSetting.Value = title;
                await db.SaveChangesAsync();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Copies DefaultValue back into Value. When no Title row exists nothing changes and the
        /// response is still 204.
        /// </summary>
        [HttpPost]
        [Route("api/branding/resettitle")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> ResetTitle()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var title = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.Title.ToString());

            if (title != null)
            {
                title.Value = title.DefaultValue;
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Replaces the logo with the bundled default image. The old row's removal is saved on its
        /// own before the default is read, and a fresh row is then added and saved in a second
        /// call.
        /// </summary>
        [HttpPost]
        [Route("api/branding/resetlogo")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> ResetLogo()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var existing = await db.Files.FirstOrDefaultAsync(x => x.FileTypeVal == StoredFileType.BrandingLogo.ToString());

            if (existing != null)
            {
                db.Files.Remove(existing);
                await db.SaveChangesAsync();
            }

            // The path is app-relative, so it is resolved against the site root by the helper. The
            // bytes are stored as they are, with no resize, unlike PutLogo.
            byte[] base64Data = FileTools.ReadBytesForFile("~/Content/img/defaultlogo.png");

            var sf = new StoredFile()
            {
                SourceSystemId = 1,
                Filename = "defaultlogo.png",
                Data = base64Data,
                FileType = StoredFileType.BrandingLogo,
                MimeType = "image/png"
            };

            db.Files.Add(sf);

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Reuses the Title template but overwrites Type to PageTitle, so this row is kept separate
        /// from the header title handled by PostTitle.
        /// </summary>
        [HttpPost]
        [Route("api/branding/pagetitle")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostPageTitle([FromBody] string title)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var titleSetting = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.PageTitle.ToString());

            if (titleSetting == null)
            {
                titleSetting = Branding.DefaultTitle();
                titleSetting.Value = title;
                titleSetting.Type = BrandingTypes.PageTitle.ToString();
                
                db.Branding.Add(titleSetting);
                await db.SaveChangesAsync();
            }
            else
            {
                titleSetting.Value = title;
                await db.SaveChangesAsync();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Same reset as ResetTitle but bound to HTTP DELETE, and it saves only when a PageTitle
        /// row exists.
        /// </summary>
        [HttpDelete]
        [Route("api/branding/resetPagetitle")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> ResetPageTitle()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var title = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.PageTitle.ToString());

            if (title != null)
            {
                title.Value = title.DefaultValue;
                await db.SaveChangesAsync();
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Same upsert as PutLogo, but for the PageLogo type and with resize arguments 32 and 32.
        /// </summary>
        [HttpPost]
        [Route("api/branding/pageLogo")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PutPageLogo(FileUpload image)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var base64Data = FileTools.GetResizedImageBase64FromDataUri(image.FileData, 32, 32);
            var mimeType = FileTools.GetMimeTypeFromDataUri(image.FileData);

            var existing = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.PageLogo.ToString());

            if (existing == null)
            {
                var sf = new StoredFile()
                {
                    SourceSystemId = 1,
                    Filename = image.FileName,
                    Data = base64Data,
                    FileType = StoredFileType.PageLogo,
                    MimeType = mimeType
                };

                db.Files.Add(sf);
            }
            else
            {
                existing.Data = base64Data;
                existing.Filename = image.FileName;
                existing.MimeType = mimeType;
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// The route ends in .png, but the Content-Type header comes from the stored MimeType,
        /// whatever format was uploaded.
        /// </summary>
        [HttpGet]
        [Route("api/branding/pagelogo.png")]
        [AllowAnonymous]
        public HttpResponseMessage GetPageLogo()
        {
            var content = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.PageLogo.ToString());

            if (content == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }

            var stream = new MemoryStream(content?.Data);

            var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(stream) };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(content.MimeType);
            return result;
        }

        [HttpDelete]
        [Route("api/branding/pageLogo")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeletePageLogo()
        {
            var logo = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.PageLogo.ToString());

            if (logo != null)
            {
                db.Files.Remove(logo);
                await db.SaveChangesAsync();
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// When no PageTitle row exists, the title falls back to a fixed product name followed by
        /// VersionDetails.Version. HasLogo reports whether any PageLogo row exists, so a client can
        /// decide whether to request the logo.
        /// </summary>
        [HttpGet]
        [Route("api/branding/pageLogoAndTitle")]
        [AllowAnonymous]
        public TopNav GetPageLogoAndTitle()
        {
            var data = new TopNav();

            var title = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.PageTitle.ToString());

            if (title != null) data.Title = title.Value;
            else data.Title = "Landeto Publish, Version " + VersionDetails.Version;

            data.HasLogo = db.Files.Where(x => x.FileTypeVal == StoredFileType.PageLogo.ToString()).Count() > 0;

            return data;
        }

        /// <summary>
        /// Accepts a CSS or font file as a data URI. It keys the stored row by file name plus
        /// derived type, then rebuilds the combined stylesheet.
        /// </summary>
        [HttpPost]
        [Route("api/branding/css")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> PostCss(FileUpload file)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var mimeType = FileTools.GetMimeTypeFromDataUri(file.FileData);

            // An empty MIME type from the data URI falls back to the extension table. An extension
            // outside that table, including none at all, makes GetFileMIMEType throw.
            if (mimeType == "")
            {
                mimeType = GetFileMIMEType(GetExtension(file.FileName));
            }

            if (!BrandingUtility.GetIsBranding(mimeType)) return BadRequest("Not a css or custom font file.");

            var base64Data = FileTools.GetBase64FromDataUri(file.FileData);
            // Takes the text after the last dot as the extension. For "site.min.css" that is
            // "css". A name without a dot gives an empty extension, which GetFileType treats as Css.
            var fileTypeValue = GetExtension(file.FileName);
            var typeVal = GetFileType(fileTypeValue);

            // A row matches only when both the name and the derived type agree. Re-uploading
            // "site.css" therefore overwrites it, and a differently named file becomes a new row.
            var existing = db.Files.FirstOrDefault(x => x.Filename == file.FileName && x.FileTypeVal == typeVal.ToString());

            if (existing == null)
            {
                var sf = new StoredFile()
                {
                    SourceSystemId = 1,
                    Filename = file.FileName,
                    Data = base64Data,
                    FileType = GetFileType(fileTypeValue),
                    MimeType = mimeType
                };

                db.Files.Add(sf);
            }
            else
            {
                existing.Data = base64Data;
                existing.MimeType = mimeType;
            }

            await db.SaveChangesAsync();
            // Runs after the save so that its database query sees the row just added or changed.
            await CombineAndSaveCss();

            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpGet]
        [Route("api/branding/css/{fileName}")]
        [AllowAnonymous]
        public HttpResponseMessage GetCss(string fileName)
        {
            // Anonymous route. The type is derived from the name in the same way as on upload, so
            // both must agree for a stored file to be found.
            var fileTypeValue = GetExtension(fileName);
            var typeVal = GetFileType(fileTypeValue);

            var content = db.Files.FirstOrDefault(x => x.Filename == fileName && x.FileTypeVal == typeVal.ToString());

            if (content == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            var stream = new MemoryStream(content?.Data);

            var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(stream) };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(content.MimeType);
            // Sent as an attachment under the stored file name, not shown inline.
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = content.Filename
            };
            return result;
        }

        [HttpGet]
        [Route("api/branding/css")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public IHttpActionResult GetCss()
        {
            // These strings must match StoredFileType names exactly. CombinedCss and both logo
            // types are left out, so only uploaded files are listed.
            var fileType = new List<string> //Matches StoredFileType
            {
                "EOTCustomFont",
                "OTFCustomFont",
                "SVGCustomFont",
                "TTFCustomFont",
                "WOFFCustomFont",
                "Css"
            };

            var files = db.Files.Where(x => fileType.Contains(x.FileTypeVal)).ToList();

            // Each Path points back at the anonymous GetCss(fileName) route, which resolves the
            // file by the same name.
            return Ok(files.Select(x => new HostedFile()
            {
                Name = x.Filename,
                Path = "/api/branding/css/" + x.Filename
            }));
        }

        [HttpDelete]
        [Route("api/branding/css")]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> DeleteCss()
        {
            // The file name comes from the Name query parameter, not from the route. A missing or
            // empty value returns 400 before any lookup.
            if (!Request.TryGetQueryValue("Name", out string fileName) || string.IsNullOrEmpty(fileName)) return BadRequest("No Name value provided");

            // Uses the same last-dot split as upload, so the lookup finds rows stored under that
            // rule.
            var fileTypeValue = GetExtension(fileName);
            var fileType = GetFileType(fileTypeValue).ToString();

            var css = db.Files.FirstOrDefault(x => x.Filename == fileName && x.FileTypeVal == fileType);

            if (css == null)
            {
                return NotFound();
            }

            db.Files.Remove(css);

            await db.SaveChangesAsync();

            //Re-combine and save css
            await CombineAndSaveCss();

            // Succeeds with 200 OK, whereas the other write endpoints return 204.
            return Ok();
        }

        /// <summary>
        /// Always returns 200. When no combined row exists it serves the stub "body {}" as
        /// text/css, so a page linking this URL always gets a valid stylesheet.
        /// </summary>
        [HttpGet]
        [Route("api/branding/combinedcss")]
        [AllowAnonymous]
        public HttpResponseMessage GetCombinedCss()
        {
            var content = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.CombinedCss.ToString());

            var stream = new MemoryStream(content == null ? System.Text.Encoding.ASCII.GetBytes("body {}") : content.Data);

            var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(stream) };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(content == null ? "text/css" : content.MimeType);
            return result;
        }

        // GET: api/Branding/Colours
        [HttpGet]
        [Route("api/branding/colours")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IQueryable<Branding> GetColours()
        {
            return db.Branding.Where(x => x.Type == BrandingTypes.LessColor.ToString());
        }

        [HttpGet]
        [Route("api/branding/topnav")]
        [AllowAnonymous]
        public TopNav GetTopNavSettings()
        {
            var data = new TopNav();

            var title = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.Title.ToString());

            if (title != null) data.Title = title.Value;

            data.HasLogo = db.Files.Where(x => x.FileTypeVal == StoredFileType.BrandingLogo.ToString()).Count() > 0;

            return data;
        }

        [HttpPost]
        [Route("api/branding/colours")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> SaveColours(List<Branding> colours)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            foreach (var colour in colours)
            {

                // One query runs per entry, and all the changes are saved together afterward in a
                // single SaveChangesAsync.
                var existingSetting = db.Branding.FirstOrDefault(x => x.Id == colour.Id);

                if (existingSetting != null)
                {
                    existingSetting.Value = colour.Value;
                }
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpPost]
        [Route("api/branding/resetcolours")]
        [ResponseType(typeof(void))]
        [BipAuthorize(AllowedRoles = RoleTypes.Administrator)]
        public async Task<IHttpActionResult> ResetColours()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var colours = db.Branding.Where(x => x.Type == BrandingTypes.LessColor.ToString());

            foreach (var colour in colours)
            {
                colour.Value = colour.DefaultValue;
            }

            await db.SaveChangesAsync();

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Takes the text after the last dot, so "a.tar.gz" gives "gz" and "file." gives "". A name
        /// with no dot also gives "".
        /// </summary>
        private static string GetExtension(string fileName)
        {
            var index = fileName.LastIndexOf('.');
            return index < 0 ? "" : fileName.Substring(index + 1);
        }

        private bool EntityExists(int id)
        {
            return db.Branding.Count(e => e.Id == id) > 0;
        }

        /// <summary>
        /// Rebuilds the combined stylesheet from every Css row. Font rows are left out, and the
        /// combined row is removed when no Css rows remain.
        /// </summary>
        private async Task CombineAndSaveCss()
        {
            var cssFiles = db.Files.Where(x => x.FileTypeVal == StoredFileType.Css.ToString());

            // Empty case: the combined row is deleted so GetCombinedCss falls back to its stub,
            // and the version setting is left unchanged.
            if (cssFiles.Count() == 0)
            {
                //Delete combined css file
                var existingCombinedCssFile = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.CombinedCss.ToString());

                if (existingCombinedCssFile != null)
                {
                    db.Files.Remove(existingCombinedCssFile);
                    await db.SaveChangesAsync();
                }

                return;
            }

            // Folds the Data arrays left to right through Combine. For stored files A, B and C it
            // evaluates (A.Combine(B)).Combine(C). No ordering is applied, so the sequence is
            // whatever the query returns.
            byte[] byteArray = cssFiles.ToList().Select(x => x.Data).Aggregate((a, b) => a.Combine(b));

            var combinedCssFile = db.Files.FirstOrDefault(x => x.FileTypeVal == StoredFileType.CombinedCss.ToString());
            var mimeType = "text/css";

            if (combinedCssFile == null)
            {
                var sf = new StoredFile()
                {
                    SourceSystemId = 1,
                    Filename = "combined.css",
                    Data = byteArray,
                    FileType = StoredFileType.CombinedCss,
                    MimeType = mimeType
                };

                db.Files.Add(sf);
            }
            else
            {
                // On update only Data is replaced. The existing row keeps its name and MIME type.
                combinedCssFile.Data = byteArray;
            }

            var version = db.Branding.FirstOrDefault(x => x.Type == BrandingTypes.CustomCssVersion.ToString());

            if (version != null)
            {
                // The value is the current local time in ticks, so it differs on each rebuild. It
                // is written only when a CustomCssVersion row already exists.
                version.Value = DateTime.Now.Ticks.ToString();
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Matches lowercase extensions exactly. Anything else becomes Css, including "", "CSS",
        /// "WOFF" and "gz", so an upper-case font extension is stored as Css.
        /// </summary>
        private StoredFileType GetFileType(string value)
        {
            if (value == "eot")
            {
                return StoredFileType.EOTCustomFont;
            }
            else if (value == "otf")
            {
                return StoredFileType.OTFCustomFont;
            }
            else if (value == "woff")
            {
                return StoredFileType.WOFFCustomFont;
            }
            else if (value == "svg")
            {
                return StoredFileType.SVGCustomFont;
            }
            else if (value == "ttf")
            {
                return StoredFileType.TTFCustomFont;
            }
            else
            {
                return StoredFileType.Css;
            }
        }

        /// <summary>
        /// Maps the same five font extensions plus "css" to MIME strings. Any other value,
        /// including "" or upper case, throws instead of defaulting.
        /// </summary>
        private string GetFileMIMEType(string fileExtension)
        {
            if (fileExtension == "eot")
            {
                return "application/vnd.ms-fontobject".ToLower();
            }
            else if (fileExtension == "otf")
            {
                return "application/octet-stream".ToLower();
            }
            else if (fileExtension == "woff")
            {
                return "application/font-woff".ToLower();
            }
            else if (fileExtension == "svg")
            {
                return "image/svg+xml".ToLower();
            }
            else if (fileExtension == "ttf")
            {
                return "application/font-sfnt".ToLower(); 
            }
            else if (fileExtension == "css")
            {
                return "text/css".ToLower();
            }
            else
            {
                throw new Exception("File type could not be determined.");
            }
        }
    }
}
