/*
 * Supplies the default notification email templates and reads each template's body from disk. Each
 * constant string serves two roles: it is stored as a template's Type, and it is the base name of
 * that template's body file. GetDefaultTemplates builds one MailTemplate for each notification
 * kind. Each template carries a subject, a display name, a description, an empty JSON recipient
 * array and a JSON array of the {{...}} placeholders its body may use. ReadTemplateBodyFromFile
 * maps any template, default or stored, to the file whose name comes from its Type.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BiPortal.Classes.Notifications
{
    /// <summary>
    /// Static holder for template type keys. Its one extension method means any MailTemplate can
    /// load its body with template.ReadTemplateBodyFromFile().
    /// </summary>
    internal static class Templates
    {
        /// <summary>
        /// Key for the email-settings test template, whose only tokens are {{Url}} and {{NodeUrl}}.
        /// Renaming any of these values changes both the stored Type and the .tpl file name that
        /// ReadTemplateBodyFromFile looks for, so the file must be renamed with it.
        /// </summary>
        internal const string ConnectionTest = "connectionTest";
        /// <summary>
        /// Key for the reply-to-watched-discussion template; it uses the common Url, Title and
        /// NodeUrl token set.
        /// </summary>
        internal const string Discussion = "discussion";
        /// <summary>
        /// Key for the operator assignment template used in internal helpdesk mode; it uses the
        /// Url, Title and NodeUrl tokens.
        /// </summary>
        internal const string TicketAssigned = "ticketAssigned";
        /// <summary>
        /// Key for the operator notice sent when a user cancels their own ticket; it uses the same
        /// three tokens as TicketAssigned.
        /// </summary>
        internal const string TicketCancelled = "ticketCancelled";
        /// <summary>
        /// Key for notes addressed to the end user. It is declared before OperatorTicketNotes, but
        /// the defaults array lists the operator template first, and nothing here depends on either
        /// order.
        /// </summary>
        internal const string UserTicketNotes = "userTicketNotes";
        /// <summary>
        /// Key for notes addressed to the assigned operator; its tokens are Url, Title and NodeUrl.
        /// </summary>
        internal const string OperatorTicketNotes = "operatorTicketNotes";
        /// <summary>
        /// Key for the ticket status change template sent to the ticket's user.
        /// </summary>
        internal const string TicketStatus = "ticketStatus";
        /// <summary>
        /// Key for generic tickets emailed to an outside system in external helpdesk mode. Its
        /// tokens describe the ticket itself: Created By, Raised On, Title, Description, Tags and
        /// NodeUrl. It has no {{Url}}.
        /// </summary>
        internal const string ExternalHelpdesk = "externalHelpdesk";
        /// <summary>
        /// Same as ExternalHelpdesk but for asset tickets, adding {{Asset Name}} and {{Asset Url}}
        /// to that token list.
        /// </summary>
        internal const string ExternalHelpdeskAsset = "externalHelpdeskAsset";
        /// <summary>
        /// Key for the administrator warning before a subscription ends; {{Expires In}} carries the
        /// remaining time.
        /// </summary>
        internal const string SubscriptionExpiry = "subscriptionExpiry";
        /// <summary>
        /// Key for the trial ending warning; its token list matches SubscriptionExpiry exactly.
        /// </summary>
        internal const string TrialExpiry = "trialExpiry";
        /// <summary>
        /// Key for sharing an asset link with a user; its tokens are Asset Name, Asset Url and
        /// NodeUrl, and it has no {{Url}}.
        /// </summary>
        internal const string ShareAsset = "shareAsset";
        /// <summary>
        /// Key for a failed source system sync; {{Source System Name}} and {{Reason}} identify the
        /// system and the failure.
        /// </summary>
        internal const string SourceSystemErrorStatus = "sourceSystemErrorStatus";
        /// <summary>
        /// Key for a sync that imported assets. It adds {{Description}} and {{New Assets}} to the
        /// source system name.
        /// </summary>
        internal const string SourceSystemNewAssets = "sourceSystemNewAssets";
        /// <summary>
        /// Key for the tag review digest, which has the longest token list. It covers lists and
        /// totals for both new and unpublished tags.
        /// </summary>
        internal const string TagReviewSummary = "tagReviewSummary";
        /// <summary>
        /// Key for telling a submitter their tag was published; it uses Url, Title and NodeUrl.
        /// </summary>
        internal const string TagPublished = "tagPublished";

        /// <summary>
        /// App-relative folder (the ~ prefix) holding one .tpl body file per template Type;
        /// FileTools receives it unchanged inside the full path.
        /// </summary>
        private static readonly string _templatePath = "~/Content/templates";

        /// <summary>
        /// Returns the built-in template set. Bodies are not filled in here; they come from
        /// ReadTemplateBodyFromFile, keyed by the same Type values.
        /// </summary>
        internal static MailTemplate[] GetDefaultTemplates()
        {
            // A new array and new objects are built on every call, so a caller can change or store
            // the results without affecting later calls.
            return new[]
            {
                new MailTemplate
                {
                    // Tokens is stored as a JSON string, not a list: for this template it
                    // serialises to ["{{Url}}","{{NodeUrl}}"]. Recipient is the literal JSON empty
                    // array "[]", so each default starts with no fixed recipients.
                    Type = ConnectionTest,
                    Subject = "Email configuration completed",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used when you test your email connection settings",
                    Name = "Email Connection Test",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = Discussion,
                    Subject = "Someone has replied to a discussion you are watching",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used when an email is sent to notify a discussion subscriber of a new reply.",
                    Name = "Discussion Subscriber",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = TicketAssigned,
                    Subject = "A helpdesk ticket has been assigned to you",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in internal mode, this template is used to notify a helpdesk operator when a ticket has been assigned to them.",
                    Name = "Ticket Assigned",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = TicketCancelled,
                    Subject = "A  helpdesk ticket assigned to you has been cancelled by the user",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in internal mode, this template is used to notify a helpdesk operator when the end user has cancelled their own ticket.",
                    Name = "Ticket Cancelled",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = OperatorTicketNotes,
                    Subject = "Notes have been added to a ticket assigned to you",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in internal mode, this template is used to inform a helpdesk operator that the user has added notes to a ticket.",
                    Name = "Helpdesk Operator Ticket Notes",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = UserTicketNotes,
                    Subject = "Notes have been added to your helpdesk ticket",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in internal mode, this template is used to inform an end user that the helpdesk operator has added notes to a ticket.",
                    Name = "User Ticket Notes",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = TicketStatus,
                    Subject = "The status of your helpdesk ticket has changed",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in internal mode, this template is used to inform a user that the status of their ticket has changed.",
                    Name = "Ticket Status",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = ExternalHelpdeskAsset,
                    Subject = "A ticket has been raised from Landeto Publish for an asset",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Created By}}",
                        "{{Raised On}}",
                        "{{Title}}",
                        "{{Description}}",
                        "{{Tags}}",
                        "{{Asset Name}}",
                        "{{Asset Url}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in external mode, this template is used to email the external system for asset specific tickets.",
                    Name = "External Helpdesk Asset",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = ExternalHelpdesk,
                    Subject = "A ticket has been raised from Landeto Publish",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Created By}}",
                        "{{Raised On}}",
                        "{{Title}}",
                        "{{Description}}",
                        "{{Tags}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "When the helpdesk is configured in external mode, this template is used to email the external system for generic tickets.",
                    Name = "External Helpdesk",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = SubscriptionExpiry,
                    Subject = "Your Landeto Publish subscription will expire soon",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Expires In}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify Administrators that the subscription is nearing expiry.",
                    Name = "Subscription Expiry",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = TrialExpiry,
                    Subject = "Your Landeto Publish trial will expire soon",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Expires In}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify Administrators that the trial is nearing expiry.",
                    Name = "Trial Expiry",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = ShareAsset,
                    Subject = "An Asset URL has been shared with you.",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Asset Name}}",
                        "{{Asset Url}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify User that an Asset URL has been shared.",
                    Name = "Asset Shared",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = SourceSystemErrorStatus,
                    Subject = "There was an error when syncing the source system.",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Source System Name}}",
                        "{{Reason}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify Administrators that the soruce system status has been changed.",
                    Name = "Source System Error Status",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = SourceSystemNewAssets,
                    Subject = "New Assets synced.",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Source System Name}}",
                        "{{Description}}",
                        "{{New Assets}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify Admnistrators that the source system imported new assets.",
                    Name = "Source System New Assets",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = TagReviewSummary,
                    Subject = "Tag Review Summary",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{Description}}",
                        "{{New Tags}}",
                        "{{Unpublished Tags}}",
                        "{{Total New Tags}}",
                        "{{Total Unpublished Tags}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify Administrators and Tag Managers that Landeto Publish has tags needed to be reviewed.",
                    Name = "Tag Review Summary",
                    Recipient = "[]"
                },
                new MailTemplate
                {
                    Type = TagPublished,
                    Subject = "Your Recently Submitted Tag has been Published",
                    Tokens = JsonConvert.SerializeObject(new List<string>
                    {
                        "{{Url}}",
                        "{{Title}}",
                        "{{NodeUrl}}"
                    }),
                    Description = "This template is used to notify Publishers that a tag they have submitted has been approved for usage throughout Landeto Publish.",
                    Name = "Tag Published Notification",
                    Recipient = "[]"
                }
            };
        }

        /// <summary>
        /// The path is built only from Type, e.g. Type "ticketStatus" gives
        /// "~/Content/templates/ticketStatus.tpl". A null template throws NullReferenceException
        /// when Type is read, and a null Type gives "~/Content/templates/.tpl".
        /// </summary>
        internal static string ReadTemplateBodyFromFile(this MailTemplate template)
        {
            return FileTools.ReadStringForFile($"{_templatePath}/{template.Type}.tpl");
        }
    }
}
