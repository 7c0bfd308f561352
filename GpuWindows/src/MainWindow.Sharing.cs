/*
 * Runs two window actions on a saved test attempt: sharing it privately, and reopening it to
 * inspect its evidence. Both read the selected attempt folder in current and the package in
 * packageDir, and both are blocked by the busy flag. Sharing verifies the package off the UI
 * thread, has the connected listing prepare an upload, shows a preview dialog, uploads only after
 * acceptance and turns the receipt into a seller sharing state. Its finally block clears the
 * sharing flag and refreshes buttons however the run ends. Opening an attempt validates
 * session.json, verifies the package, inspects each planned step's output and then rewrites that
 * attempt's row in the history list.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GpuWindows;

sealed partial class MainWindow : Form
{
    // Verifies the preserved evidence, shows the sharing preview and uploads only after the owner agrees.
    async Task SharePrivatelyAsync()
    {
        // Returns without changing state while another operation runs or when sharing is already
        // done or awaiting owner review, so a second upload cannot start on top of an uncertain
        // one.
        if(sharing||busy||viewing||exporting||discovering||terminationUnknown||!HasShareableContext||privateUploadSucceeded||(privateUpload?.RequiresOwnerReview??false))return;
        // Clears the previous recovery advice so it does not outlive a new attempt.
        preUploadRecovery=null;
        preUploadRecoveryAttempt=null;
        sharing=true;
        sellerSharingState=SellerSharingState.Preparing;
        // Each run gets its own token source, which the finally block disposes and sets to null.
        sharingCancellation=new CancellationTokenSource();
        UpdateButtons();
        try
        {
            try
            {
                var folder=Path.Combine(current,"standard");
                var connection=connectedListing;
                // A prepared upload from an earlier run is reused, so verification and preparation
                // happen once; after a declined preview the next run goes straight to the dialog.
                if(privateUpload is null)
                {
                    privateSharingStatus.Text="Checking the preserved evidence before the sharing preview. No upload has started.";
                    var verified=await Task.Run(()=>
                    {
                        // The listed failure types are rethrown as a UserActionException with the
                        // Evidence category; the token only stops the work if it has not started
                        // yet.
                        try{return Package.Verify(packageDir);}
                        catch(Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or Win32Exception)
                        {
                            throw new UserActionException(FailureCategory.Evidence);
                        }
                    },sharingCancellation.Token);
                    // The connection captured above is passed to the confirmation callback along
                    // with the verification result.
                    privateUpload=await connection.PreparePrivateUploadAsync(folder,BuildSharingDisclosure,token=>ConfirmSharingPackageAsync(connection,folder,verified,token),sharingCancellation.Token);
                    privateSharingOwnerUri=privateUpload.OwnerStatusUri;
                    privateSharingOwnerAttempt=current;
                }
                sharingCancellation.Token.ThrowIfCancellationRequested();
                // The listing may change during the awaits; the reference check ensures the
                // preview belongs to the connection that is still selected.
                if(!HasShareableContext||!ReferenceEquals(connection,connectedListing))throw new PrivateUploadPreparationException(PrivateSharingFailure.ConnectionUnavailable);
                // Acknowledgement is reset before each display so an earlier acceptance does not
                // carry over.
                privateUpload.Preview.Acknowledge(false);
                using var dialog=new PrivateSharingDialog(privateUpload.Preview,Font);
                var choice=dialog.ShowDialog(this);
                sharingCancellation.Token.ThrowIfCancellationRequested();
                // Any result other than OK, including closing the dialog, counts as a decline, and
                // the prepared upload is kept.
                if(choice!=DialogResult.OK)
                {
                    sellerSharingState=SellerSharingState.Local;
                    preUploadRecovery=null;
                    preUploadRecoveryAttempt=null;
                    privateSharingStatus.Text="Kept on this computer. Nothing was uploaded.";
                    return;
                }
                privateUpload.Preview.Acknowledge(true);
                // Submission is still refused when the prepared upload reports it cannot submit
                // after acknowledgement.
                if(!privateUpload.CanSubmit)throw new PrivateUploadPreparationException(PrivateSharingFailure.ConnectionUnavailable);
                sellerSharingState=SellerSharingState.Uploading;
                privateSharingStatus.Text="Uploading this preserved attempt privately. Keep this window open; cancellation cannot recall data already received.";
                UpdateManagedSharingStatus();
                UpdateButtons();
                var receipt=await privateUpload.UploadAsync(sharingCancellation.Token);
                privateUploadSucceeded=receipt.Uploaded;
                // Uploaded maps to Received; not uploaded but needing owner review maps to
                // Uncertain; anything else maps back to Local.
                sellerSharingState=receipt.Uploaded?SellerSharingState.Received:privateUpload.RequiresOwnerReview?SellerSharingState.Uncertain:SellerSharingState.Local;
                privateSharingSentOrUncertain=receipt.Uploaded||privateUpload.RequiresOwnerReview;
                privateSharingStatus.Text=receipt.Uploaded?"Private upload received. Check AlraTix for processing status. No report was purchased and nothing was published.":"Upload was not confirmed. Check AlraTix before trying again; original files remain on this computer.";
            }
            catch(Exception exception) when (exception is OperationCanceledException or IOException or HttpRequestException or JsonException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or Win32Exception)
            {
                // The entry guard rejects runs that already succeeded, so this is true only if
                // this run's receipt set it before the failure.
                if(privateUploadSucceeded)
                {
                    sellerSharingState=SellerSharingState.Received;
                    preUploadRecovery=null;
                    preUploadRecoveryAttempt=null;
                    privateSharingStatus.Text="Private upload received. Check AlraTix for processing status; report issuance and listing display remain unconfirmed.";
                }
                else
                {
                    var ownerReview=privateUpload?.RequiresOwnerReview??false;
                    sellerSharingState=ownerReview?SellerSharingState.Uncertain:SellerSharingState.Local;
                    // The recovery text is tied to the current attempt so it is shown only for
                    // that attempt.
                    preUploadRecovery=PrivateSharingRecovery.Describe(exception,ownerReview);
                    preUploadRecoveryAttempt=current;
                    privateSharingStatus.Text=preUploadRecovery.Text;
                }
            }
        }
        finally
        {
            // The OR keeps an earlier true value and also records owner review after declines or
            // early failures.
            privateSharingSentOrUncertain|=privateUpload?.RequiresOwnerReview??false;
            sharing=false;
            sharingCancellation?.Dispose();
            sharingCancellation=null;
            // The window may have been closed during the awaits.
            if(!IsDisposed)
            {
                UpdateManagedSharingStatus();
                UpdateButtons();
                // Focus moves only when results are showing and this window already holds focus.
                if((showingResults?.Invoke()??false)&&ContainsFocus)
                {
                    var target=HasCurrentSharingStatusLink?ownerSharingStatusButton:shareResultsButton;
                    if(target?.CanFocus==true)target.Focus();
                }
            }
        }
    }

    // Opens the selected saved attempt and inspects its original evidence; nothing is restarted.
    async Task OpenSelectedAttemptAsync()
    {
        if(busy||current is null)return;
        // Per-attempt state is reset before reading, so a failure leaves nothing from the
        // previously opened attempt.
        currentReportAvailable=false;
        inspectedReports.Clear();
        reviewedAttemptOutcome=SellerAttemptOutcome.None;
        resultGpuName=resultListingTitle=attemptNotice=null;
        attemptIdentity.Text=(history.SelectedItem as AttemptHistory)?.Description??"Selected local attempt";
        report.Text=(fixture?"SYNTHETIC GPU Self-Test Report — unsigned illustrative fixture\r\n":"")+"Recovered local attempt. Opening saved evidence does not run a test.\r\n";
        reportSummary.Text="Inspecting this selected attempt. A result requires validated original evidence.";
        try
        {
            // The read passes a bound of 16384 to Contract.BoundedText.
            var record=Contract.ReadSession(Contract.BoundedText(Path.Combine(current,"session.json"),16384L));
            // The record must match the current schema version, and its Id must equal the folder
            // name; for a folder ending in "abc" the Id must be "abc". A mismatch throws into the
            // catch below.
            if(record.SchemaVersion!=Contract.Version||record.Id!=Path.GetFileName(current))throw new IOException();
            resultGpuName=JsonSerializer.Deserialize<Adapter>(record.AdapterBinding,Contract.Json)?.Name;
            await Task.Run(()=>Package.Verify(packageDir));
            foreach(var step in Plans.Build(record.Plan,record.Device,current))
            {
                var output=step.Output;
                // Contract.StandardProfile may turn "standard_v1" into another profile, which is
                // why the check below accepts both standard versions.
                var profile=step.Profile=="standard_v1"?Contract.StandardProfile(record):step.Profile;
                var presentation=ReportPresentation.FromProjection(await Inspect(output,record.WorkerHash,record.Device,profile));
                inspectedReports.Add(presentation);
                report.Text+=presentation.Details;
                if(profile is "standard_v1" or "standard_v2")RecoverOriginalSessionStatus(output,record);
            }
            // The plan is built again here only to count its steps.
            SetReportSummary("Recovered attempt — nothing restarted.",Plans.Build(record.Plan,record.Device,current).Length,true,false);
        }
        catch(Exception exception)
        {
            // Every exception is caught, so any validation or inspection failure ends as an
            // incomplete report with a step count of zero.
            attemptNotice=UserFeedback.Describe(exception,FailureCategory.Evidence).Text;
            report.Text+="INCOMPLETE — interrupted, missing or corrupt original evidence. Retained partial files can be exported privately. No automatic restart.";
            SetReportSummary(attemptNotice,0,false,false);
        }
        currentReportAvailable=report.Text.Length>0;
        if(history.SelectedItem is AttemptHistory selected)
        {
            var index=history.SelectedIndex;
            // The outcome is None from the reset above unless the inspection steps changed it;
            // None maps to "Result unavailable".
            var outcome=reviewedAttemptOutcome switch
            {
                SellerAttemptOutcome.ChecksCompleted=>"Checks completed",
                SellerAttemptOutcome.Mismatch=>"Checked output mismatch",
                SellerAttemptOutcome.Incomplete=>"Incomplete checks",
                _=>"Result unavailable"
            };
            // The with expression makes a copy, and replacing the list item can clear the
            // selection, so the index is set again.
            var updated=selected with{Outcome=outcome};
            history.Items[index]=updated;
            history.SelectedIndex=index;
            ResizeHistoryRows();
            attemptIdentity.Text=updated.Description;
        }
    }
}
