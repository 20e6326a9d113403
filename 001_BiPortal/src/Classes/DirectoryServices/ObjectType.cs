/*
 * Directory object kind; Unknown is the default zero value.
 */
namespace BiPortal.Classes.DirectoryServices;

public enum ObjectType
{
    Unknown,
    User,
    Group
}
