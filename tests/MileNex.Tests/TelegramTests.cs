using MileNex.Drop;
using Xunit;

namespace MileNex.Tests;

public sealed class TelegramBotApiStandIn : IDisposable
{
    public const string BotToken = "123456789:AAHstandin-secret-token";
    public const string BrokerChat = "1111";
    public const string DirectorChat = "2222";

    public TelegramBotApiStandIn()
    {
        ApiBase = $"http://127.0.0.1:{TestSupport.FreePort()}";
        Process = new RunningProcess("dotnet",
            new[] { Path.Combine(AppContext.BaseDirectory, "TelegramBotApi.dll"), ApiBase.Split(':')[2], BotToken, "milenex_test_bot", BrokerChat, DirectorChat });
        Process.WaitFor(lines => lines.Any(l => l.Contains("stand-in")));
        Environment.SetEnvironmentVariable("MILENEX_TELEGRAM_API", ApiBase);
    }

    public string ApiBase { get; }
    public RunningProcess Process { get; }

    /// <summary>
    /// Counts only lines that match exactly, so other output about the same chat is not counted.
    /// </summary>
    public int Sent(string chat) => Process.Lines.Count(l => l == "sendMessage chat=" + chat);

    public void Dispose() => Process.Dispose();
}

public sealed class TelegramTests : IClassFixture<TelegramBotApiStandIn>
{
    private readonly TelegramBotApiStandIn _api;

    public TelegramTests(TelegramBotApiStandIn api)
    {
        _api = api;
        // xUnit builds a new test class instance per test, so each test starts with its own empty
        // data root while sharing the fixture.
        TestSupport.UseFreshDataRoot();
    }

    /// <summary>
    /// Each call creates a new ShipmentId, so every built entry is a separate shipment.
    /// </summary>
    private static DropJournalEntry Entry(DateTime deliveredAtUtc) => new()
    {
        ShipmentId = DropCrypto.NewId(),
        ClientName = "ТОВ Ромашка",
        ClientCode = "12345678",
        DeliveredAtUtc = deliveredAtUtc,
        FileCount = 1,
        FileNames = { "invoice.pdf" }
    };

    [Fact]
    public async Task DeliveredShipmentTellsBrokerAndDirectorOnce_ThroughTheRunningService()
    {
        // This root replaces the constructor's one. It is passed to the child service through
        // XDG_DATA_HOME so the service reads the recipient.json saved below.
        var dataRoot = TestSupport.UseFreshDataRoot();
        var profile = new DropRecipientProfile
        {
            RecipientId = "r1",
            RecipientName = "Брокер",
            Port = TestSupport.FreePort(),
            Token = DropCrypto.NewId(),
            TelegramChat = TelegramBotApiStandIn.BrokerChat,
            DirectorTelegramChat = TelegramBotApiStandIn.DirectorChat,
            TelegramBotToken = TelegramBotApiStandIn.BotToken
        };
        DropRecipientStore.Save(profile);
        using var service = new RunningProcess("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "MileNex.Drop.dll") },
            new Dictionary<string, string> { ["XDG_DATA_HOME"] = dataRoot, ["MILENEX_TELEGRAM_API"] = _api.ApiBase });
        // The service prints its token once the server has started, which shows it is ready to
        // receive.
        service.WaitFor(lines => lines.Any(l => l.Contains(profile.Token)));

        var file = Path.Combine(TestSupport.NewFolder(), "invoice.pdf");
        File.WriteAllText(file, "рахунок");
        var package = DropPackage.Build(new[] { file }, "ТОВ Ромашка", "12345678", "Олена", "Терміново");
        var invite = new DropInvite { Host = "127.0.0.1", Port = profile.Port, Token = profile.Token };
        // Counts are read before sending, because earlier tests may already have sent to these
        // chats.
        var (broker, director) = (_api.Sent(TelegramBotApiStandIn.BrokerChat), _api.Sent(TelegramBotApiStandIn.DirectorChat));

        Assert.True((await DropHttpClient.SendZipAsync(invite, package.ZipPath, package.Sha256)).Ok);
        // Waits until both the broker chat and the director chat have received a new message.
        _api.Process.WaitFor(_ => _api.Sent(TelegramBotApiStandIn.BrokerChat) > broker && _api.Sent(TelegramBotApiStandIn.DirectorChat) > director);
        Assert.Contains(_api.Process.Lines, l => l.Contains("ТОВ Ромашка (12345678)"));

        // The same package is sent a second time. After a pause, each chat must still have exactly
        // one new message, so a resent shipment is not announced again.
        Assert.True((await DropHttpClient.SendZipAsync(invite, package.ZipPath, package.Sha256)).Ok);
        await Task.Delay(1500);
        Assert.Equal(broker + 1, _api.Sent(TelegramBotApiStandIn.BrokerChat));
        Assert.Equal(director + 1, _api.Sent(TelegramBotApiStandIn.DirectorChat));
    }

