/*
 * Keeps licence keys and a validation message in one ServerLicences row per site, found by
 * matching ComputerId against DirectoryServicesFactory.SiteIdentifier. Each storage method opens
 * its own database context, looks that row up with FirstOrDefault, and then reads it, updates it
 * or creates it. StoreKeys and StoreValidationMessage insert the row when it is missing, while
 * DeleteComputerKey only changes a row that already exists. The other classes are plain data
 * shapes for licence details, requests, results and status.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Models;
using System;
using System.Linq;

namespace BiPortal.Classes.Licensing
{
    public class LicenceStorage
    {
        /// <summary>
        /// Blanks only the computer key and leaves the activation key and the message as they are;
        /// with no row for this site there is nothing to change, so SaveChanges writes nothing.
        /// </summary>
        internal static void DeleteComputerKey()
        {
            using (var _db = new BiPortalDbContext())
            {
                var propSrv = _db.ServerLicences.FirstOrDefault(x => x.ComputerId == DirectoryServicesFactory.SiteIdentifier);

                if (propSrv != null)
                    propSrv.ComputerKey = string.Empty;

                _db.SaveChanges();
            }
        }

        internal static void StoreKeys(string activationKey, string computerKey)
        {
            using (var _db = new BiPortalDbContext())
            {
                var propSrv = _db.ServerLicences.FirstOrDefault(x => x.ComputerId == DirectoryServicesFactory.SiteIdentifier);

                // A new row starts with an empty validation message; an existing row has both keys
                // overwritten and keeps whatever message it already held.
                if (propSrv == null)
                {
                    propSrv = new Models.Entities.ServerLicence()
                    {
                        ActivationKey = activationKey,
                        ComputerKey = computerKey,
                        ComputerId = DirectoryServicesFactory.SiteIdentifier,
                        ValidationMessage = string.Empty
                    };
                    _db.ServerLicences.Add(propSrv);
                }
                else
                {
                    propSrv.ActivationKey = activationKey;
                    propSrv.ComputerKey = computerKey;
                }

                _db.SaveChanges();
            }
        }

        /// <summary>
        /// Both outputs start empty, so callers get empty strings rather than unassigned values
        /// when no row exists for the site; values stored in an existing row are passed through
        /// unchanged.
        /// </summary>
        internal static void GetKeys(out string activationKey, out string computerKey)
        {
            activationKey = string.Empty;
            computerKey = string.Empty;

            using (var _db = new BiPortalDbContext())
            {
                var propSrv = _db.ServerLicences.FirstOrDefault(x => x.ComputerId == DirectoryServicesFactory.SiteIdentifier);

                if (propSrv != null)
                {
                    activationKey = propSrv.ActivationKey;
                    computerKey = propSrv.ComputerKey;
                }
            }
        }

        internal static void StoreValidationMessage(string message)
        {
            using (var _db = new BiPortalDbContext())
            {
                var propSrv = _db.ServerLicences.FirstOrDefault(x => x.ComputerId == DirectoryServicesFactory.SiteIdentifier);

                // With no row yet, one is created with empty keys so a message can be recorded
                // before any activation; an existing row keeps its keys and only the message
                // changes.
                if (propSrv == null)
                {
                    propSrv = new Models.Entities.ServerLicence()
                    {
                        ActivationKey = string.Empty,
                        ComputerKey = string.Empty,
                        ComputerId = DirectoryServicesFactory.SiteIdentifier,
                        ValidationMessage = message
                    };
                    _db.ServerLicences.Add(propSrv);
                }
                else
                {
                    propSrv.ValidationMessage = message;
                }
                _db.SaveChanges();
            }
        }

        internal static string GetValidationMessage()
        {
            using (var _db = new BiPortalDbContext())
            {
                string message = string.Empty;
                var propSrv = _db.ServerLicences.FirstOrDefault(x => x.ComputerId == DirectoryServicesFactory.SiteIdentifier);

                // A missing row or an empty stored message both give the unlicenced text; a null
                // ValidationMessage is not equal to string.Empty, so it is returned as null.
                if (propSrv != null && propSrv.ValidationMessage != string.Empty)
                    message = propSrv.ValidationMessage;
                else
                    message = "This product is unlicenced";

                return message;
            }
        }
    }

    /// <summary>
    /// Plain data holder for licence details.
    /// </summary>
    public class LicenceInfo
    {
        public string ActivationKey { get; set; }
        public string ComputerId { get; set; }
        public string ComputerKey { get; set; }
        public DateTime? ActivationDate { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string FullName { get; set; }
        public string LicenseModel { get; set; }
        public bool Offline { get; set; }
        public string DeploymentType { get; set; }

        /// <summary>
        /// Every string starts empty rather than null, both dates start null to mean unset, and
        /// Offline starts false.
        /// </summary>
        public LicenceInfo()
        {
            ActivationKey = string.Empty;
            ComputerId = string.Empty;
            ComputerKey = string.Empty;
            ActivationDate = null;
            Company = string.Empty;
            Email = string.Empty;
            ExpiryDate = null;
            FullName = string.Empty;
            LicenseModel = string.Empty;
            Offline = false;
            DeploymentType = string.Empty;
        }
    }

    /// <summary>
    /// Carries the two keys plus a Manual flag.
    /// </summary>
    public class LicenceRequest
    {
        public string ActivationKey { get; set; }
        public string ComputerKey { get; set; }
        public bool Manual { get; set; }
    }

    /// <summary>
    /// Carries a validity flag, an activation-needed flag and a message.
    /// </summary>
    public class LicenceResult
    {
        public bool Valid { get; set; }
        public bool NeedsActivation { get; set; }
        public string Message { get; set; }
    }

    public class LicenceStatus
    {
        public string LastMessage { get; set; }
        public string ComputerId { get; set; }
        public string ActivationKey { get; set; }
    }
}
