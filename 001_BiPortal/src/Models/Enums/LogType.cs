/*
 * Usage log event kinds; values are positional, so inserting a member shifts the number of every
 * later member.
 */
namespace BiPortal.Models.Enums;

public enum LogType
{
    AssetOpen, AssetEdit, AssetDelete, AssetCreate, 
    DiscussionCreate, DiscussionDelete, DiscussionUpdate, DiscussionView, 
    CommentCreate, CommentDelete, 
    HelpCreate, HelpCancel,
    UserLogin,
    EulaAcceptance, AssetInfo,
    TileLayoutUsage, TileClickUsage,
    PinnedAssetUsage
}
