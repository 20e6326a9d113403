namespace BiPortal.Models.Entities
{
    /// <summary>
    /// ValidationMessage is held on the row next to the activation data.
    /// </summary>
    public class ServerLicence
    {
        public int Id { get; set; }
        public string ActivationKey { get; set; }
        public string ComputerKey { get; set; }
        public string ComputerId { get; set; }
        
        // Message holder for the client application to present to the user
        public string ValidationMessage { get; set; }
    }
}
