/*
 * Enumerates the ways a packaged Standard identity check can fail.
 */
namespace GpuWindows;

public enum PackagedStandardIdentityError
{
    PackageIntegrity,
    MissingPin,
    InvalidDefinition
}
