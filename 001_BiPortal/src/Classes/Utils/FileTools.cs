/*
 * Static file and image helpers that share no state. MIME-type constants; an image resize that
 * re-encodes through the GDI+ encoder matching a MIME type; data-URI parsing that feeds that
 * resize; and file reads by application-relative path, resolved through the hosting environment
 * during a request or through the assembly location otherwise.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BiPortal.Classes.Utils
{
    internal class FileTools
    {
        /// <summary>
        /// MIME strings for callers; IsJavascriptFile compares against the last four.
        /// </summary>
        internal const string CssMimeType = "text/css";
        internal const string EotMimeType = "application/vnd.ms-fontobject";
        internal const string OtfMimeType = "application/octet-stream";
        internal const string SvgMimeType = "image/svg+xml";
        internal const string TtfMimeType = "\u00A0application/font-sfnt";
        internal const string WoffMimeType = "application/font-woff";
        internal const string TextPlainMimeType = "text/plain";
        internal const string TextJavascriptMimeType = "text/javascript";
        internal const string AppJavascriptMimeType = "application/javascript";
        internal const string AppXJavascriptMimeType = "application/x-javascript";

        /// <summary>
        /// Stretches the image to exactly width × height without keeping its aspect ratio. It
        /// paints over a white fill, then encodes at quality 90 with the encoder whose MIME type
        /// equals mimeType.
        /// </summary>
        internal static byte[] ResizeImage(Stream fileData, string mimeType, int width, int height)
        {
            using (Bitmap imgInput = new Bitmap(fileData))
            {
                Bitmap output = new Bitmap(width, height);
                Graphics gfx = Graphics.FromImage(output);
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                gfx.CompositingQuality = CompositingQuality.HighQuality;
                gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // Filling first makes transparent areas of the source come out white instead of
                // staying transparent.
                gfx.FillRectangle(Brushes.White, 0, 0, width, height);
                gfx.DrawImage(imgInput, 0, 0, width, height);
                
                var outputStream = new MemoryStream();
                var parms = new EncoderParameters(1);
                parms.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                output.Save(outputStream, GetImageCodecInfo(mimeType), parms);
                
                // Rewinds so the copy starts at the first encoded byte.
                outputStream.Position = 0;
                byte[] buffer = new byte[outputStream.Length];
                outputStream.Read(buffer, 0, (int)outputStream.Length);
                return buffer;
            }
        }

        // The ImageCodecInfo is discovered & returned from this method, based upon the detected Content-Type/MIME type
        private static ImageCodecInfo GetImageCodecInfo(string mimeType)
        {
            // The comparison ignores case, so "IMAGE/PNG" matches; null is returned when no
            // installed encoder matches.
            ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo ici in info)
            {
                if (ici.MimeType.Equals(mimeType, System.StringComparison.OrdinalIgnoreCase)) return ici;
            }
            return null;
        }

        internal static byte[] GetBase64FromDataUri(string dataUri)
        {
            // For "data:image/png;base64,<payload>", base64Data is everything after the first
            // ";base64,". Input without ";base64," does not match the pattern.
            string base64Data = Regex.Match(dataUri, @"data:(?<mimeType>.+?);base64,(?<base64>.+)").Groups["base64"].Value;
            
            return System.Convert.FromBase64String(base64Data);
        }

        internal static string GetMimeTypeFromDataUri(string dataUri)
        {
            // The lazy group stops at the first ";base64,", so
            // "data:image/png;charset=x;base64,<payload>" yields "image/png;charset=x".
            string mimeType = Regex.Match(dataUri, @"data:(?<mimeType>.+?);base64,(?<base64>.+)").Groups["mimeType"].Value;

            return mimeType;
        }

        /// <summary>
        /// Decodes the data URI and resizes it with ResizeImage, using the URI's own MIME type to
        /// pick the output encoder. It returns the encoded image bytes.
        /// </summary>
        internal static byte[] GetResizedImageBase64FromDataUri(string dataUri, int width, int height)
        {
            byte[] bytes = GetBase64FromDataUri(dataUri);

            MemoryStream inMemoryStream = new MemoryStream();
            inMemoryStream.Write(bytes, 0, bytes.Length);
            // Rewinds so Bitmap reads the written bytes from the start.
            inMemoryStream.Seek(0, SeekOrigin.Begin);

            string mimetype = GetMimeTypeFromDataUri(dataUri);

            byte[] resized = ResizeImage(inMemoryStream, mimetype, width, height);

            inMemoryStream.Dispose();

            return resized;
        }

        internal static byte[] ReadBytesForFile(string relativePath)
        {
            string filePath = MapPath(relativePath);
            return File.ReadAllBytes(filePath);
        }

        internal static string ReadStringForFile(string relativePath)
        {
            string filePath = MapPath(relativePath);
            return File.ReadAllText(filePath);
        }

        /// <summary>
        /// Inside a web request the hosting environment resolves "~" paths. Without a request
        /// context, the path is resolved one level above the directory that holds the executing
        /// assembly.
        /// </summary>
        private static string MapPath(string relativePath)
        {
            if (HttpContext.Current != null)
                return HostingEnvironment.MapPath(relativePath);

            var uri = new System.Uri(Assembly.GetExecutingAssembly().CodeBase);
            var localPath = uri.LocalPath;
            var directoryName = Path.GetDirectoryName(localPath);
            // For example, "~/Content/a.css" becomes "..\Content\a.css", which is then joined to
            // the assembly's directory.
            var absolutePath = Path.Combine(directoryName, ".." + relativePath.TrimStart('~').Replace('/', '\\'));

            return absolutePath;
        }

        /// <summary>
        /// The check is case-insensitive, and text/plain counts as JavaScript here alongside the
        /// three script types. A null argument throws.
        /// </summary>
        internal static bool IsJavascriptFile(string mimeType)
        {
            var mime = mimeType.ToLower();
            return (
                mime == TextPlainMimeType.ToLower() ||
                mime == TextJavascriptMimeType.ToLower() ||
                mime == AppJavascriptMimeType.ToLower() ||
                mime == AppXJavascriptMimeType.ToLower());
        }
    }
}
