/*
 * Tag casing mode; Insensitive is the default zero value.
 */
namespace BiPortal.Models.Enums;

public enum TagCasingBehaviour
{
    Insensitive,
    Sensitive
}
