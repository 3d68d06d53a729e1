/*
 * Manages the inbox folders that the drop server fills, all located through DropPaths by shipment
 * id. A shipment counts as ready once its marker file exists. Accepting it copies its files into
 * an archive folder, checks the copies and then deletes the shipment folder.
 */
namespace MileNex.Drop;

public sealed class DropInboxStore
{
    /// <summary>
    /// Returns inbox subfolder names whose ready marker exists, in enumeration order, so a folder
    /// without its marker is left out.
    /// </summary>
    public IReadOnlyList<string> ListReadyShipmentIds()
    {
        DropPaths.EnsureRoot();
        if (!Directory.Exists(DropPaths.InboxRoot))
            return Array.Empty<string>();
        var ids = new List<string>();
        foreach (var dir in Directory.EnumerateDirectories(DropPaths.InboxRoot))
        {
            var name = Path.GetFileName(dir);
            if (File.Exists(DropPaths.InboxReadyMarker(name)))
                ids.Add(name);
        }
        return ids;
    }

    /// <summary>
    /// Copies every file except the broker note into the archive, overwriting same-named files, and
    /// checks each copy's size before deleting the shipment. Any throw leaves the inbox shipment in
    /// place. A shipment holding only the note file throws because nothing was copied.
    /// </summary>
    public string AcceptToArchive(string shipmentId, string archiveFolder)
    {
        if (string.IsNullOrWhiteSpace(archiveFolder))
            throw new ArgumentException("Потрібна папка архіву.");
        if (!Directory.Exists(archiveFolder))
            Directory.CreateDirectory(archiveFolder);
        var filesDir = DropPaths.InboxFiles(shipmentId);
        if (!Directory.Exists(filesDir))
            throw new DirectoryNotFoundException("Немає вхідних файлів для " + shipmentId);

        var archiveFull = Path.GetFullPath(archiveFolder);
        var copies = new List<(string source, string dest, long size)>();
        foreach (var file in Directory.EnumerateFiles(filesDir))
        {
            var name = Path.GetFileName(file);
            if (DropArrivalText.IsBrokerNoteFile(name))
                continue;
            var dest = Path.Combine(archiveFull, name);
            File.Copy(file, dest, overwrite: true);
            copies.Add((file, dest, new FileInfo(file).Length));
        }
        if (copies.Count == 0)
            throw new InvalidOperationException("У вхідній папці немає файлів.");

        foreach (var (source, dest, size) in copies)
        {
            var info = new FileInfo(dest);
            // Only existence and byte length are compared, not content.
            if (!info.Exists || info.Length != size)
                throw new InvalidOperationException("Копія не збіглася: " + Path.GetFileName(dest));
        }

        // Deletion is best-effort, so a locked folder remains on disk without failing the accept.
        TryDeleteShipment(shipmentId);
        return archiveFull;
    }

    public void TryDeleteShipment(string shipmentId)
    {
        var dir = DropPaths.InboxShipment(shipmentId);
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    /// <summary>
    /// Creates the shipment folder if needed and writes the current UTC time in round-trip format
    /// as the marker content.
    /// </summary>
    public void MarkReady(string shipmentId)
    {
        Directory.CreateDirectory(DropPaths.InboxShipment(shipmentId));
        File.WriteAllText(DropPaths.InboxReadyMarker(shipmentId), DateTime.UtcNow.ToString("o"));
    }
}
