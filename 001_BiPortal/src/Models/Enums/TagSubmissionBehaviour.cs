namespace BiPortal.Models.Enums;

public enum TagSubmissionBehaviour
{
    /// <summary>
    /// Any user can create a tag that is instantly attached to a content item
    /// </summary>
    AcceptAll,

    /// <summary>
    /// Any user can create a tag, but it requires admin approval unless the
    /// content contributor is a Tag Manager.
    /// </summary>
    RequireAdminApproval
}
