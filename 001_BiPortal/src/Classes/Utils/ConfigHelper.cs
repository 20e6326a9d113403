/*
 * Declares ConfigHelper, an empty class with no members.
 */
namespace BiPortal.Classes.Utils
{
    public class ConfigHelper
    {
    }
}
