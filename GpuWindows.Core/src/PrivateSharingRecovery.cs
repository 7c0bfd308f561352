/*
 * Turns a failure from private sharing into a category and a pair of user-facing messages.
 * Classify maps exception types onto PrivateSharingFailure values. Describe picks the text: an
 * unconfirmed upload that needs owner review overrides everything, cancellation comes next, and
 * every other error goes through Classify. In each pair, the first string says what happened and
 * the second says what the user should do.
 */
using System.Text.Json;
namespace GpuWindows;
public static class PrivateSharingRecovery
{
 /// <summary>
 /// Arms are tried in order, so a preparation exception keeps the failure it already carries. The
 /// IOException arm reads the low 16 bits of HResult and counts only 39 or 112 as Disk; a
 /// FileNotFoundException with another code falls through to MissingFiles. Anything unmatched
 /// becomes SavedEvidence.
 /// </summary>
 public static PrivateSharingFailure Classify(Exception error)=>error switch{PrivateUploadPreparationException p=>p.Failure,UserActionException{Category:FailureCategory.Package}=>PrivateSharingFailure.Package,UnauthorizedAccessException=>PrivateSharingFailure.Permissions,IOException io when (io.HResult & 0xffff) is 39 or 112=>PrivateSharingFailure.Disk,FileNotFoundException or DirectoryNotFoundException=>PrivateSharingFailure.MissingFiles,JsonException or FormatException or InvalidDataException=>PrivateSharingFailure.InvalidEvidence,HttpRequestException=>PrivateSharingFailure.Network,_=>PrivateSharingFailure.SavedEvidence};
 /// <summary>
 /// ConnectionUnavailable can only come from a preparation exception, because Classify maps no
 /// exception type to it.
 /// </summary>
 public static UserRecovery Describe(Exception error,bool requiresOwnerReview)=>requiresOwnerReview?new("The upload outcome is unconfirmed.","Check this attempt on AlraTix before another submission; keep the originals and do not rerun the GPU test."):error is OperationCanceledException?new("Private sharing was cancelled before upload.","Review the sharing preview when you are ready; originals remain on this computer."):Classify(error) switch{PrivateSharingFailure.Package=>new("The app package could not be validated. No upload started.","Restore the complete matching reviewed app package, then review this saved attempt again."),PrivateSharingFailure.Permissions=>new("The saved evidence could not be accessed. No upload started.","Ask your Windows administrator to review access to the retained files without changing their contents."),PrivateSharingFailure.Disk=>new("Local storage is out of space. No upload started.","Free space on the local drive while keeping the original evidence, then review sharing again."),PrivateSharingFailure.MissingFiles=>new("A required saved evidence file is missing. No upload started.","Review the saved attempt details and keep the remaining originals for support."),PrivateSharingFailure.InvalidEvidence=>new("The saved evidence could not be validated. No upload started.","Review the saved attempt details and keep the originals for support."),PrivateSharingFailure.ConnectionUnavailable=>new("This attempt's listing connection is unavailable or expired. No upload started.","Keep the originals and review this attempt's existing session on AlraTix."),PrivateSharingFailure.Network=>new("The network check failed before upload.","Check your internet connection, then review the sharing preview again."),_=>new("This saved attempt could not be prepared for sharing. No upload started.","Review the saved attempt details and keep the originals for support.")};
}
