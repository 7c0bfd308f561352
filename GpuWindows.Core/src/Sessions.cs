/*
 * Sessions keeps one folder per test session under a fixed root, each named by a 32-hex-digit GUID
 * and holding a session.json record. Create validates any paired Standard binding, then writes the
 * record. Resolve and List accept only names in that GUID format. ValidateExportPath keeps export
 * targets outside the root, and Delete runs an evidence inspection before removing a folder
 * recursively.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace GpuWindows;

/// <summary>
/// The three trailing properties are left out of the JSON when null, so an unpaired session's
/// record has none of them.
/// </summary>
public sealed record SessionRecord(string SchemaVersion, string Id, string WorkerHash,
  int Device, string AdapterBinding, TestPlan Plan, string State, DateTimeOffset Created,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ListingConnectionOrigin = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string StandardProfileVersion = null,
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] StandardSessionBinding StandardSessionBinding = null);

public sealed class Sessions
{
    /// <summary>
    /// The root is stored as a full path once, which the prefix comparison in ValidateExportPath
    /// depends on.
    /// </summary>
    public Sessions(string root) => Root = Path.GetFullPath(root);
    public string Root { get; }

    public string Create(string hash, int device, Adapter adapter, TestPlan plan,
      string listingConnectionOrigin = null, StandardSessionBinding standardSessionBinding = null)
    {
        // A paired binding must pass its own validation and agree with the request: the plan is
        // Standard, the device index matches, and the listing origin equals one fixed value.
        if (standardSessionBinding != null)
        {
            standardSessionBinding.Validate();
            if (plan != TestPlan.Standard || standardSessionBinding.ExpectedDeviceIndex != device
              || listingConnectionOrigin != "https://alratix.com")
                throw new IOException("Invalid paired Standard session expectation.");
        }
        Contract.SafePath(Root);
        Directory.CreateDirectory(Root);
        // The "N" format yields 32 hex digits with no hyphens, the only form Resolve and List
        // accept.
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Root, id);
        Directory.CreateDirectory(folder);
        var record = new SessionRecord(Contract.Version, id, hash, device,
          adapter.Binding, plan, "starting", DateTimeOffset.UtcNow, listingConnectionOrigin,
          standardSessionBinding == null ? null : "standard_v2", standardSessionBinding);
        // CreateNew throws if session.json already exists instead of overwriting it.
        using var stream = new FileStream(Path.Combine(folder, "session.json"), FileMode.CreateNew);
        JsonSerializer.Serialize(stream, record, Contract.Json);
        return folder;
    }

    public string Resolve(string id)
    {
        // Only a 32-hex-digit id is accepted, so it cannot contain separators or "..", and the
        // folder is always a direct child of Root.
        if (!Guid.TryParseExact(id, "N", out _)) throw new IOException("Invalid session identity.");
        var folder = Path.Combine(Root, id);
        Contract.SafePath(folder);
        return folder;
    }

    /// <summary>
    /// Ids are sorted by their text, and because GUIDs are random this is not creation order.
    /// </summary>
    public string[] List() => !Directory.Exists(Root) ? [] : Directory.GetDirectories(Root)
      .Select(Path.GetFileName).Where(id => Guid.TryParseExact(id, "N", out _)).Cast<string>()
      .OrderDescending().ToArray();

    public void ValidateExportPath(string path)
    {
        Contract.SafePath(path);
        var one = Path.GetFullPath(path);
        // The separator is added back after trimming so that "C:\ev" and "C:\ev\x" are rejected
        // while a sibling such as "C:\evidence2" is allowed.
        var root = Root.TrimEnd(Path.DirectorySeparatorChar);
        if (one.Equals(root, StringComparison.OrdinalIgnoreCase) ||
          one.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UserActionException(FailureCategory.ExportInsideEvidence);
    }

    public void Delete(string id)
    {
        var folder = Resolve(id);
        // If the inspection throws, the recursive delete below is never reached.
        EvidenceFiles.Inspect(folder, 1024, EvidenceFiles.MaximumBytes);
        Directory.Delete(folder, true);
    }
}
