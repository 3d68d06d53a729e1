/*
 * Holds this machine's receiving identity and Telegram settings, stored whole as recipient.json
 * under the drop root. Load returns null when the file does not exist. Save creates the root first
 * and then overwrites the file.
 */
namespace MileNex.Drop;

/// <summary>
/// Port and Token are what a sender needs, together with a host, to reach this receiver. The
/// Telegram fields stay null until they are set.
/// </summary>
public sealed class DropRecipientProfile
{
    public string RecipientId { get; set; } = "";
    public string RecipientName { get; set; } = "";
    public int Port { get; set; }
    public string Token { get; set; } = "";
    public string? TelegramChat { get; set; }
    public string? DirectorTelegramChat { get; set; }
    public string? TelegramBotToken { get; set; }
}

public static class DropRecipientStore
{
    public static DropRecipientProfile? Load() =>
        File.Exists(DropPaths.RecipientPath)
            ? DropJson.Parse<DropRecipientProfile>(File.ReadAllText(DropPaths.RecipientPath))
            : null;

    public static void Save(DropRecipientProfile profile)
    {
        DropPaths.EnsureRoot();
        File.WriteAllText(DropPaths.RecipientPath, DropJson.ToJson(profile));
    }
}
