/*
 * Runs the receiving service. It loads the recipient profile, or creates and saves one, then
 * starts the HTTP server and hands each received shipment to the Telegram notifier. It blocks
 * until Ctrl+C and returns 0. It returns 1 with the error on stderr if the server cannot start.
 */
using System.Text;

namespace MileNex.Drop;

internal static class Program
{
    private static int Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);

        var profile = DropRecipientStore.Load();
        if (profile == null)
        {
            // On first run, new ids are generated and saved before the server starts, so later
            // runs reuse the same token and port 17890.
            profile = new DropRecipientProfile
            {
                RecipientId = DropCrypto.NewId(),
                RecipientName = Environment.MachineName,
                Port = 17890,
                Token = DropCrypto.NewId()
            };
            DropRecipientStore.Save(profile);
        }

        using var server = new DropHttpServer(profile);
        var notifier = new DropTelegramNotifier();
        // The notification task is discarded, so the Received handler does not wait for Telegram.
        server.Received += entry => _ = notifier.NotifyDeliveredAsync(entry);
        if (!server.TryStart(out var error))
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        Console.WriteLine($"Прийом поставок: порт {server.Port}, токен {profile.Token}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination lets Main return normally, so the using
            // declarations dispose the server and the event.
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}
