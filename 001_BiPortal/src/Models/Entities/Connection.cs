/*
 * Tracks one client connection by its string ConnectionID, with the user agent, a connected flag
 * and the owning user, joined to UserConfig through UserGuid.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNet.SignalR;

namespace BiPortal.Models.Entities
{
    public class Connection
    {
        public string ConnectionID { get; set; }
        public string UserAgent { get; set; }
        public bool Connected { get; set; }
        public Guid UserGuid { get; set; }
        [ForeignKey("UserGuid")]
        public UserConfig UserConfig { get; set; }
    }
}
