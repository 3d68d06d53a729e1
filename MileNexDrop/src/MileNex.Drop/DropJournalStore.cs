/*
 * Keeps the delivery journal as one JSON document on disk. Each append reads the whole file, adds
 * the entry and rewrites the file. Listing returns the entries newest first. The lock is static,
 * so every instance in the process shares it, and these read-and-rewrite cycles cannot interleave.
 */
namespace MileNex.Drop;

public sealed class DropJournalStore
{
    private static readonly object Sync = new();

    public IReadOnlyList<DropJournalEntry> List()
    {
        lock (Sync)
            return Load().Items.OrderByDescending(e => e.DeliveredAtUtc).ToList();
    }

    public void AppendDelivered(DropJournalEntry entry)
    {
        lock (Sync)
        {
            var doc = Load();
            doc.Items.Add(entry);
            DropPaths.EnsureRoot();
            File.WriteAllText(DropPaths.JournalPath, DropJson.ToJson(doc));
        }
    }

    /// <summary>
    /// If the file is missing, or parses to null, the journal is treated as empty.
    /// </summary>
    private static DropJournalDocument Load() =>
        File.Exists(DropPaths.JournalPath)
            ? DropJson.Parse<DropJournalDocument>(File.ReadAllText(DropPaths.JournalPath)) ?? new DropJournalDocument()
            : new DropJournalDocument();
}
