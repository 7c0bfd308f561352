using System.Text.Json;

namespace GpuWindows;

/// <summary>
/// One saved attempt as the Saved attempts list shows it. The outcome reads unavailable until the
/// attempt's evidence is inspected; a folder that cannot be read is listed as such.
/// </summary>
internal sealed record AttemptHistory(string Id, DateTimeOffset? Created, string Device, string Coverage, string Outcome)
{
    public string Description => $"{Device} • {Created?.ToLocalTime().ToString("g") ?? "Date unavailable"} • {Coverage} • {Outcome}";
    public override string ToString() => Description;

    public static AttemptHistory Read(Sessions sessions, string id)
    {
        try
        {
            var record = Contract.ReadSession(Contract.BoundedText(Path.Combine(sessions.Resolve(id), "session.json"), 16_384));
            if (record.Id != id) throw new IOException("Session identity changed.");
            var adapter = JsonSerializer.Deserialize<Adapter>(record.AdapterBinding, Contract.Json);
            return new(id, record.Created, string.IsNullOrWhiteSpace(adapter?.Name) ? "GPU name unavailable" : adapter!.Name, Plans.Label(record.Plan), "Result not yet reviewed");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return new(id, null, "Saved attempt could not be read", "Coverage unavailable", "Result unavailable");
        }
    }
}
