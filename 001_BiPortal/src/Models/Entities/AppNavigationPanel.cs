/*
 * Stores one navigation link: its name, URL, icon, audience text, whether it opens in a new tab,
 * and an integer Order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class AppNavigationPanel
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Icon { get; set; }
        public string Audience { get; set; }
        public bool InNewTab { get; set; }
        public int Order { get; set; }
    }
}
