/*
 * Derives every on-disk location from one root, the MileNex/Drop folder under the user's local
 * application data. Also appends timestamped lines to a log there. Each path is recomputed on
 * every access. A change to the environment behind LocalApplicationData, such as the tests setting
 * XDG_DATA_HOME on Linux, therefore applies from the next call on.
 */
namespace MileNex.Drop;

public static class DropPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileNex", "Drop");

    public static string RecipientPath => Path.Combine(Root, "recipient.json");
    public static string DirectorTelegramPath => Path.Combine(Root, "director-telegram.json");
    public static string TelegramNotifiedPath => Path.Combine(Root, "telegram-notified.json");
    public static string JournalPath => Path.Combine(Root, "journal.json");
    public static string LogPath => Path.Combine(Root, "drop.log");
    public static string InboxRoot => Path.Combine(Root, "inbox");

    public static void EnsureRoot() => Directory.CreateDirectory(Root);

    /// <summary>
    /// Each shipment gets its own inbox folder named by its id, holding a "files" subfolder and a
    /// "ready" marker path.
    /// </summary>
    public static string InboxShipment(string shipmentId) => Path.Combine(InboxRoot, shipmentId);
    public static string InboxFiles(string shipmentId) => Path.Combine(InboxShipment(shipmentId), "files");
    public static string InboxReadyMarker(string shipmentId) => Path.Combine(InboxShipment(shipmentId), "ready");
}

public static class DropLog
{
    private static readonly object Sync = new();

    /// <summary>
    /// Appends are serialized within the process by the lock. Any failure, including a failure to
    /// create the root, is swallowed, so logging never throws to its caller. Timestamps use local
    /// time.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                DropPaths.EnsureRoot();
                File.AppendAllText(DropPaths.LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
