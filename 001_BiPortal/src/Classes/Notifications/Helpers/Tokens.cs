/*
 * Holds string constants: two helpdesk mode names and a set of placeholder tokens for notification
 * text. Each token is a name wrapped in double braces, and multi-word names keep their spaces.
 */
namespace BiPortal.Classes.Notifications.Helpers
{
    public class HelpdeskMode
    {
        internal const string External = "External";
        internal const string Disable = "Disable";
    }

    /// <summary>
    /// Tokens match only when spelled exactly, spaces included: for example "{{Expires In}}"
    /// differs from "{{ExpiresIn}}", and "{{Total New Tags}}" differs from "{{New Tags}}".
    /// </summary>
    public class Tokens
    {
        internal const string NodeUrl = "{{NodeUrl}}";
        internal const string Url = "{{Url}}";
        internal const string Title = "{{Title}}";
        internal const string ExpiresIn = "{{Expires In}}";
        internal const string CreatedBy = "{{Created By}}";
        internal const string RaisedOn = "{{Raised On}}";
        internal const string Description = "{{Description}}";
        internal const string Tags = "{{Tags}}";
        internal const string NewTags = "{{New Tags}}";
        internal const string TotalNewTags = "{{Total New Tags}}";
        internal const string UnpublishedTags = "{{Unpublished Tags}}";
        internal const string TotalUnpublishedTags = "{{Total Unpublished Tags}}";
        internal const string AssetUrl = "{{Asset Url}}";
        internal const string AssetName = "{{Asset Name}}";
        internal const string SourceSystemName = "{{Source System Name}}";
        internal const string Reason = "{{Reason}}";
        internal const string NewAssets = "{{New Assets}}";
    }
}
