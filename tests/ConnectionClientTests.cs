/*
 * Exercises the buyer and seller browser-connection clients against a scripted HTTP handler
 * instead of a network. Each test queues canned JSON replies, then drives begin, poll, submit or
 * cancel. It checks the exact URI and body the client sent. It also checks whether a reply that
 * disagrees with the request is refused, either with an IOException or with a connection exception
 * carrying a recovery hint. The reply builders produce answers consistent with the fixed ids
 * below, and Set alters one field per theory row. Seller fixtures such as Expect, Pairing, Session
 * and Nonce come from PairingAndLinkTests through the static import.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static GpuWindows.Tests.PairingAndLinkTests;

namespace GpuWindows.Tests;

public class ConnectionClientTests
{
    /// <summary>Records each request (URI and JSON body) and answers with the queued replies in order.</summary>
    internal sealed class ScriptedHandler : HttpMessageHandler
    {
        /// <summary>
        /// Queue.Dequeue throws when the queue is empty, so a client that sends more requests than
        /// the test queued fails the test.
        /// </summary>
        readonly Queue<(HttpStatusCode Status, string Body)> replies = new();
        public List<(string Uri, JsonObject Body)> Requests { get; } = new();
        public ScriptedHandler Reply(string body, HttpStatusCode status = HttpStatusCode.OK) { replies.Enqueue((status, body)); return this; }
        public ScriptedHandler Reply(JsonNode body) => Reply(body.ToJsonString());

        /// <summary>
        /// Every request must be a POST marked no-store with a JSON object body; any other request
        /// fails inside the client call under test.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Assert.Equal(HttpMethod.Post, request.Method);
            Assert.True(request.Headers.CacheControl?.NoStore);
            Requests.Add((request.RequestUri!.AbsoluteUri, JsonNode.Parse(await request.Content!.ReadAsStringAsync())!.AsObject()));
            var (status, body) = replies.Dequeue();
            // Replies always carry a JSON content type, even for error statuses and non-JSON
            // bodies such as "not json".
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    const string Buyer = "https://alratix.com/api/v1/desktop-connections/buyer", SellerPrefix = "https://alratix.com/api/v1/desktop-connections/seller";
    /// <summary>
    /// Other is a third id that matches neither Id nor OrderText, used to plant a foreign id in a
    /// reply.
    /// </summary>
    const string Id = "5d0f3c2b-1a9e-4b8c-8d7e-6f5a4b3c2d1e", OrderText = "9b1deb4d-3b7d-4bad-9bdd-2b0d7b3dcb6d", Other = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
    static readonly Guid RequestId = Guid.Parse(Id), OrderId = Guid.Parse(OrderText), AttemptId = Guid.Parse("7e6d5c4b-3a29-4817-a6b5-c4d3e2f1a0b9");
    /// <summary>
    /// Both values are 64 lowercase characters; a grant whose challenge differs only in case is
    /// expected to be refused.
    /// </summary>
    static readonly string Challenge = new('e', 64), UploadToken = new('f', 64);

    static string Iso(DateTimeOffset time) => time.ToString("o");
    /// <summary>
    /// Computes the SHA-256 of the ASCII verifier as base64url: padding is trimmed and + and /
    /// become - and _, so the 32-byte hash yields 43 characters.
    /// </summary>
    static string ChallengeOf(string verifier) =>
        Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Builds a request directly, as if BeginAsync had already run, so poll and cancel tests start
    /// from a known id, device and expiry. The expiry is five minutes ahead unless given, and the
    /// 32 bytes are simply 1 to 32.
    /// </summary>
    static BrowserConnectionRequest Request(int device, Guid? preferred = null, string profile = "standard_v1", DateTimeOffset? expires = null) =>
        new(RequestId, new Uri("https://alratix.com/desktop/buyer-connect?request=" + Id), expires ?? DateTimeOffset.UtcNow.AddMinutes(5),
            Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(), device, preferred, profile);

    /// <summary>
    /// The page argument picks the approval page in the URL; the seller client is expected to
    /// refuse the buyer page.
    /// </summary>
    static JsonObject BeginReply(string page) => new()
    {
        ["id"] = Id, ["authorizationUrl"] = $"https://alratix.com/desktop/{page}?request={Id}",
        ["expiresAt"] = Iso(DateTimeOffset.UtcNow.AddMinutes(5)), ["pollAfterSeconds"] = 3,
    };

    /// <summary>
    /// A pending reply echoes the request's own expiry.
    /// </summary>
    static JsonObject Pending(BrowserConnectionRequest request) => new() { ["state"] = "pending", ["expiresAt"] = Iso(request.ExpiresAt), ["pollAfterSeconds"] = 3 };

    /// <summary>
    /// A grant that agrees with Request(device, OrderId) in every bound field: the connection id,
    /// the order id in both grant and order, the device, the worker hash, the client version and an
    /// upload URL under this connection.
    /// </summary>
    static JsonObject Connected(int device) => new()
    {
        ["state"] = "connected",
        ["grant"] = new JsonObject
        {
            ["schemaVersion"] = "buyer-gpu-upload-grant-v1", ["connectionId"] = Id, ["orderId"] = OrderText, ["attemptId"] = AttemptId.ToString("D"),
            ["challenge"] = Challenge, ["uploadToken"] = UploadToken, ["expiresAt"] = Iso(DateTimeOffset.UtcNow.AddMinutes(30)),
            ["expectedDeviceIndex"] = device, ["executableSha256"] = BuyerGpuIdentity.WorkerSha256, ["clientVersion"] = Contract.ClientVersion,
            ["uploadUrl"] = $"{Buyer}/{Id}/observations",
        },
        ["order"] = new JsonObject { ["id"] = OrderText, ["title"] = "RTX 4090 Founders Edition", ["gpuLabel"] = "NVIDIA GeForce RTX 4090", ["deliveredAt"] = Iso(DateTimeOffset.UtcNow.AddDays(-1)) },
    };

    /// <summary>
    /// Builds a grant for device 1 directly; the upload URI is a parameter so a test can aim it
    /// outside this connection's path.
    /// </summary>
    static ConnectedBuyerGpu Grant(string uploadUri = Buyer + "/" + Id + "/observations") =>
        new(RequestId, OrderId, AttemptId, "RTX 4090", "NVIDIA GeForce RTX 4090", Challenge, UploadToken, DateTimeOffset.UtcNow.AddMinutes(30), 1, new Uri(uploadUri));

    /// <summary>
    /// An observation as the worker would report it, carrying the grant's challenge; the device
    /// index lets a test disagree with the grant's device 1.
    /// </summary>
    static string Observation(int device) => new JsonObject
    {
        ["schemaVersion"] = BuyerGpuIdentity.Format, ["challenge"] = Challenge, ["capturedAt"] = Iso(DateTimeOffset.UtcNow), ["deviceIndex"] = device,
        ["identity"] = new JsonObject
        {
            ["schemaVersion"] = "gpu-identity-v1", ["trust"] = "unverified_client_reported", ["source"] = "nvml",
            ["reportedUuid"] = "GPU-12345678-abcd-ef01-2345-6789abcdef01", ["reportedSerial"] = null, ["vbiosVersion"] = "95.02.18.00.01",
        },
    }.ToJsonString();

    /// <summary>
    /// A comparison whose parts agree: an overall mismatch with one mismatching field,
    /// firmwareMayHaveChanged true, and the unavailable field naming the buyer side. The
    /// inconsistency theory below alters each of these parts.
    /// </summary>
    static JsonObject Comparison() => new()
    {
        ["id"] = AttemptId.ToString("D"), ["submittedAt"] = Iso(DateTimeOffset.UtcNow),
        ["comparison"] = new JsonObject
        {
            ["schemaVersion"] = "gpu-identity-comparison-v1", ["status"] = "mismatch", ["firmwareMayHaveChanged"] = true, ["trust"] = "unverified_client_reported",
            ["fields"] = new JsonArray(
                new JsonObject { ["field"] = "reportedUuid", ["status"] = "match", ["unavailableOn"] = null },
                new JsonObject { ["field"] = "reportedSerial", ["status"] = "unavailable", ["unavailableOn"] = "buyer" },
                new JsonObject { ["field"] = "vbiosVersion", ["status"] = "mismatch", ["unavailableOn"] = null }),
        },
    };

    /// <summary>Sets each dotted path (array items by index) to raw JSON.</summary>
    static JsonObject Set(JsonObject root, string paths, string raw)
    {
        // Paths are comma-separated so one value can land in several places;
        // "grant.orderId,order.id" moves both ids together, keeping them equal to each other but
        // not to the request.
        foreach (var path in paths.Split(','))
        {
            var parts = path.Split('.');
            JsonNode node = root;
            // Walks every segment except the last; numeric segments index arrays, so
            // "comparison.fields.1.unavailableOn" reaches root["comparison"]["fields"][1] and then
            // sets unavailableOn there.
            foreach (var part in parts.Take(parts.Length - 1)) node = int.TryParse(part, out var i) ? node[i]! : node[part]!;
            // The raw text is parsed as JSON, so strings need their quotes and "null" stores a
            // JSON null; a missing last segment is added, which the "next" row relies on.
            node.AsObject()[parts[parts.Length - 1]] = JsonNode.Parse(raw);
        }
        return root;
    }

    [Fact]
    public async Task Buyer_BeginAsync_SendsChallengeForDeviceAndOrder()
    {
        var handler = new ScriptedHandler().Reply(BeginReply("buyer-connect"));
        using var client = new BuyerGpuConnectionClient(handler);

        // Device 2, no cancellation, and a preferred order.
        using var request = await client.BeginAsync(2, default, OrderId);

        var (uri, body) = Assert.Single(handler.Requests);
        Assert.Equal(Buyer, uri);
        // Comparing the serialized body as one string pins the property order and proves no extra
        // properties are sent.
        Assert.Equal("{\"schemaVersion\":\"buyer-gpu-connection-request-v1\",\"codeChallenge\":\"" + ChallengeOf(request.Verifier) + "\",\"platform\":\"windows\",\"clientVersion\":\""
            + Contract.ClientVersion + "\",\"executableSha256\":\"" + BuyerGpuIdentity.WorkerSha256 + "\",\"expectedDeviceIndex\":2,\"preferredOrderId\":\"" + OrderText + "\"}", body.ToJsonString());
        // The id and authorization URL come from the reply, while the device and preferred order
        // are kept from the call.
        Assert.Equal((RequestId, "https://alratix.com/desktop/buyer-connect?request=" + Id, 2, (Guid?)OrderId), (request.Id, request.AuthorizationUri.AbsoluteUri, request.Device, request.PreferredOrderId));
    }

    [Theory]
    [InlineData("authorizationUrl", "\"https://alratix.com/desktop/seller-connect?request=" + Id + "\"")]
    [InlineData("pollAfterSeconds", "1")]
    [InlineData("expiresAt", "7")]
    [InlineData("expiresAt", "-1")]
    [InlineData("next", "\"https://alratix.com\"")]
    public async Task Buyer_BeginAsync_RefusesReplyThatDiffersFromRequest(string field, string raw)
    {
        // For expiresAt rows the number is a minute offset from now: 7 gives an expiry seven
        // minutes ahead, and -1 gives one already past.
        if (field == "expiresAt") raw = "\"" + Iso(DateTimeOffset.UtcNow.AddMinutes(int.Parse(raw))) + "\"";
        using var client = new BuyerGpuConnectionClient(new ScriptedHandler().Reply(Set(BeginReply("buyer-connect"), field, raw)));

        await Assert.ThrowsAsync<IOException>(() => client.BeginAsync(2, default));
    }

    [Fact]
    public async Task Buyer_PollAsync_ReturnsNullWhilePendingThenGrant()
    {
        using var request = Request(1, OrderId);
        var handler = new ScriptedHandler().Reply(Pending(request)).Reply(Connected(1));
        using var client = new BuyerGpuConnectionClient(handler);

        // The pending reply yields null; the second poll consumes the connected reply and yields
        // the grant.
        Assert.Null(await client.PollAsync(request, default));
        using var grant = await client.PollAsync(request, default);

        // Both polls go to the same exchange endpoint and carry the request's verifier.
        Assert.All(handler.Requests, sent => Assert.Equal(($"{Buyer}/{Id}/exchange", request.Verifier), (sent.Uri, (string)sent.Body["codeVerifier"]!)));
        Assert.Equal((OrderId, AttemptId, 1, Challenge, "RTX 4090 Founders Edition"), (grant!.OrderId, grant.AttemptId, grant.Device, grant.Challenge, grant.Title));
        Assert.Equal($"{Buyer}/{Id}/observations", grant.UploadUri.AbsoluteUri);
    }

    /// <summary>
    /// Each row changes one binding of the connected reply, or plants a title starting with the
    /// control character U+202E; every case must raise IOException.
    /// </summary>
    [Theory]
    [InlineData("grant.expectedDeviceIndex", "3")]
    [InlineData("grant.connectionId", "\"" + Other + "\"")]
    [InlineData("grant.orderId,order.id", "\"" + Other + "\"")]
    [InlineData("order.id", "\"" + Other + "\"")]
    [InlineData("grant.executableSha256", "\"0000000000000000000000000000000000000000000000000000000000000000\"")]
    [InlineData("grant.challenge", "\"EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE\"")]
    [InlineData("grant.uploadUrl", "\"" + Buyer + "/" + Other + "/observations\"")]
    [InlineData("order.title", "\"\\u202Eevil\"")]
    public async Task Buyer_PollAsync_RefusesGrantNotForThisRequest(string paths, string raw)
    {
        using var request = Request(1, OrderId);
        using var client = new BuyerGpuConnectionClient(new ScriptedHandler().Reply(Set(Connected(1), paths, raw)));

        await Assert.ThrowsAsync<IOException>(() => client.PollAsync(request, default));
    }

    [Fact]
    public async Task Buyer_PollAsync_RefusesRepeatedPropertyAndExpiredRequest()
    {
        using var request = Request(1);
        // Inserts a second uploadToken before the real one, so the reply holds the property twice
        // with different values; the client must reject it rather than pick either value.
        var repeated = Connected(1).ToJsonString().Replace("\"uploadToken\":", "\"uploadToken\":\"" + new string('a', 64) + "\",\"uploadToken\":");
        var handler = new ScriptedHandler().Reply(repeated);
        using var client = new BuyerGpuConnectionClient(handler);

        await Assert.ThrowsAsync<IOException>(() => client.PollAsync(request, default));

        using var expired = Request(1, expires: DateTimeOffset.UtcNow.AddSeconds(-1));
        // An expired request is refused locally with the Reconnect hint before any HTTP call,
        // which is why only the first poll was recorded.
        Assert.Equal(BuyerGpuRecovery.Reconnect, (await Assert.ThrowsAsync<BuyerGpuConnectionException>(() => client.PollAsync(expired, default))).Recovery);
        Assert.Single(handler.Requests);
    }

    /// <summary>
    /// The HTTP status decides first, and the body code refines it only for some statuses. A 409
    /// with DEVICE_MISMATCH means SelectGpu, but the same code written twice falls back to
    /// Reconnect, and a 503 ignores its code and maps to Retry.
    /// </summary>
    [Theory]
    [InlineData(413, "", BuyerGpuRecovery.Recapture)]
    [InlineData(400, "{\"code\":\"CAPTURE_TIME_INVALID\"}", BuyerGpuRecovery.CheckClock)]
    [InlineData(400, "{\"code\":\"INVALID\"}", BuyerGpuRecovery.Recapture)]
    [InlineData(409, "{\"code\":\"DEVICE_MISMATCH\"}", BuyerGpuRecovery.SelectGpu)]
    [InlineData(409, "{\"code\":\"DEVICE_MISMATCH\",\"code\":\"DEVICE_MISMATCH\"}", BuyerGpuRecovery.Reconnect)]
    [InlineData(410, "not json", BuyerGpuRecovery.Reconnect)]
    [InlineData(429, "", BuyerGpuRecovery.Wait)]
    [InlineData(503, "{\"code\":\"DEVICE_MISMATCH\"}", BuyerGpuRecovery.Retry)]
    public async Task Buyer_ErrorStatusMapsToRecovery(int status, string body, BuyerGpuRecovery recovery)
    {
        using var request = Request(1);
        using var client = new BuyerGpuConnectionClient(new ScriptedHandler().Reply(body, (HttpStatusCode)status));

        var error = await Assert.ThrowsAsync<BuyerGpuConnectionException>(() => client.PollAsync(request, default));

        Assert.Equal(recovery, error.Recovery);
    }

    [Fact]
    public async Task Buyer_SubmitAsync_UploadsObservationAndReadsComparison()
    {
        var handler = new ScriptedHandler().Reply(Comparison());
        using var client = new BuyerGpuConnectionClient(handler);
        using var grant = Grant();

        var result = await client.SubmitAsync(grant, Observation(1), default);

        var (uri, body) = Assert.Single(handler.Requests);
        // The upload goes to the grant's URL with the grant's token and embeds the observation as
        // JSON, keeping deviceIndex 1.
        Assert.Equal(($"{Buyer}/{Id}/observations", UploadToken, 1), (uri, (string)body["uploadToken"]!, (int)body["observation"]!["deviceIndex"]!));
        Assert.Equal((AttemptId, "mismatch", "Some reported identifiers differ"), (result.Id, result.Status, result.Heading));
        // A null UnavailableOn interpolates as empty text, hence the trailing colons.
        Assert.Equal(new[] { "reportedUuid:match:", "reportedSerial:unavailable:buyer", "vbiosVersion:mismatch:" }, result.Fields.Select(f => $"{f.Name}:{f.Status}:{f.UnavailableOn}"));
    }

    [Fact]
    public async Task Buyer_SubmitAsync_RefusesBeforeSending()
    {
        var handler = new ScriptedHandler();
        using var client = new BuyerGpuConnectionClient(handler);
        using var grant = Grant();
        // This URL shares the buyer endpoint as a text prefix (.../buyer-mirror/...) yet lies
        // outside the connection's path.
        using var elsewhere = Grant(Buyer + "-mirror/" + Id + "/observations");

        // An observation for device 2 against a device-1 grant is refused with Recapture, while
        // the mirror URL is refused with IOException.
        Assert.Equal(BuyerGpuRecovery.Recapture, (await Assert.ThrowsAsync<BuyerGpuConnectionException>(() => client.SubmitAsync(grant, Observation(2), default))).Recovery);
        await Assert.ThrowsAsync<IOException>(() => client.SubmitAsync(elsewhere, Observation(1), default));
        // Neither refusal reached the handler.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// Each row breaks one agreement: another attempt id, an overall status that no longer fits the
    /// fields, the firmware flag, an unavailable field with no side, or a duplicate field name.
    /// </summary>
    [Theory]
    [InlineData("id", "\"" + Other + "\"")]
    [InlineData("comparison.status", "\"unavailable\"")]
    [InlineData("comparison.firmwareMayHaveChanged", "false")]
    [InlineData("comparison.fields.1.unavailableOn", "null")]
    [InlineData("comparison.fields.2.field", "\"reportedUuid\"")]
    public async Task Buyer_SubmitAsync_RefusesInconsistentComparison(string path, string raw)
    {
        using var client = new BuyerGpuConnectionClient(new ScriptedHandler().Reply(Set(Comparison(), path, raw)));
        using var grant = Grant();

        await Assert.ThrowsAsync<IOException>(() => client.SubmitAsync(grant, Observation(1), default));
    }

    [Fact]
    public async Task Buyer_CancelAsync_SendsVerifierAndRequiresCancelledState()
    {
        using var request = Request(1);
        // The second cancel gets a pending state, which must be refused even though the HTTP
        // status is OK.
        var handler = new ScriptedHandler().Reply("{\"state\":\"cancelled\"}").Reply("{\"state\":\"pending\"}");
        using var client = new BuyerGpuConnectionClient(handler);

        await client.CancelAsync(request);
        await Assert.ThrowsAsync<IOException>(() => client.CancelAsync(request));

        Assert.Equal(($"{Buyer}/{Id}/cancel", request.Verifier), (handler.Requests[0].Uri, (string)handler.Requests[0].Body["codeVerifier"]!));
    }

    [Fact]
    public async Task Replies_AreCappedAtEachClientsLimit()
    {
        const string cancelled = "{\"state\":\"cancelled\"}";
        using var request = Request(1);
        // PadRight fills with spaces, which JSON ignores, so only the length varies. For the
        // buyer, exactly 32768 characters passes and one more fails; the seller's limit is 65536.
        using var buyer = new BuyerGpuConnectionClient(new ScriptedHandler().Reply(cancelled.PadRight(32 * 1024)).Reply(cancelled.PadRight(32 * 1024 + 1)));
        using var seller = Seller(new ScriptedHandler().Reply(cancelled.PadRight(65536)).Reply(cancelled.PadRight(65537)));

        await buyer.CancelAsync(request);
        await Assert.ThrowsAsync<IOException>(() => buyer.CancelAsync(request));
        await seller.CancelAsync(request);
        await Assert.ThrowsAsync<IOException>(() => seller.CancelAsync(request));
    }

    [Fact]
    public async Task Seller_BeginAsync_SendsPackagePinsForDeviceAndProfile()
    {
        var handler = new ScriptedHandler().Reply(BeginReply("seller-connect"));
        using var client = Seller(handler);

        using var request = await client.BeginAsync(4, default);

        var (uri, body) = Assert.Single(handler.Requests);
        Assert.Equal(SellerPrefix, uri);
        // The seller body adds the definition hash and the profile from Expect() and has no
        // preferred order.
        Assert.Equal("{\"schemaVersion\":\"seller-listing-connection-request-v1\",\"codeChallenge\":\"" + ChallengeOf(request.Verifier) + "\",\"platform\":\"windows\",\"clientVersion\":\""
            + Contract.ClientVersion + "\",\"executableSha256\":\"" + Worker + "\",\"definitionSha256\":\"" + Definition
            + "\",\"profileVersion\":\"standard_v2\",\"expectedDeviceIndex\":4}", body.ToJsonString());
        Assert.Equal((RequestId, "https://alratix.com/desktop/seller-connect?request=" + Id, 4, "standard_v2"), (request.Id, request.AuthorizationUri.AbsoluteUri, request.Device, request.Profile));
    }

    [Fact]
    public async Task Seller_BeginAsync_RefusesBuyerApprovalPage()
    {
        using var client = Seller(new ScriptedHandler().Reply(BeginReply("buyer-connect")));

        await Assert.ThrowsAsync<IOException>(() => client.BeginAsync(4, default));
    }

    static BrowserConnectionClient Seller(ScriptedHandler handler) => new(Expect(), handler);

    static JsonObject Listing(int device, string? executable = null)
    {
        // The pairing comes from PairingAndLinkTests for the given device; executable optionally
        // overrides its worker hash.
        var pairing = Pairing(3, DateTimeOffset.UtcNow.AddMinutes(30), device);
        if (executable is not null) pairing["executableSha256"] = executable;
        return new JsonObject { ["state"] = "connected", ["listing"] = new JsonObject { ["id"] = OrderText, ["title"] = "RTX 4090 listing #12" }, ["pairing"] = pairing };
    }

    [Fact]
    public async Task Seller_PollAsync_ReturnsNullWhilePendingThenSessionBoundListing()
    {
        using var request = Request(4, profile: "standard_v2");
        var handler = new ScriptedHandler().Reply(Pending(request)).Reply(Listing(4));
        using var client = Seller(handler);

        Assert.Null(await client.PollAsync(request, default));
        using var listing = await client.PollAsync(request, default);

        Assert.All(handler.Requests, sent => Assert.Equal(($"{SellerPrefix}/{Id}/exchange", request.Verifier), (sent.Uri, (string)sent.Body["codeVerifier"]!)));
        Assert.Equal(("RTX 4090 listing #12", "standard_v2", (int?)4), (listing!.Title, listing.Validation.ProfileVersion, listing.Validation.ExpectedDeviceIndex));
        // The expected binding combines the fixture session, the hash of its nonce and the device.
        Assert.Equal(new StandardSessionBinding(StandardSessionBinding.BindingVersion, Session, Sha(Nonce), 4), listing.ExpectedSessionBinding);
    }

    [Fact]
    public async Task Seller_PollAsync_RefusesPairingForAnotherDeviceOrExecutable()
    {
        using var request = Request(4, profile: "standard_v2");
        // The first reply pairs device 5 against a device-4 request, raising IOException. The
        // second keeps device 4 but carries another executable hash, which surfaces as
        // ArtifactMismatch.
        using var client = Seller(new ScriptedHandler().Reply(Listing(5)).Reply(Listing(4, new string('0', 64))));

        await Assert.ThrowsAsync<IOException>(() => client.PollAsync(request, default));
        Assert.Equal(PairingImportError.ArtifactMismatch, (await Assert.ThrowsAsync<PairingImportException>(() => client.PollAsync(request, default))).Code);
    }

    [Fact]
    public async Task Seller_CancelAsync_ConfirmsCancellationOrReportsRefusedStatus()
    {
        using var request = Request(4, profile: "standard_v2");
        var handler = new ScriptedHandler().Reply("{\"state\":\"cancelled\"}").Reply("{\"code\":\"FORBIDDEN\"}", HttpStatusCode.Forbidden);
        using var client = Seller(handler);

        await client.CancelAsync(request);
        var error = await Assert.ThrowsAsync<IOException>(() => client.CancelAsync(request));

        // A refused cancel reports its HTTP status in the exception message.
        Assert.Contains("(403)", error.Message);
        Assert.Equal($"{SellerPrefix}/{Id}/cancel", handler.Requests[0].Uri);
    }
}
