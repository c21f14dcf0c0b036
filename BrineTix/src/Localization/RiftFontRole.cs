/*
 * Declares three text roles: Body, Heading and Button.
 */
namespace BrineTix.Localization
{
    public enum RiftFontRole
    {
        Body,
        Heading,
        Button
    }
}
