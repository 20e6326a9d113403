/*
 * Connector kinds; BIPortal is set to 10, so ThoughtSpot is 11 and CustomAssets is 12.
 */
namespace BiPortal.Models.Enums
{
    public enum ConnectorTypes
    {
        Internal,
        ADC,
        SSRS,
        PBIS,
        TabServ,
        PBI,
        SapBi,
        BIPortal = 10,
        ThoughtSpot,
        CustomAssets
    }
}
