/*
 * Pairs an endpoint address with its resource identifier.
 */
namespace BiPortal.Models.Entities
{
    public class AzureEndPoint
    {
        public int Id { get; set; }
        public string Endpoint { get; set; }
        public string ResourceId { get; set; }
    }
}
