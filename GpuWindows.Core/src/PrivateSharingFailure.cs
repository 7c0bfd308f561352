/*
 * Enumerates the failure kinds reported when private sharing of results cannot finish.
 */
namespace GpuWindows;

public enum PrivateSharingFailure
{
    SavedEvidence,
    Package,
    Permissions,
    Disk,
    MissingFiles,
    InvalidEvidence,
    ConnectionUnavailable,
    Network,
    Failed,
    RateLimited,
    CapacityBlocked
}
