/*
 * Builds the readable summary of a delivered shipment from a journal entry. Format gives the plain
 * text, and FormatTelegram puts a header line in front of it for Telegram. IsBrokerNoteFile
 * matches one fixed file name, ignoring case.
 */
using System.Text;

namespace MileNex.Drop;

public static class DropArrivalText
{
    private const string BrokerNoteFileName = "_коментар-брокеру.txt";

    public static bool IsBrokerNoteFile(string? name) =>
        string.Equals(name, BrokerNoteFileName, StringComparison.OrdinalIgnoreCase);

    public static string Format(DropJournalEntry entry)
    {
        var text = new StringBuilder();
        text.AppendLine($"Клієнт: {entry.ClientName} ({entry.ClientCode})");
        text.AppendLine($"Відправник: {entry.SenderName}");
        // A blank or whitespace-only comment leaves out the whole comment line.
        if (!string.IsNullOrWhiteSpace(entry.Comment))
            text.AppendLine($"Коментар: {entry.Comment}");
        text.AppendLine($"Файлів: {entry.FileCount}, {FormatSize(entry.TotalBytes)}");
        foreach (var name in entry.FileNames)
            text.AppendLine($"  • {name}");
        text.AppendLine($"Отримано: {entry.DeliveredAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}");
        return text.ToString();
    }

    public static string FormatTelegram(DropJournalEntry entry) =>
        "MileNex: нова поставка документів" + Environment.NewLine + Format(entry);

    public static string FormatTelegramTest() =>
        "MileNex: тестове повідомлення. Сповіщення про поставки працюють.";

    /// <summary>
    /// Sizes under 1024 are shown in bytes, and larger ones get at most one decimal from the "0.#"
    /// pattern, which uses the current culture's separator. For example, 1536 gives 1.5 КБ, 2048
    /// gives 2 КБ, and 3145728 gives 3 МБ.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} Б",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} КБ",
        _ => $"{bytes / (1024.0 * 1024):0.#} МБ"
    };
}
