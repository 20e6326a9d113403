/*
 * Carries the HTTP call id handed to the Evrilia asset library; starts at zero.
 */
namespace BiPortal.Classes.BuiltInTypes.Evrilia;

public class EvriliaSettings
{
    public int HttpCallId { get; set; }

    public EvriliaSettings()
    {
        HttpCallId = 0;
    }
}
