/*
 * Reports search state: three status flags, an enabled flag, the change-tracking,
 * background-update and populate settings as text, and counts of items and failures.
 */
namespace BiPortal.Models.DTOs
{
    public class SearchStatus
    {
        public bool FtsStatus { get; set; }
        public bool FtcStatus { get; set; }
        public bool FtiStatus { get; set; }
        public bool FtiEnabled { get; set; }

        public string ChangeTrackingOn { get; set; }
        public string BackgroundUpdateIndexOn { get; set; }
        public string PopulateStatus { get; set; }
        public int ItemCount { get; set; }
        public int FailCount { get; set; }
    }

}
