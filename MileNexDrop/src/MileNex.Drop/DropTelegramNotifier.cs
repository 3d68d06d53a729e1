/*
 * Sends Telegram messages about delivered shipments to a broker chat and a director chat, and
 * checks the bot token and chat IDs a user enters for this. The bot token and recipient chats are
 * read from the recipient profile file first and from a separate director settings file second.
 * NormalizeRecipientChat blanks any chat that matches a sender bot id, so such a chat counts as
 * unset. Before each send, NotifyDeliveredAsync records the shipment id in a JSON "notified" file,
 * one list per recipient, so a shipment is announced once per list. If the send throws, it removes
 * the mark so a later call can retry.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileNex.Drop;

public sealed class DropTelegramNotifier
{
    /// <summary>
    /// Can be replaced through the constructor. The default HTTP sender is built with LoadBotToken
    /// once, at construction, so a token saved later is not used by this instance.
    /// </summary>
    private readonly IDropTelegramSender _sender;
    /// <summary>
    /// JSON file with the shipment ids already announced, kept as separate broker and director
    /// lists.
    /// </summary>
    private readonly string _notifiedPath;
    /// <summary>
    /// Serializes the load-modify-save cycle on the notified file within this instance only; other
    /// instances using the same file do not share this lock.
    /// </summary>
    private readonly object _sync = new();

    public const string SenderBotAsRecipientMessage =
        "У полі має бути особистий Chat ID людини (число з @userinfobot), не токен і не ID бота. "
        + "Бот робочого місця — відправник. Бот багів лише для помилок програми.";

    /// <summary>
    /// NotifyDirectorFreshAsync marks a delivery older than this, measured against its utcNow, as
    /// announced without sending it.
    /// </summary>
    public static TimeSpan FreshWindow { get; } = TimeSpan.FromMinutes(5);

    public DropTelegramNotifier(
        IDropTelegramSender? sender = null,
        string? notifiedPath = null)
    {
        _sender = sender ?? new HttpDropTelegramSender(LoadBotToken());
        _notifiedPath = notifiedPath ?? DropPaths.TelegramNotifiedPath;
    }

    /// <summary>Числовий id у BotFather-токені (частина до двокрапки).</summary>
    public static string BotUserIdFromToken(string? token)
    {
        var trimmed = (token ?? "").Trim();
        var colon = trimmed.IndexOf(':');
        // For example, "123:abc" gives "123"; a missing colon or a colon at index 0 gives "".
        return colon <= 0 ? "" : trimmed[..colon];
    }

    /// <summary>BotFather token: &lt;numeric_id&gt;:&lt;secret&gt;.</summary>
    public static string NormalizeBotToken(string? raw)
    {
        var trimmed = (raw ?? "").Trim();
        // Accepts a token pasted with a "bot" prefix: "bot123456:ABCDEFGHI" becomes
        // "123456:ABCDEFGHI".
        if (trimmed.StartsWith("bot", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[3..].TrimStart();

        var colon = trimmed.IndexOf(':');
        // The id must be at least three characters long and at least eight characters must follow
        // the colon. "123:ABCDEFGH" (length 12, colon at 3) passes; "123:ABCDEFG" (length 11)
        // fails because 3 >= 11 - 8.
        if (colon < 3 || colon >= trimmed.Length - 8)
            return "";

        var id = trimmed[..colon];
        if (!id.All(char.IsDigit))
            return "";

        // Returns the token without its "bot" prefix; only the id part is checked to be digits,
        // and the secret part is not checked.
        return trimmed;
    }

    /// <summary>Нормалізує chat_id: число, @username або t.me/username.</summary>
    public static string NormalizeChat(string? raw)
    {
        var trimmed = (raw ?? "").Trim();
        if (trimmed.Length == 0) return "";

        // The link prefixes are replaced anywhere in the string, not only at its start. The longer
        // forms are replaced first, so a full link leaves just the username.
        trimmed = trimmed
            .Replace("https://t.me/", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://t.me/", "", StringComparison.OrdinalIgnoreCase)
            .Replace("t.me/", "", StringComparison.OrdinalIgnoreCase)
            .Trim();

        if (trimmed.StartsWith("@", StringComparison.Ordinal))
            return trimmed;

        // Text that is not a 64-bit integer and has no slash is taken as a username: "some_bot"
        // becomes "@some_bot". "-100123" parses as a number and stays numeric.
        if (trimmed.Length > 0 && trimmed.IndexOf('/') < 0 && !long.TryParse(trimmed, out _))
            return "@" + trimmed;

        // Numbers, and text that still contains a slash, are returned unchanged.
        return trimmed.Trim();
    }

    public static bool IsSenderBotChat(string? chat, string? botToken = null)
    {
        var normalized = NormalizeChat(chat);
        if (normalized.Length == 0)
            return false;

        foreach (var botId in SenderBotUserIds(botToken))
        {
            // A chat matches a bot id when it equals the id or starts with the id followed by a
            // colon. The comparison ignores case.
            if (string.Equals(normalized, botId, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(botId + ":", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> SenderBotUserIds(string? botToken)
    {
        // Candidate ids are tried in this order: the given token, then the stored token, then a
        // fixed literal. The same id may be yielded twice, which only repeats a comparison.
        var fromToken = BotUserIdFromToken(NormalizeBotToken(botToken));
        if (fromToken.Length > 0)
            yield return fromToken;
        // Each enumeration reads the profile and director files again, through LoadBotToken.
        var fromTargetToken = HttpDropTelegramSender.BotUserId;
        if (fromTargetToken.Length > 0)
            yield return fromTargetToken;
        yield return "BUG_BOT_USER_ID";
    }

    public static string NormalizeRecipientChat(string? raw, string? botToken = null)
    {
        var normalized = NormalizeChat(raw);
        // Returns "" for a sender-bot chat, so callers store or send nothing for it.
        if (IsSenderBotChat(normalized, botToken))
            return "";
        return normalized;
    }

    public static string BuildBotOpenUrl(string username)
    {
        // "@name" and "name" both give the same link.
        var trimmed = (username ?? "").Trim().TrimStart('@');
        if (trimmed.Length == 0)
            throw new ArgumentException("Немає username бота.", nameof(username));

        return $"https://t.me/{trimmed}";
    }

    public static bool TryParseGetMe(string? json, out DropTelegramBotIdentity? identity)
    {
        identity = null;
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a response with "ok" set to true, a "result" object and a non-blank username
            // succeeds. "id" and "first_name" are optional and default to "".
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return false;
            if (!root.TryGetProperty("result", out var result))
                return false;

            var username = result.TryGetProperty("username", out var u) ? u.GetString() : null;
            if (string.IsNullOrWhiteSpace(username))
                return false;

            // ToString keeps a numeric id as its text, so large ids are not converted to another
            // numeric type.
            var id = result.TryGetProperty("id", out var idEl) ? idEl.ToString() : "";
            var first = result.TryGetProperty("first_name", out var fe) ? fe.GetString() ?? "" : "";
            identity = new DropTelegramBotIdentity(id, username.Trim(), first);
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON gives false instead of an exception.
            return false;
        }
    }

    public static async Task<DropTelegramBotIdentity> GetMeAsync(
        string botToken,
        HttpClient? http = null,
        CancellationToken cancellationToken = default)
    {
        var token = NormalizeBotToken(botToken);
        if (token.Length == 0)
            throw new InvalidOperationException("Вставте токен бота з @BotFather.");

        // The method disposes the HttpClient only when it created it; a client passed in by the
        // caller stays open.
        var ownsHttp = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            var url = $"{HttpDropTelegramSender.ApiBase}/bot{token}/getMe";
            using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(FormatApiError(body));

            if (!TryParseGetMe(body, out var identity) || identity is null)
                throw new InvalidOperationException("Telegram не повернув ім’я бота. Перевірте токен.");

            return identity;
        }
        finally
        {
            if (ownsHttp)
                http.Dispose();
        }
    }

    public static void OpenBotChat(string username)
    {
        var url = BuildBotOpenUrl(username);
        // Shell execute opens the link in the system's default handler for it.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public static string FormatApiError(string? body)
    {
        var trimmed = (body ?? "").Trim();
        // Known Bot API error texts are checked in this order and mapped to Ukrainian hints. An
        // empty body gives the "no response" text; any other body is returned with a "Telegram:"
        // prefix.
        if (trimmed.IndexOf("USER_BOT_TO_BOT_DISABLED", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return
                "Це Chat ID бота, не людини. Telegram не дає нашому боту писати іншому боту. "
                + "Вставте свій особистий ID з @userinfobot (число) і спочатку напишіть /start нашому боту.";
        }

        if (trimmed.IndexOf("bot can't initiate conversation", StringComparison.OrdinalIgnoreCase) >= 0
            || trimmed.IndexOf("bot was blocked by the user", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Спочатку напишіть /start нашому боту в Telegram, потім натисніть «Тест».";
        }

        if (trimmed.IndexOf("chat not found", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Такого чату немає. Перевірте Chat ID або @username.";

        if (trimmed.Length == 0)
            return "Telegram не відповів.";

        return $"Telegram: {trimmed}";
    }

    public static DropTelegramTargets LoadTargets()
    {
        var profile = TryReadProfile();
        var token = LoadBotToken();
        // The director chat from the profile is preferred. The director file is used only when the
        // profile value is empty or was rejected as a bot chat.
        var director = NormalizeRecipientChat(profile?.DirectorTelegramChat, token);
        if (director.Length == 0)
            director = NormalizeRecipientChat(ReadDirectorChatFile(), token);

        // The broker chat comes only from the profile; no file fallback exists for it.
        return new DropTelegramTargets
        {
            BrokerChat = NormalizeRecipientChat(profile?.TelegramChat, token),
            DirectorChat = director
        };
    }

    public static string LoadBotToken()
    {
        // The token is taken from the profile, then from the director file, then a fixed literal.
        // The literal is not normalized, so this method never returns an empty string.
        var fromProfile = NormalizeBotToken(TryReadProfile()?.TelegramBotToken);
        if (fromProfile.Length > 0)
            return fromProfile;
        var fromDirector = NormalizeBotToken(ReadDirectorBotToken());
        if (fromDirector.Length > 0)
            return fromDirector;
        return "YOUR_TELEGRAM_BOT_TOKEN";
    }

    public static void SaveDirectorChat(string? chat)
    {
        // Passing a null token with keepExistingBotToken leaves the director file's current token
        // in place.
        SaveDirectorSettings(chat, null, keepExistingBotToken: true);
    }

    public static void SaveDirectorSettings(
        string? chat,
        string? botToken,
        bool keepExistingBotToken = false)
    {
        DropPaths.EnsureRoot();
        var existingToken = ReadDirectorBotToken();
        // When keeping, a valid new token replaces the existing one and anything else keeps the
        // old one. When not keeping, an invalid or empty token is stored as "", which clears it.
        var token = keepExistingBotToken
            ? NormalizeBotToken(botToken).Length > 0 ? NormalizeBotToken(botToken) : existingToken
            : NormalizeBotToken(botToken);
        // The chat is checked against the token being saved, not the one stored before.
        var normalized = NormalizeRecipientChat(chat, token);
        var settings = new DropDirectorTelegramSettings
        {
            Chat = normalized,
            BotToken = token
        };
        // The director file is written first and on its own. Syncing the profile afterwards is
        // best effort, and its failures are swallowed.
        File.WriteAllText(
            DropPaths.DirectorTelegramPath,
            DropJson.ToJson(settings));

        try
        {
            if (!File.Exists(DropPaths.RecipientPath))
                return;

            var profile = JsonSerializer.Deserialize<DropRecipientProfile>(
                File.ReadAllText(DropPaths.RecipientPath),
                DropProtocol.JsonOptions);
            if (profile is null)
                return;

            // The profile's director chat is overwritten even with "" when the chat was rejected.
            profile.DirectorTelegramChat = normalized;
            if (!keepExistingBotToken || NormalizeBotToken(botToken).Length > 0)
                profile.TelegramBotToken = string.IsNullOrWhiteSpace(token) ? profile.TelegramBotToken : token;
            DropRecipientStore.Save(profile);
        }
        catch
        {
            // Окремий файл вже записано.
        }
    }

    public static string ReadDirectorChatFile()
    {
        try
        {
            // Gives "" for a missing file, a missing "chat" key or unreadable JSON. The result is
            // only normalized here; bot filtering is left to NormalizeRecipientChat in callers.
            if (!File.Exists(DropPaths.DirectorTelegramPath))
                return "";

            using var doc = JsonDocument.Parse(File.ReadAllText(DropPaths.DirectorTelegramPath));
            if (doc.RootElement.TryGetProperty("chat", out var chat))
                return NormalizeChat(chat.GetString());
        }
        catch
        {
            // ignore
        }

        return "";
    }

    public static string ReadDirectorBotToken()
    {
        try
        {
            // Gives "" for a missing file, a missing "botToken" key, unreadable JSON or a token
            // that fails NormalizeBotToken.
            if (!File.Exists(DropPaths.DirectorTelegramPath))
                return "";

            using var doc = JsonDocument.Parse(File.ReadAllText(DropPaths.DirectorTelegramPath));
            if (doc.RootElement.TryGetProperty("botToken", out var token))
                return NormalizeBotToken(token.GetString());
        }
        catch
        {
            // ignore
        }

        return "";
    }

    public static string BuildBrokerMessage(DropJournalEntry entry)
    {
        // The broker and director messages currently use the same text.
        return DropArrivalText.FormatTelegram(entry);
    }

    public static string BuildDirectorMessage(DropJournalEntry entry)
    {
        return DropArrivalText.FormatTelegram(entry);
    }

    public static string BuildTestMessage()
    {
        return DropArrivalText.FormatTelegramTest();
    }

    public async Task NotifyDeliveredAsync(
        DropJournalEntry entry,
        DropTelegramTargets? targets = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // When no targets are passed, both chats are loaded from the files on each call.
        var chats = targets ?? LoadTargets();
        var id = (entry.ShipmentId ?? "").Trim();
        // Without a shipment id nothing is sent and nothing is marked.
        if (id.Length == 0) return;

        // The mark is written before sending. If the shipment is already in the broker list,
        // TryMark returns false and the send is skipped.
        if (!string.IsNullOrWhiteSpace(chats.BrokerChat) && TryMark(id, broker: true))
        {
            try
            {
                await _sender.SendAsync(
                        chats.BrokerChat,
                        BuildBrokerMessage(entry),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DropLog.Write($"telegram broker failed: {ex.Message}");
                // Any exception, including cancellation, is logged and not rethrown. The mark is
                // removed so a later call sends again.
                Unmark(id, broker: true);
            }
        }

        // The director send runs whether or not the broker send succeeded.
        if (!string.IsNullOrWhiteSpace(chats.DirectorChat) && TryMark(id, director: true))
        {
            try
            {
                await _sender.SendAsync(
                        chats.DirectorChat,
                        BuildDirectorMessage(entry),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DropLog.Write($"telegram director failed: {ex.Message}");
                Unmark(id, director: true);
            }
        }
    }

    public async Task NotifyDirectorFreshAsync(
        IEnumerable<DropJournalEntry> entries,
        DateTime utcNow,
        CancellationToken cancellationToken = default)
    {
        // The director chat is loaded once for the whole batch.
        var directorChat = LoadTargets().DirectorChat;
        if (string.IsNullOrWhiteSpace(directorChat))
            return;

        foreach (var entry in entries ?? Array.Empty<DropJournalEntry>())
        {
            // Entries without an id or without a delivery time are skipped and not marked.
            if (string.IsNullOrWhiteSpace(entry.ShipmentId) || entry.DeliveredAtUtc == default)
                continue;
            // With utcNow at 12:10, a delivery at 12:04 is 6 minutes old, which is more than 5, so
            // it is marked but not sent. Exactly 5 minutes still sends, and a delivery time after
            // utcNow also sends.
            if (utcNow - entry.DeliveredAtUtc > FreshWindow)
            {
                TryMark(entry.ShipmentId, director: true);
                continue;
            }

            // Only the director target is passed, so the broker is never messaged from here.
            await NotifyDeliveredAsync(
                    entry,
                    new DropTelegramTargets { DirectorChat = directorChat },
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task SendTestAsync(
        string? chat,
        string? botToken = null,
        CancellationToken cancellationToken = default)
    {
        // A valid explicit token is used; otherwise the stored token is used.
        var token = NormalizeBotToken(botToken);
        if (token.Length == 0)
            token = LoadBotToken();
        var normalized = NormalizeChat(chat);
        if (normalized.Length == 0)
            throw new InvalidOperationException("Вкажіть особистий Telegram chat ID.");
        if (IsSenderBotChat(normalized, token))
            throw new InvalidOperationException(SenderBotAsRecipientMessage);
        // A fresh HTTP sender is built only when the caller gave a valid token; otherwise the
        // injected sender is used.
        IDropTelegramSender sender = NormalizeBotToken(botToken).Length > 0
            ? new HttpDropTelegramSender(token)
            : _sender;
        await sender
            .SendAsync(
                normalized,
                BuildTestMessage(),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private bool TryMark(string shipmentId, bool broker = false, bool director = false)
    {
        lock (_sync)
        {
            var doc = LoadNotified();
            var changed = false;
            // With broker set, a shipment id already in the broker list returns false at once,
            // without checking the director list.
            if (broker && AddUnique(doc.Broker, shipmentId))
                changed = true;
            else if (broker)
                return false;

            // With only director set, a shipment id already in the director list returns false.
            // With both flags set, the result follows the broker list.
            if (director && AddUnique(doc.Director, shipmentId))
                changed = true;
            else if (director && !broker)
                return false;

            if (changed)
                SaveNotified(doc);
            // Returns true when a list changed, and also when no flag was given at all.
            return changed || (!broker && !director);
        }
    }

    private void Unmark(string shipmentId, bool broker = false, bool director = false)
    {
        lock (_sync)
        {
            var doc = LoadNotified();
            // Ids are removed regardless of case, and the file is saved even if nothing was
            // removed.
            if (broker)
                doc.Broker.RemoveAll(x => string.Equals(x, shipmentId, StringComparison.OrdinalIgnoreCase));
            if (director)
                doc.Director.RemoveAll(x => string.Equals(x, shipmentId, StringComparison.OrdinalIgnoreCase));
            SaveNotified(doc);
        }
    }

    private DropTelegramNotifiedDocument LoadNotified()
    {
        try
        {
            // A missing, unreadable or invalid file gives an empty document. Every id then counts
            // as not yet announced, and the next save replaces the file.
            if (!File.Exists(_notifiedPath))
                return new DropTelegramNotifiedDocument();
            return JsonSerializer.Deserialize<DropTelegramNotifiedDocument>(
                       File.ReadAllText(_notifiedPath),
                       DropProtocol.JsonOptions)
                   ?? new DropTelegramNotifiedDocument();
        }
        catch
        {
            return new DropTelegramNotifiedDocument();
        }
    }

    private void SaveNotified(DropTelegramNotifiedDocument doc)
    {
        // Creates the parent folder first, so the first save works on a new installation.
        Directory.CreateDirectory(Path.GetDirectoryName(_notifiedPath)!);
        File.WriteAllText(
            _notifiedPath,
            JsonSerializer.Serialize(doc, DropProtocol.JsonOptions));
    }

    private static bool AddUnique(List<string> list, string id)
    {
        // Ids are compared regardless of case, so "A1" and "a1" count as the same shipment.
        if (list.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase)))
            return false;
        list.Add(id);
        return true;
    }

    private static DropRecipientProfile? TryReadProfile()
    {
        try
        {
            // Gives null when the profile is missing or cannot be read; callers then fall back to
            // the director file.
            if (!File.Exists(DropPaths.RecipientPath))
                return null;
            return JsonSerializer.Deserialize<DropRecipientProfile>(
                File.ReadAllText(DropPaths.RecipientPath),
                DropProtocol.JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// The readers look up the JSON keys "chat" and "botToken" with case-sensitive names, so the stored
/// JSON must use exactly those names.
/// </summary>
public sealed class DropDirectorTelegramSettings
{
    public string? Chat { get; set; }
    public string? BotToken { get; set; }
}

/// <summary>
/// Bot identity parsed from a getMe response. Id is kept as text and FirstName may be "".
/// </summary>
public sealed record DropTelegramBotIdentity(
    string Id,
    string Username,
    string FirstName);

public interface IDropTelegramSender
{
    /// <summary>
    /// NotifyDeliveredAsync treats any exception from this method as a failed send and removes the
    /// mark it wrote.
    /// </summary>
    Task SendAsync(string chat, string text, CancellationToken cancellationToken = default);
}

public sealed class HttpDropTelegramSender : IDropTelegramSender
{
    /// <summary>
    /// One client with a 20-second timeout is shared by every instance.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _botToken;

    public HttpDropTelegramSender(string botToken)
    {
        _botToken = botToken;
    }

    /// <summary>
    /// The MILENEX_TELEGRAM_API environment variable, when non-empty, overrides the API base. It is
    /// read on each access, and trailing slashes are removed before paths are added.
    /// </summary>
    public static string ApiBase =>
        (Environment.GetEnvironmentVariable("MILENEX_TELEGRAM_API") is { Length: > 0 } api ? api : "https://api.telegram.org").TrimEnd('/');

    /// <summary>
    /// Derived from the stored token on each access, not from this instance's token.
    /// </summary>
    public static string BotUserId => DropTelegramNotifier.BotUserIdFromToken(DropTelegramNotifier.LoadBotToken());

    public async Task SendAsync(string chat, string text, CancellationToken cancellationToken = default)
    {
        // The body is JSON with "chat_id" and "text", as defined by TelegramMessage below.
        using var response = await Http.PostAsJsonAsync(
                $"{ApiBase}/bot{_botToken}/sendMessage",
                new TelegramMessage(chat, text),
                cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(DropTelegramNotifier.FormatApiError(body));
    }

    private sealed record TelegramMessage(
        [property: JsonPropertyName("chat_id")] string ChatId,
        [property: JsonPropertyName("text")] string Text);
}

public sealed class DropTelegramTargets
{
    public string? BrokerChat { get; set; }
    public string? DirectorChat { get; set; }
}

/// <summary>
/// Stored in the notified file; ids in both lists are compared regardless of case.
/// </summary>
public sealed class DropTelegramNotifiedDocument
{
    public List<string> Broker { get; set; } = new();
    public List<string> Director { get; set; } = new();
}
