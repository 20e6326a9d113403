using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    //to support everything searchable from the API
    public class SearchResult
    {
        public int Id { get; set; }
        //source id could just be an integer so we need to make it a string
        public string SourceId { get; set; }
        public string SourceType { get; set; }
        //json representation of the object for hosting page to parse
        public string Data { get; set; }

        [NotMapped]
        public SearchResultType SourceTypeValue
        {
            get
            {
                return this.SourceType.ParseEnum<SearchResultType>();
            }
            set { this.SourceType = value.ToString(); }
        }
    }
}
