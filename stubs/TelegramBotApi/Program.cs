// Stand-in of the Telegram Bot API server (getMe, sendMessage) on 127.0.0.1, for running MileNex.Drop without Telegram.
// Usage: TelegramBotApi PORT BOT_TOKEN BOT_USERNAME [CHAT_THAT_SENT_START ...]
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 3 || !int.TryParse(args[0], out var port) || args[1].IndexOf(':') <= 0)
{
    Console.Error.WriteLine("usage: TelegramBotApi PORT BOT_TOKEN BOT_USERNAME [CHAT ...]");
    return 2;
}

var token = args[1];
var username = args[2];
var startedChats = args.Skip(3).ToHashSet();
var messageId = 0;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Telegram Bot API stand-in on http://127.0.0.1:{port}, bot @{username}");

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url!.AbsolutePath;
    int status;
    object reply;
    if (!path.StartsWith($"/bot{token}/", StringComparison.Ordinal))
    {
        (status, reply) = (401, new { ok = false, error_code = 401, description = "Unauthorized" });
    }
    else if (path.EndsWith("/getMe", StringComparison.Ordinal))
    {
        var id = long.Parse(token[..token.IndexOf(':')]);
        (status, reply) = (200, new { ok = true, result = new { id, is_bot = true, first_name = username, username } });
    }
    else if (path.EndsWith("/sendMessage", StringComparison.Ordinal))
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        JsonNode? body = null;
        // Only a JSON body is read, unlike the real Bot API, which also takes parameters from the
        // query string or a form-encoded body; such calls leave chat empty here and get "chat not
        // found".
        try { body = JsonNode.Parse(reader.ReadToEnd()); } catch (JsonException) { }
        var chat = body?["chat_id"]?.ToString() ?? "";
        var text = body?["text"]?.ToString() ?? "";
        if (startedChats.Contains(chat))
        {
            Console.WriteLine($"sendMessage chat={chat}");
            Console.WriteLine(text);
            (status, reply) = (200, new { ok = true, result = new { message_id = ++messageId, chat = new { id = chat }, text } });
        }
        else
        {
            (status, reply) = (400, new { ok = false, error_code = 400, description = "Bad Request: chat not found" });
        }
    }
    else
    {
        (status, reply) = (404, new { ok = false, error_code = 404, description = "Not Found" });
    }

    var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
