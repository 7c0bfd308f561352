/*
 * Turns exceptions into fixed user-facing problem and remedy text. Describe first settles on a
 * category: a UserActionException supplies its own, an UnauthorizedAccessException maps to
 * Permissions, and an IOException with certain HRESULT codes maps to Disk; otherwise the caller's
 * operation category is used. Export and Delete get tailored messages for some of those
 * categories, and everything else falls through to For, which holds one fixed pair per category.
 * No exception message text reaches the user.
 */
namespace GpuWindows;

public enum FailureCategory
{
    Discovery, Preflight, Package, Account, Permissions, Disk,
    Device, Evidence, Export, Platform, ActiveTest, Operation,
    Delete, ExportInsideEvidence
}

/// <summary>Safe actionable text cannot include worker output, paths, or stderr.</summary>
public sealed class UserActionException : IOException
{
    public FailureCategory Category { get; }
    /// <summary>
    /// The base message is fixed, so caller details never become user text; Describe reads only
    /// Category.
    /// </summary>
    public UserActionException(FailureCategory category) : base("Local operation blocked.")
    {
        Category = category;
    }
}

public sealed record UserRecovery(string Problem, string Remedy)
{
    /// <summary>
    /// Joins problem and remedy with a single space, giving one sentence pair for display.
    /// </summary>
    public string Text => $"{Problem} {Remedy}";
}

public static class UserFeedback
{
    public static UserRecovery Describe(Exception error, FailureCategory operation)
    {
        // UserActionException derives from IOException, so testing it first keeps its own category
        // from being replaced by the HRESULT check. Only the low 16 bits of HResult are compared:
        // for example, an IOException with HResult 0x80070070 has low word 0x70, which is 112, and
        // becomes Disk. Any other IOException keeps the operation category.
        var category = error is UserActionException action ? action.Category
            : error is UnauthorizedAccessException ? FailureCategory.Permissions
            : error is IOException io && ((io.HResult & 0xFFFF) == 39 || (io.HResult & 0xFFFF) == 112) ? FailureCategory.Disk
            : operation;
        // Tailored text exists only for Export with Permissions or Disk and for Delete with
        // Permissions; a Delete that ends in Disk uses the general Disk message from For.
        if (operation == FailureCategory.Export && category == FailureCategory.Permissions) {
            return new("The export destination could not be accessed.",
                "Choose a writable local folder outside retained evidence and a new filename, then export again. Original evidence stays retained.");
        }
        if (operation == FailureCategory.Export && category == FailureCategory.Disk) {
            return new("The export destination is out of space.",
                "Free space at the destination or choose another local drive, then export with a new filename. Original evidence stays retained.");
        }
        if (operation == FailureCategory.Delete && category == FailureCategory.Permissions) {
            return new("GPUVerify could not access the selected attempt to delete it.",
                "Check the local folder permissions or ask your Windows administrator for help, then review the saved attempts.");
        }
        // Here the derived category alone picks the message, so an UnauthorizedAccessException
        // during Discovery reads as the Permissions message.
        return For(category);
    }

    /// <summary>
    /// Every category except Operation has its own entry; Operation, and any integer value outside
    /// the enum, use the generic fallback text.
    /// </summary>
    public static UserRecovery For(FailureCategory category) => category switch
    {
        FailureCategory.Discovery => new("GPU discovery did not finish.", "Check that a Vulkan driver is installed, then select Scan again."),
        FailureCategory.Preflight => new("The computer prerequisites could not be checked.", "Review the Windows account and private local storage requirements, then start a new attempt explicitly."),
        FailureCategory.Package => new("The app and bundled worker package could not be validated.", "Reinstall the complete matching reviewed package, then select Scan again."),
        FailureCategory.Account => new("GPUVerify cannot run elevated, as SYSTEM, or when its process identity cannot be verified.", "Close GPUVerify and reopen it normally, without Run as administrator. Unelevated administrator accounts are supported. If this persists, ask your Windows administrator for help."),
        FailureCategory.Permissions => new("The local evidence folder could not be accessed safely or privately.", "Use an account-private local NTFS folder that you can write to. Permissions were not changed; ask your Windows administrator for help if needed."),
        FailureCategory.Disk => new("Local storage does not meet the free-space or NTFS requirement.", "Keep at least 1 GiB free on the local NTFS evidence drive and enough free space at the export destination, then retry explicitly."),
        FailureCategory.Device => new("The selected GPU changed or its test prerequisites are unavailable.", "Close other GPU workloads, select Scan again, then select an eligible GPU before a new attempt."),
        FailureCategory.Evidence => new("Original evidence could not be read or validated; the result is incomplete.", "Keep the retained files for review or export them privately. A new test requires a separate explicit start."),
        FailureCategory.Export => new("The export could not be saved.", "Choose a new filename in a writable folder outside the retained evidence and check free disk space, then export again."),
        FailureCategory.ExportInsideEvidence => new("Choose a folder outside Saved attempts.",
            "GPUVerify left the original files unchanged. Choose a different local folder for the copy, then export again."),
        FailureCategory.Delete => new("The selected local attempt could not be deleted.", "Review the saved attempts and close any programs using those files before trying again."),
        FailureCategory.Platform => new("This computer does not meet the Windows platform requirement.", "Open GPUVerify on a Windows 11 x64 desktop. Windows Server is unsupported."),
        FailureCategory.ActiveTest => new("Another GPUVerify test may be active.", "Wait for that test to finish or stop it in its own window before starting a new attempt."),
        _ => new("The local operation could not finish.", "Check access to the selected local files and try the action again explicitly. Retained evidence was not automatically restarted.")
    };
}
