/*
 * Tests private sharing of a saved Standard attempt, the recovery wording for sharing failures,
 * and how the seller workflow is presented. UploadRig writes a complete attempt folder: a pairing,
 * standard.json, report-binding.json, the other logical files and a SHA256SUMS manifest. It also
 * builds a connected listing from the same pairing. The failure tests change one of those pieces
 * before calling PreparePrivateUploadAsync and check which failure category results. StubHandler
 * records each HTTP request and answers with a fixed reply, so upload tests can count the posts
 * and inspect their bodies. The remaining tests call the static SellerWorkflow,
 * PrivateSharingRecovery and SharingRecoverySummary helpers with fixed inputs.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GpuWindows;
using Xunit;

namespace GpuWindows.Tests;

public sealed class SharingTests
{
    // A saved session-bound Standard attempt folder with its pairing, ready for private sharing.
    sealed class UploadRig : IDisposable
    {
        /// <summary>
        /// Each rig owns a fresh temporary folder, which Dispose removes.
        /// </summary>
        internal readonly string Dir = StdFixture.TempDir();
        /// <summary>
        /// A random session id in hyphenated D form; it appears in the pairing, the report binding,
        /// the receipt and the expected upload URL.
        /// </summary>
        internal readonly string Id = Guid.NewGuid().ToString("D");
        internal readonly JsonObject Pairing, Standard, ReportBinding;
        internal readonly StandardSessionBinding Binding;
        /// <summary>
        /// The text the default inspect callback returns; fault cases replace it with invalid JSON
        /// or a projection for another session.
        /// </summary>
        internal string Projection;

        internal UploadRig()
        {
            // The binding, the run record and the projection all derive from this one pairing, so
            // in the unmodified rig the evidence agrees with the listing.
            Pairing = StdFixture.Pairing(Id, new string('b', 64));
            Binding = StandardSessionBinding.FromPairing(StdFixture.Element(Pairing));
            Standard = StdFixture.Run(Binding);
            // The worker and definition hashes are set to the fixture's values and software
            // screening is off, which is the state a valid upload needs; fault cases flip these
            // one at a time.
            Standard["executableSha256"] = StdFixture.Worker;
            Standard["definitionSha256"] = StdFixture.Definition;
            Standard["screening"] = new JsonObject { ["softwareFixture"] = false };
            var now = DateTimeOffset.UtcNow;
            // Device index 1 matches the index given to the listing and to MarkAttemptStarted, and
            // the start and completion times both lie in the past.
            ReportBinding = new JsonObject
            {
                ["schemaVersion"] = "report-binding-v1", ["sessionId"] = Id, ["executableSha256"] = StdFixture.Worker,
                ["definitionSha256"] = StdFixture.Definition, ["deviceIndex"] = 1,
                ["startedAt"] = now.AddMinutes(-20).ToString("o"), ["completedAt"] = now.AddMinutes(-5).ToString("o"),
                ["device"] = new JsonObject { ["vendor"] = "NVIDIA", ["model"] = "Test GPU", ["os"] = "windows", ["driver"] = "NVIDIA 551.86", ["memoryMb"] = 8192 },
            };
            Projection = StdFixture.Projection(Binding).ToJsonString();
            // Writes every logical file except the two that Save generates. The events file gets
            // two JSON lines so the upload test can compare the decompressed events with this
            // exact text.
            foreach (var name in PrivateSharingPreview.LogicalFiles.Where(n => n is not ("SHA256SUMS" or "standard.json")))
                File.WriteAllText(Path(name), name == "screening.events.jsonl" ? "{\"event\":\"start\"}\n{\"event\":\"end\"}\n" : "// " + name + "\n");
            // Save runs last so that the manifest hashes the final content of every other file.
            Save();
        }

        internal string Path(string name) => System.IO.Path.Combine(Dir, name);

        internal void Save()
        {
            File.WriteAllText(Path("standard.json"), Standard.ToJsonString());
            File.WriteAllText(Path("report-binding.json"), ReportBinding.ToJsonString());
            // Each manifest line is a hash, two spaces, the file name and a newline, for every
            // logical file but the manifest itself. Any later edit to a saved file must be
            // followed by Save to keep the manifest consistent.
            File.WriteAllText(Path("SHA256SUMS"), string.Concat(PrivateSharingPreview.LogicalFiles.Where(n => n != "SHA256SUMS")
                .Select(n => Contract.Hash(Path(n)) + "  " + n + "\n")));
        }

        internal ConnectedListing Listing(bool started = true)
        {
            // The import result expires an hour from now, so the listing stays valid while a test
            // prepares an upload.
            var listing = new ConnectedListing("Test GPU listing", Encoding.UTF8.GetBytes(Pairing.ToJsonString()),
                new PairingImportResult(DateTimeOffset.UtcNow.AddHours(1), "standard-run-v5", "standard-run-v5-to-diagnostic-v1.0", 1, "standard_v2"),
                Binding, 1);
            // started: false leaves the attempt unmarked, which preparation reports as
            // ConnectionUnavailable.
            if (started) listing.MarkAttemptStarted(1, StdFixture.Gpu.Binding);
            return listing;
        }

        /// <summary>
        /// Without an inspect callback, preparation receives the rig's current Projection as the
        /// inspection result.
        /// </summary>
        internal Task<PrivateUploadAttempt> Prepare(ConnectedListing listing, Func<CancellationToken, Task<string>>? inspect = null) =>
            listing.PreparePrivateUploadAsync(Dir, new SharingDisclosure("disclosure-v1", "Kept 30 days, then deleted.", true),
                inspect ?? (_ => Task.FromResult(Projection)), CancellationToken.None);

        /// <summary>
        /// An IOException during cleanup is swallowed so it does not replace the test's own result.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }

    sealed class StubHandler(HttpStatusCode status, string reply) : HttpMessageHandler
    {
        /// <summary>
        /// One entry per request: method, URI, authorization header, content media type and body
        /// bytes.
        /// </summary>
        internal readonly List<(HttpMethod Method, Uri Uri, string? Auth, string? Type, byte[] Body)> Sent = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add((request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(),
                request.Content?.Headers.ContentType?.MediaType, await request.Content!.ReadAsByteArrayAsync()));
            // Every request gets the same status and reply text whatever it contains, so a test
            // controls exactly what the upload sees.
            return new HttpResponseMessage(status) { Content = new StringContent(reply) };
        }
    }

    /// <summary>
    /// Builds a received-state receipt for the given session id; passing another id yields a reply
    /// that does not confirm this session.
    /// </summary>
    static string Receipt(string id) => "{\"schemaVersion\":\"report-upload-receipt-v1\",\"sessionId\":\"" + id + "\",\"state\":\"received\"}";

    // ---- Private upload preparation and upload ----

    [Fact]
    public async Task PreparePrivateUploadAsync_builds_preview_of_the_saved_files()
    {
        using var rig = new UploadRig();
        using var listing = rig.Listing();
        using var attempt = await rig.Prepare(listing);
        // Recomputes each logical file's size and hash from disk; the preview must match every one
        // of them.
        var files = PrivateSharingPreview.LogicalFiles.Select(n => new SharingEvidenceFile(n, new FileInfo(rig.Path(n)).Length, Contract.Hash(rig.Path(n))));
        Assert.True(attempt.Preview.MatchesEvidence(files));
    }

    [Theory]
    [InlineData("not-started", PrivateSharingFailure.ConnectionUnavailable)]
    [InlineData("missing-file", PrivateSharingFailure.MissingFiles)]
    [InlineData("changed", PrivateSharingFailure.SavedEvidence)]
    [InlineData("not-json", PrivateSharingFailure.InvalidEvidence)]
    [InlineData("other-session", PrivateSharingFailure.SavedEvidence)]
    [InlineData("other-device", PrivateSharingFailure.SavedEvidence)]
    [InlineData("software", PrivateSharingFailure.SavedEvidence)]
    [InlineData("memory", PrivateSharingFailure.SavedEvidence)]
    [InlineData("manifest", PrivateSharingFailure.SavedEvidence)]
    public async Task PreparePrivateUploadAsync_stops_on_invalid_or_changed_evidence(string fault, PrivateSharingFailure expected)
    {
        using var rig = new UploadRig();
        Func<CancellationToken, Task<string>>? inspect = null;
        // Each case damages one thing. Cases that edit standard.json or report-binding.json call
        // Save again so the manifest still matches, and only the content check can fail.
        switch (fault)
        {
            // Deleting a listed file leaves the manifest naming a file that is not there.
            case "missing-file": File.Delete(rig.Path("sustained.wgsl")); break;
            case "changed":
                // The definition is edited from inside the inspect callback, so the change happens
                // while preparation is under way; it must still be caught as SavedEvidence.
                inspect = _ => { File.AppendAllText(rig.Path("definition.json"), " "); return Task.FromResult(rig.Projection); };
                break;
            case "not-json": rig.Projection = "not json"; break;
            // A projection built for a different session binding, which must not be accepted for
            // this session.
            case "other-session": rig.Projection = StdFixture.Projection(StdFixture.Session('e')).ToJsonString(); break;
            // Each of these edits changes one recorded value: the device index from 1 to 2, the
            // software-fixture flag, or the memory from 8192 to 4096.
            case "other-device": rig.ReportBinding["deviceIndex"] = 2; rig.Save(); break;
            case "software": rig.Standard["screening"] = new JsonObject { ["softwareFixture"] = true }; rig.Save(); break;
            case "memory": rig.ReportBinding["device"]!["memoryMb"] = 4096; rig.Save(); break;
            case "manifest":
                // Dropping the first manifest line removes one file's hash while the file itself
                // stays.
                File.WriteAllLines(rig.Path("SHA256SUMS"), File.ReadAllLines(rig.Path("SHA256SUMS")).Skip(1));
                break;
        }
        // Only the not-started case skips MarkAttemptStarted.
        using var listing = rig.Listing(started: fault != "not-started");
        var error = await Assert.ThrowsAsync<PrivateUploadPreparationException>(() => rig.Prepare(listing, inspect));
        Assert.Equal(expected, error.Failure);
    }

    [Fact]
    public async Task Upload_posts_once_to_session_evidence_url_with_bearer_token()
    {
        using var rig = new UploadRig();
        using var listing = rig.Listing();
        using var attempt = await rig.Prepare(listing);
        // Consent is given before uploading; without it the upload throws, as the next test shows.
        attempt.Preview.Acknowledge(true);
        var handler = new StubHandler(HttpStatusCode.OK, Receipt(rig.Id));

        var receipt = await attempt.UploadWithHandlerAsync(handler, CancellationToken.None);

        Assert.True(receipt.Uploaded);
        var sent = Assert.Single(handler.Sent);
        Assert.Equal(HttpMethod.Post, sent.Method);
        Assert.Equal("https://alratix.com/api/v1/certification/sessions/" + rig.Id + "/evidence", sent.Uri.AbsoluteUri);
        Assert.Equal("Bearer upload-token-7f3", sent.Auth);
        Assert.Equal("application/json", sent.Type);
        using var body = JsonDocument.Parse(sent.Body);
        var root = body.RootElement;
        Assert.Equal(rig.Id, root.GetProperty("sessionId").GetString());
        // The files object must hold eight named entries.
        Assert.Equal(8, root.GetProperty("files").EnumerateObject().Count());
        var events = root.GetProperty("compressedEvents");
        // The events travel gzip-compressed and base64-encoded under compressedEvents.data;
        // decoding them must give back the events file's exact text.
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(events.GetProperty("data").GetString()!)), CompressionMode.Decompress);
        Assert.Equal(File.ReadAllText(rig.Path("screening.events.jsonl")), new StreamReader(gzip).ReadToEnd());
        // A prepared attempt is sent at most once.
        await Assert.ThrowsAsync<InvalidOperationException>(() => attempt.UploadWithHandlerAsync(handler, CancellationToken.None));
        Assert.Single(handler.Sent);
    }

    [Fact]
    public async Task Upload_sends_nothing_without_consent_or_after_evidence_changed()
    {
        using var rig = new UploadRig();
        using var listing = rig.Listing();
        using var attempt = await rig.Prepare(listing);
        var handler = new StubHandler(HttpStatusCode.OK, Receipt(rig.Id));
        // Before Acknowledge(true), the upload throws InvalidOperationException and sends nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => attempt.UploadWithHandlerAsync(handler, CancellationToken.None));

        attempt.Preview.Acknowledge(true);
        // A file edited after consent makes the upload fail with IOException before any request is
        // sent; since nothing went out, the attempt needs no owner review.
        File.AppendAllText(rig.Path("compute.wgsl"), "// edited\n");
        await Assert.ThrowsAsync<IOException>(() => attempt.UploadWithHandlerAsync(handler, CancellationToken.None));
        Assert.Empty(handler.Sent);
        Assert.False(attempt.RequiresOwnerReview);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, true)]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    public async Task Upload_unconfirmed_reply_requires_owner_review(HttpStatusCode status, bool otherSession)
    {
        using var rig = new UploadRig();
        using var listing = rig.Listing();
        using var attempt = await rig.Prepare(listing);
        attempt.Preview.Acknowledge(true);
        // Two replies that leave the outcome unconfirmed: a 200 receipt naming another session, or
        // a 500 naming the right one. Both throw after exactly one request and flag the attempt
        // for owner review.
        var handler = new StubHandler(status, Receipt(otherSession ? Guid.NewGuid().ToString("D") : rig.Id));
        await Assert.ThrowsAsync<PrivateUploadException>(() => attempt.UploadWithHandlerAsync(handler, CancellationToken.None));
        Assert.True(attempt.RequiresOwnerReview);
        Assert.Single(handler.Sent);
    }

    // ---- Sharing recovery wording ----

    [Fact]
    public void Classify_maps_exception_families_in_order()
    {
        // Specific exception types must be classified before their base types. For example,
        // FileNotFoundException is an IOException yet maps to MissingFiles, while a plain
        // IOException falls back to SavedEvidence.
        static void Is(PrivateSharingFailure expected, Exception error) => Assert.Equal(expected, PrivateSharingRecovery.Classify(error));
        Is(PrivateSharingFailure.ConnectionUnavailable, new PrivateUploadPreparationException(PrivateSharingFailure.ConnectionUnavailable));
        // UserActionException maps by its category: Package stays Package and Export becomes
        // SavedEvidence.
        Is(PrivateSharingFailure.Package, new UserActionException(FailureCategory.Package));
        Is(PrivateSharingFailure.SavedEvidence, new UserActionException(FailureCategory.Export));
        Is(PrivateSharingFailure.Permissions, new UnauthorizedAccessException());
        // An IOException carrying this HResult is classified as Disk instead of the generic
        // SavedEvidence.
        Is(PrivateSharingFailure.Disk, new IOException("full", unchecked((int)0x80070070)));
        Is(PrivateSharingFailure.MissingFiles, new FileNotFoundException());
        Is(PrivateSharingFailure.InvalidEvidence, new JsonException());
        Is(PrivateSharingFailure.Network, new HttpRequestException());
        Is(PrivateSharingFailure.SavedEvidence, new IOException());
    }

    [Fact]
    public void Describe_prefers_owner_review_then_cancellation()
    {
        // With the owner-review flag set, even a cancellation is worded as an unconfirmed upload.
        // Without the flag, TaskCanceledException (a subclass of OperationCanceledException) reads
        // as cancelled before upload.
        Assert.Equal("The upload outcome is unconfirmed.", PrivateSharingRecovery.Describe(new OperationCanceledException(), true).Problem);
        Assert.Equal("Private sharing was cancelled before upload.", PrivateSharingRecovery.Describe(new TaskCanceledException(), false).Problem);
    }

    [Fact]
    public void FromRecovery_round_trips_every_category()
    {
        // Categories that have their own recovery wording; every other category reads back as
        // SavedEvidence.
        var worded = new[] { PrivateSharingFailure.Package, PrivateSharingFailure.Permissions, PrivateSharingFailure.Disk, PrivateSharingFailure.MissingFiles,
            PrivateSharingFailure.InvalidEvidence, PrivateSharingFailure.ConnectionUnavailable, PrivateSharingFailure.Network };
        // Every enum value is described with the review flag off and read back; none may set the
        // review or cancellation flags.
        foreach (PrivateSharingFailure category in Enum.GetValues(typeof(PrivateSharingFailure)))
        {
            var recovery = PrivateSharingRecovery.Describe(new PrivateUploadPreparationException(category), false);
            var summary = SharingRecoverySummary.FromRecovery(recovery);
            // Categories without their own wording share the generic one and read back as SavedEvidence.
            Assert.Equal(worded.Contains(category) ? category : PrivateSharingFailure.SavedEvidence, summary.Category);
            Assert.Equal(recovery, summary.Recovery);
            Assert.False(summary.RequiresWebsiteReview || summary.WasCancelledBeforeUpload);
        }
    }

    [Fact]
    public void FromRecovery_recognises_review_and_cancellation_and_treats_unknown_as_review()
    {
        var review = SharingRecoverySummary.FromRecovery(PrivateSharingRecovery.Describe(new IOException(), true));
        // Any exception described with the review flag set reads back under the check-the-website
        // heading.
        Assert.Equal(("Check the website first", "The upload outcome is unconfirmed."), (review.Heading, review.UploadState));
        var cancelled = SharingRecoverySummary.FromRecovery(PrivateSharingRecovery.Describe(new OperationCanceledException(), false));
        Assert.Equal((true, false, "Private sharing cancelled"), (cancelled.WasCancelledBeforeUpload, cancelled.RequiresWebsiteReview, cancelled.Heading));
        // Wording the summary does not recognise is treated as needing website review.
        Assert.True(SharingRecoverySummary.FromRecovery(new UserRecovery("Something else.", "Try later.")).RequiresWebsiteReview);
    }

    // ---- Seller workflow presentation ----

    [Fact]
    public void PresentLocal_connected_idle_offers_start()
    {
        // When connected and idle, the first stage is already complete, stage 1 is current, and no
        // upload status shows before any sharing.
        var local = SellerWorkflow.PresentLocal(new SellerLocalContext(Connected: true));
        Assert.Equal(("Ready to prepare verification", "Start verification", 1), (local.Headline, local.PrimaryAction, local.CurrentStage));
        Assert.Equal(SellerStageStatus.Completed, local.Stages[0].Status);
        Assert.Null(local.UploadStatus);
    }

    [Fact]
    public void PresentLocal_running_counts_only_for_the_same_attempt_connection()
    {
        // A run only counts when it belongs to the same attempt connection; with
        // SameAttemptConnection left false, the primary action stays Start verification.
        var running = SellerWorkflow.PresentLocal(new SellerLocalContext(true, true, SameAttemptConnection: true));
        Assert.Equal(("Verification is running", "Cancel test", 1), (running.Headline, running.PrimaryAction, running.CurrentStage));
        Assert.Equal(SellerStageStatus.Current, running.Stages[1].Status);
        Assert.Equal("Start verification", SellerWorkflow.PresentLocal(new SellerLocalContext(true, true)).PrimaryAction);
    }

    [Fact]
    public void PresentLocal_historical_attempt_drops_active_sharing_but_keeps_received()
    {
        // For a historical attempt, an in-progress Uploading state is hidden and stage 2 stays
        // current, while a Received state is still shown and advances to stage 3.
        var uploading = SellerWorkflow.PresentLocal(new SellerLocalContext(true, false, SellerAttemptOutcome.ChecksCompleted, SellerSharingState.Uploading, true, true));
        Assert.Null(uploading.UploadStatus);
        Assert.Equal(("Review saved evidence", 2), (uploading.PrimaryAction, uploading.CurrentStage));
        var received = SellerWorkflow.PresentLocal(new SellerLocalContext(false, false, SellerAttemptOutcome.ChecksCompleted, SellerSharingState.Received, false, true));
        Assert.Equal(("Checks completed", "Upload status: received — check the website", 3), (received.Headline, received.UploadStatus, received.CurrentStage));
    }

    [Fact]
    public void PresentLocal_mismatch_prefixes_issue_and_keeps_verification_headline()
    {
        // A mismatch keeps a verification headline and makes the next step open with the mismatch
        // review, ahead of the sharing hint.
        var local = SellerWorkflow.PresentLocal(new SellerLocalContext(true, false, SellerAttemptOutcome.Mismatch, SellerSharingState.Local, true));
        Assert.Equal(("A checked output did not match", "Saved on this computer. Nothing was uploaded.", "Review test details"),
            (local.Headline, local.Detail, local.PrimaryAction));
        Assert.Equal("Review the mismatch details. No passing conclusion is established. Review the preview to share privately.", local.NextStep);
    }

    [Fact]
    public void PresentRecovery_describes_local_failure_with_outcome_summary()
    {
        var network = PrivateSharingRecovery.Describe(new HttpRequestException(), false);
        // For a still-local attempt, recovery shows the problem and remedy from the recovery text
        // plus a one-line outcome summary, and needs no website review.
        var shown = SellerWorkflow.PresentRecovery(new SellerLocalContext(true, false, SellerAttemptOutcome.ChecksCompleted, SellerSharingState.Local, true), network);
        Assert.Equal(("Sharing needs attention", network.Problem, network.Remedy, "Review saved attempt details", false),
            (shown.Headline, shown.Detail, shown.NextStep, shown.PrimaryAction, shown.UploadNeedsReview));
        Assert.Equal("Checks completed; saved locally.", shown.LocalOutcomeSummary);
    }

    [Fact]
    public void PresentRecovery_keeps_review_wording_for_unconfirmed_upload_and_leaves_received_alone()
    {
        var network = PrivateSharingRecovery.Describe(new HttpRequestException(), false);
        // When sharing is Uncertain, the review wording replaces the network problem text. When it
        // is Received, the recovery is ignored and no local summary is shown.
        var uncertain = SellerWorkflow.PresentRecovery(new SellerLocalContext(true, false, SellerAttemptOutcome.ChecksCompleted, SellerSharingState.Uncertain, true), network);
        Assert.Equal(("Upload outcome is unconfirmed", "The upload outcome is unconfirmed.", "Check private result on AlraTix", true),
            (uncertain.Headline, uncertain.Detail, uncertain.PrimaryAction, uncertain.UploadNeedsReview));
        var received = SellerWorkflow.PresentRecovery(new SellerLocalContext(true, false, SellerAttemptOutcome.ChecksCompleted, SellerSharingState.Received, true), network);
        Assert.Equal(("Checks completed", null), (received.Headline, received.LocalOutcomeSummary));
    }

    /// <summary>
    /// Fixed random ids shared by the theory rows, so a binding built from them matches the server
    /// record.
    /// </summary>
    static readonly Guid S = Guid.NewGuid(), L = Guid.NewGuid(), R = Guid.NewGuid(), C = Guid.NewGuid();

    /// <summary>
    /// Rows run from the furthest phase down. Issued, funded and linked gives Published. Issued but
    /// unfunded gives IssuancePending only while the signature is pending. A rejected result falls
    /// back to Connected despite a local run, and an expired session gives NotConnected.
    /// </summary>
    [Theory]
    [InlineData("submitted", "accepted", "issued", true, true, SellerLocalActivity.None, SellerWorkflowPhase.Published)]
    [InlineData("submitted", "accepted", "issued", true, false, SellerLocalActivity.None, SellerWorkflowPhase.IssuedAwaitingListing)]
    [InlineData("submitted", "accepted", "issued", false, true, SellerLocalActivity.None, SellerWorkflowPhase.ReportUnavailable)]
    [InlineData("submitted", "accepted", "pending_signature", true, false, SellerLocalActivity.None, SellerWorkflowPhase.IssuancePending)]
    [InlineData("submitted", "accepted", null, false, false, SellerLocalActivity.None, SellerWorkflowPhase.ServerAccepted)]
    [InlineData("submitted", "rejected", null, false, false, SellerLocalActivity.Running, SellerWorkflowPhase.Connected)]
    [InlineData("created", null, null, false, false, SellerLocalActivity.Running, SellerWorkflowPhase.Running)]
    [InlineData("created", null, null, false, false, SellerLocalActivity.UploadPending, SellerWorkflowPhase.UploadPending)]
    [InlineData("expired", null, null, false, false, SellerLocalActivity.None, SellerWorkflowPhase.NotConnected)]
    public void Evaluate_follows_server_readback(string session, string? result, string? certificate, bool funded, bool linked,
        SellerLocalActivity activity, SellerWorkflowPhase expected)
    {
        // linked decides whether the listing's certificate id equals the issued certificate C or
        // is a fresh id; funded is passed last.
        var server = new SellerAuthoritativeWorkflow(S, L, session, R, result, certificate is null ? null : C, certificate,
            linked ? C : Guid.NewGuid(), "issued", funded);
        Assert.Equal(expected, SellerWorkflow.Evaluate(new SellerWorkflowBinding(S, L, R), server, activity).Phase);
    }

    [Fact]
    public void Evaluate_requires_matching_session_and_expected_result()
    {
        var published = new SellerAuthoritativeWorkflow(S, L, "submitted", R, "accepted", C, "issued", C, "issued", true);
        // A binding for another session gives NotConnected, while the right session with another
        // expected result id only reaches Connected.
        Assert.Equal(SellerWorkflowPhase.NotConnected, SellerWorkflow.Evaluate(new SellerWorkflowBinding(Guid.NewGuid(), L, R), published).Phase);
        Assert.Equal(SellerWorkflowPhase.Connected, SellerWorkflow.Evaluate(new SellerWorkflowBinding(S, L, Guid.NewGuid()), published).Phase);
    }

    /// <summary>
    /// Only the outcome text matters here; every other field is empty.
    /// </summary>
    static ReportPresentation Item(string outcome) => new(outcome, "", "", "", "", "", "");

    [Fact]
    public void SummarizeAttempt_reports_completed_checks()
    {
        var done = Item("Defined checks completed");
        Assert.Equal(SellerAttemptOutcome.ChecksCompleted, SellerWorkflow.SummarizeAttempt(new[] { done, done }, 2, true));
    }

    [Fact]
    public void SummarizeAttempt_mismatch_wins_and_completion_needs_every_planned_check()
    {
        var done = Item("Defined checks completed");
        // Defaults are two planned checks, a finalized run and no mismatch flag.
        static void Is(SellerAttemptOutcome expected, ReportPresentation[] items, int planned = 2, bool finalized = true, bool mismatch = false) =>
            Assert.Equal(expected, SellerWorkflow.SummarizeAttempt(items, planned, finalized, mismatch));
        // Mismatch wins even with no items. Otherwise zero items gives Unavailable. Completion
        // needs as many completed items as planned (2 of 2), a finalized run and no incomplete
        // item, so one item, an unfinalized run or an incomplete item each give Incomplete.
        Is(SellerAttemptOutcome.Mismatch, [], 0, mismatch: true);
        Is(SellerAttemptOutcome.Mismatch, [done, Item("A checked output mismatch was detected")]);
        Is(SellerAttemptOutcome.Unavailable, []);
        Is(SellerAttemptOutcome.Incomplete, [done]);
        Is(SellerAttemptOutcome.Incomplete, [done, done], finalized: false);
        Is(SellerAttemptOutcome.Incomplete, [done, Item("Test evidence is incomplete")]);
    }

    [Fact]
    public void ReportsUri_builds_dashboard_for_allowed_origin()
    {
        // The dashboard path is appended to an exact https origin.
        Assert.Equal("https://alratix.example/dashboard/reports", SellerWorkflow.ReportsUri("https://alratix.example")!.AbsoluteUri);
    }

    [Fact]
    public void ReportsUri_refuses_non_exact_origins()
    {
        // Each entry breaks exactness in one way: scheme, host, explicit port, a path, trailing
        // space, user info, or empty input.
        foreach (var origin in new[] { "http://alratix.example", "https://www.alratix.example", "https://alratix.example:8443",
                     "https://alratix.example/reports", "https://alratix.example ", "https://user@alratix.example", "" })
            Assert.Null(SellerWorkflow.ReportsUri(origin));
    }

    /// <summary>
    /// Minimal report binding JSON; the worker and device defaults equal the values the tests pass
    /// as expected.
    /// </summary>
    static string BindingJson(string id, string worker = "w", int device = 1) =>
        new JsonObject { ["schemaVersion"] = "report-binding-v1", ["sessionId"] = id, ["executableSha256"] = worker, ["deviceIndex"] = device }.ToJsonString();

    [Fact]
    public void OriginalSessionStatusUri_links_matching_binding()
    {
        var id = Guid.NewGuid().ToString("D");
        // A binding whose session, worker and device all match, on the expected origin, links to
        // that session's certification page.
        Assert.Equal("https://alratix.com/dashboard/certification/" + id,
            SellerWorkflow.OriginalSessionStatusUri(BindingJson(id), "w", 1, "https://alratix.com")!.AbsoluteUri);
    }

    [Fact]
    public void OriginalSessionStatusUri_is_null_for_other_origin_worker_device_or_bad_binding()
    {
        var id = Guid.NewGuid().ToString("D");
        // Each call changes one input from the matching case, so only that input explains the null
        // result.
        static void None(string json, string origin = "https://alratix.com") => Assert.Null(SellerWorkflow.OriginalSessionStatusUri(json, "w", 1, origin));
        None(BindingJson(id), "https://alratix.example");
        None(BindingJson(id, worker: "x"));
        None(BindingJson(id, device: 2));
        None(BindingJson(Guid.Empty.ToString("D")));
        None("{\"schemaVersion\":");
    }
}
