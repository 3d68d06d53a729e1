/*
 * Packs files and a JSON manifest into a zip under the temp folder, and unpacks such a zip,
 * reporting the archive's SHA-256 both ways. Build adds each file under its bare name, records
 * name and size, writes manifest.json last, then hashes the closed archive. Unpack can check that
 * hash first, then reads the manifest and extracts only the files it lists. Both directions go
 * through DropJson, so manifest fields round-trip under the same camel-case options.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MileNex.Drop;

public sealed record DropBuildResult(DropManifest Manifest, string ZipPath, string Sha256);

public static class DropPackage
{
    private const string ManifestName = "manifest.json";

    public static DropBuildResult Build(IEnumerable<string> files, string clientName, string clientCode, string senderName, string comment)
    {
        var manifest = new DropManifest
        {
            ShipmentId = DropCrypto.NewId(),
            ClientName = clientName,
            ClientCode = clientCode,
            SenderName = senderName,
            Comment = comment
        };
        var folder = Path.Combine(Path.GetTempPath(), "MileNex-Drop");
        Directory.CreateDirectory(folder);
        // The random shipment id keeps zip names distinct between builds in the shared folder.
        var zipPath = Path.Combine(folder, manifest.ShipmentId + ".zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                zip.CreateEntryFromFile(file, name);
                // Size is the length on disk, not the compressed entry size.
                manifest.Files.Add(new DropManifestFile { Name = name, Size = new FileInfo(file).Length });
            }
            // Written after every file entry so the manifest's Files list is complete.
            using var writer = new StreamWriter(zip.CreateEntry(ManifestName).Open());
            writer.Write(DropJson.ToJson(manifest));
        }
        // Hashing runs after the using block, once the archive is disposed and fully written;
        // hashing inside it would read an unfinished file.
        return new DropBuildResult(manifest, zipPath, Sha256Of(zipPath));
    }

    public static DropBuildResult Unpack(string zipPath, string extractFolder, string? expectedSha)
    {
        var sha = Sha256Of(zipPath);
        // A null or blank expected hash skips the check; otherwise it is trimmed and compared
        // ignoring case, so uppercase hex also matches.
        if (!string.IsNullOrWhiteSpace(expectedSha) && !sha.Equals(expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SHA-256 пакета не збігається.");
        using var zip = ZipFile.OpenRead(zipPath);
        var manifestEntry = zip.GetEntry(ManifestName) ?? throw new InvalidOperationException("У пакеті немає manifest.json.");
        DropManifest? manifest;
        using (var reader = new StreamReader(manifestEntry.Open()))
            manifest = DropJson.Parse<DropManifest>(reader.ReadToEnd());
        // Parse returns null for blank or malformed JSON, so those cases also end here.
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.ShipmentId))
            throw new InvalidOperationException("Пошкоджений manifest.json.");
        Directory.CreateDirectory(extractFolder);
        foreach (var file in manifest.Files)
        {
            // Only the last path segment is used, both to find the entry and to name the output,
            // so files land directly in extractFolder and replace existing ones.
            var name = Path.GetFileName(file.Name);
            var entry = zip.GetEntry(name) ?? throw new InvalidOperationException("У пакеті немає файлу " + name);
            entry.ExtractToFile(Path.Combine(extractFolder, name), overwrite: true);
        }
        return new DropBuildResult(manifest, zipPath, sha);
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}

public sealed class DropManifest
{
    public string ShipmentId { get; set; } = "";
    public string? ClientName { get; set; }
    public string? ClientCode { get; set; }
    public string? SenderName { get; set; }
    public string? Comment { get; set; }
    public List<DropManifestFile> Files { get; set; } = new();
}

public sealed class DropManifestFile
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
}

public static class DropProtocol
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text, such as the Ukrainian messages, unescaped.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true
    };

    public static string BuildUrl(string host, int port, string path) => $"http://{host}:{port}/{path.TrimStart('/')}";
}

public static class DropJson
{
    public static string ToJson<T>(T value) => JsonSerializer.Serialize(value, DropProtocol.JsonOptions);

    public static T? Parse<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, DropProtocol.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public static class DropCrypto
{
    /// <summary>
    /// 16 random bytes become a 32-character lowercase hex id.
    /// </summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static bool TokenEquals(string? given, string? expected)
    {
        // An unset expected token never matches, even an empty given one.
        if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(expected))
            return false;
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(given),
            System.Text.Encoding.UTF8.GetBytes(expected));
    }
}