    [Fact]
    public async Task RefusedSendIsLoggedAndTriedAgain_SentOneNeverRepeats()
    {
        // Uses an HTTP sender built with the token directly, not settings loaded from disk.
        var notifier = new DropTelegramNotifier(new HttpDropTelegramSender(TelegramBotApiStandIn.BotToken));
        var entry = Entry(DateTime.UtcNow);
        var before = _api.Sent(TelegramBotApiStandIn.BrokerChat);

        await notifier.NotifyDeliveredAsync(entry, new DropTelegramTargets { BrokerChat = "9999" });
        Assert.Contains("Такого чату немає", File.ReadAllText(DropPaths.LogPath));

        var targets = new DropTelegramTargets { BrokerChat = TelegramBotApiStandIn.BrokerChat };
        // After the refused attempt, the first successful try sends one message and the repeat
        // sends none.
        await notifier.NotifyDeliveredAsync(entry, targets);
        await notifier.NotifyDeliveredAsync(entry, targets);
        Assert.Equal(before + 1, _api.Sent(TelegramBotApiStandIn.BrokerChat));
    }

    [Fact]
    public async Task DirectorHearsOnlyOfFreshEntries_FromSavedSettings()
    {
        // A profile must exist here, because saving director settings also writes
        // DirectorTelegramChat into it, as the last assertion of this block checks.
        DropRecipientStore.Save(new DropRecipientProfile { RecipientId = "r1", Port = 17890, Token = "t" });
        // A t.me link with a numeric tail normalises to the bare id "2222". A name tail becomes
        // "@name", as NormalizeChat shows below.
        DropTelegramNotifier.SaveDirectorSettings("https://t.me/" + TelegramBotApiStandIn.DirectorChat, TelegramBotApiStandIn.BotToken);
        Assert.Equal(TelegramBotApiStandIn.DirectorChat, DropTelegramNotifier.LoadTargets().DirectorChat);
        Assert.Equal(TelegramBotApiStandIn.BotToken, DropTelegramNotifier.LoadBotToken());
        Assert.Equal(TelegramBotApiStandIn.DirectorChat, DropRecipientStore.Load()!.DirectorTelegramChat);

        var notifier = new DropTelegramNotifier();
        var now = DateTime.UtcNow;
        var fresh = Entry(now.AddMinutes(-1));
        // Placed one minute outside FreshWindow, so only the fresh entry is reported.
        var old = Entry(now - DropTelegramNotifier.FreshWindow - TimeSpan.FromMinutes(1));
        var before = _api.Sent(TelegramBotApiStandIn.DirectorChat);

        await notifier.NotifyDirectorFreshAsync(new[] { fresh, old }, now);
        Assert.Equal(before + 1, _api.Sent(TelegramBotApiStandIn.DirectorChat));

        // Even when judged at its own delivery time, the old entry still sends no message.
        await notifier.NotifyDirectorFreshAsync(new[] { old }, old.DeliveredAtUtc);
        Assert.Equal(before + 1, _api.Sent(TelegramBotApiStandIn.DirectorChat));
    }

    [Fact]
    public async Task TestMessageGoesToAPersonAndIsRefusedForEmptyBotOrUnknownChat()
    {
        var notifier = new DropTelegramNotifier();
        var token = TelegramBotApiStandIn.BotToken;

        // A blank chat is refused. "123456789" is the number before the token's colon, so it is
        // refused with the message for the sender bot as recipient. Chat 9999 gives the formatted
        // API error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => notifier.SendTestAsync(" ", token));
        var own = await Assert.ThrowsAsync<InvalidOperationException>(() => notifier.SendTestAsync("123456789", token));
        Assert.Equal(DropTelegramNotifier.SenderBotAsRecipientMessage, own.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => notifier.SendTestAsync("9999", token));
        Assert.Equal(DropTelegramNotifier.FormatApiError("Bad Request: chat not found"), unknown.Message);

        await notifier.SendTestAsync(TelegramBotApiStandIn.BrokerChat, token);
        Assert.Contains(DropTelegramNotifier.BuildTestMessage(), _api.Process.Lines);
        Assert.Equal("milenex_test_bot", (await DropTelegramNotifier.GetMeAsync("bot" + token)).Username);
    }

    [Fact]
    public void TokensAndChatsAreNormalised()
    {
        // Spaces and a leading "bot" are stripped. A non-numeric id before the colon, or a
        // too-short part after it, gives an empty string.
        Assert.Equal("123456789:AAHsecret-token", DropTelegramNotifier.NormalizeBotToken(" bot123456789:AAHsecret-token "));
        Assert.Equal("", DropTelegramNotifier.NormalizeBotToken("abc:AAHsecret-token"));
        Assert.Equal("", DropTelegramNotifier.NormalizeBotToken("123456789:short"));

        // A t.me link or a bare name becomes "@name", while a trimmed numeric id such as "-100123"
        // is kept as is.
        Assert.Equal("@broker", DropTelegramNotifier.NormalizeChat("https://t.me/broker"));
        Assert.Equal("@broker", DropTelegramNotifier.NormalizeChat("broker"));
        Assert.Equal("-100123", DropTelegramNotifier.NormalizeChat(" -100123 "));

        // A recipient chat equal to the bot's own numeric id is rejected as empty, while any other
        // id passes.
        Assert.Equal("", DropTelegramNotifier.NormalizeRecipientChat("123456789", "123456789:AAHsecret-token"));
        Assert.Equal("555", DropTelegramNotifier.NormalizeRecipientChat("555", "123456789:AAHsecret-token"));
    }
}
