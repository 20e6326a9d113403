/*
 * Repairs stored data in four passes, each followed by its own save. Files with no type value
 * become tile images, and tile images with no MIME type get one from their filename extension.
 * Tile face HTML is repointed from the stored-files path to the tile-images path. Thread start or
 * end dates equal to the Unix epoch are cleared to null. The MIME pass selects by the tile-image
 * type value, so it runs after the first pass has been saved.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;
using System;

namespace BiPortal.Classes.Upgrades
{
    public class Version402 : IVersionUpgrade
    {
        public Version Version
        {
            get { return new Version("4.0.2"); }
        }

        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
            // Update StoredFiles
            List<StoredFile> fileTypeValEmpty = dbContext.Files.Where(f => f.FileTypeVal == null || f.FileTypeVal == String.Empty).ToList();
            foreach (StoredFile f in fileTypeValEmpty)
            {
                f.FileType = Models.Enums.StoredFileType.TileImages;
            }
            dbContext.SaveChanges();

            // Missing MimeTypes can now be accounted for
            List<StoredFile> missingMimeTypes = dbContext.Files.Where(f => (f.MimeType == null || f.MimeType == String.Empty) && f.FileTypeVal == Models.Enums.StoredFileType.TileImages.ToString()).ToList();
            foreach (StoredFile m in missingMimeTypes)
            {
                // The extension is the text after the last dot, lowercased, so 'Logo.PNG' gives
                // image/png. A name with no dot is compared whole. Extensions other than png, jpg,
                // jpeg and gif leave MimeType empty.
                switch (m.Filename.Split('.').Last().ToLower())
                {
                    case "png":
                        m.MimeType = "image/png";
                        break;
                    case "jpg":
                        m.MimeType = "image/jpeg";
                        break;
                    case "jpeg":
                        m.MimeType = "image/jpeg";
                        break;
                    case "gif":
                        m.MimeType = "image/gif";
                        break;

                }
            }
            dbContext.SaveChanges();


            // Update URLs

            List<TileFace> filesUrl = dbContext.TileFaces.Where(tf => tf.Html.Contains("api/storedfiles/getbypath")).ToList();
            // Every occurrence in a face is replaced, so 'api/storedfiles/getbypath?p=a' becomes
            // 'api/TileImages/getbypath?p=a'.
            filesUrl.ForEach(x => x.Html = x.Html.Replace("api/storedfiles/getbypath", "api/TileImages/getbypath"));
            dbContext.SaveChanges();

            // Update dates
            DateTimeOffset blankDate = DateTimeOffset.Parse("1970-01-01 00:00:00.0000000 +00:00");
            // The epoch value marks an unset date. A thread is selected if either date matches it,
            // and only the matching field is nulled.
            IQueryable<Thread> blankDateThreads = dbContext.Threads.Where(t => t.StartDate == blankDate || t.EndDate == blankDate);
            foreach (Thread t in blankDateThreads)
            {
                if (t.StartDate == blankDate) t.StartDate = null;
                if (t.EndDate == blankDate) t.EndDate = null;
            }
            dbContext.SaveChanges();
        }
    }
}
