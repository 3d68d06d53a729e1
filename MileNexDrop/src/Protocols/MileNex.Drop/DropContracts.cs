/*
 * Plain property classes for the sender-receiver exchange and for the journal file, with settable
 * members so they can round-trip through JSON.
 */
namespace MileNex.Drop;

public sealed class DropInvite
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Token { get; set; } = "";
}

public sealed class DropHealthResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? RecipientId { get; set; }
    public string? RecipientName { get; set; }
    public string? MachineName { get; set; }
}

public sealed class DropSendResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? ShipmentId { get; set; }
}

public sealed class DropJournalEntry
{
    public string ShipmentId { get; set; } = "";
    public string? RecipientId { get; set; }
    public string? RecipientName { get; set; }
    public string? ClientName { get; set; }
    public string? ClientCode { get; set; }
    public string? SenderName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Used to sort the journal newest first and, converted to local time, in the arrival text.
    /// </summary>
    public DateTime DeliveredAtUtc { get; set; }
    public string? Status { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// Starts as an empty list, so an entry built without names formats with no file lines.
    /// </summary>
    public List<string> FileNames { get; set; } = new();
    public string? MachineName { get; set; }
}

/// <summary>
/// The root object of journal.json.
/// </summary>
public sealed class DropJournalDocument
{
    public List<DropJournalEntry> Items { get; set; } = new();
}
