/*
 * ThoughtSpot options; HttpCallId starts at 0, which means no HTTP call is required.
 */
namespace BiPortal.Classes.BuiltInTypes.ThoughtSpot
{
    public class TsSettings
    {
        public int HttpCallId { get; set; }
        public TsSettings()
        {
            HttpCallId = 0;
        }
    }
}
