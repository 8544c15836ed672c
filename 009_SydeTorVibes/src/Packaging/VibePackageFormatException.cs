/*
 * Exception with a message and an optional inner cause, for package format errors.
 */
namespace SydeTor.Vibes.Packaging;

public sealed class VibePackageFormatException : Exception
{
    public VibePackageFormatException(
        string message,
        Exception? inner = null)
        : base(message, inner)
    {
    }
}
