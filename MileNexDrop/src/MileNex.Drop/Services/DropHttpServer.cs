/*
 * Runs a minimal HTTP/1.1 server on a raw TcpListener that receives drop packages for a single
 * recipient profile. TryStart binds the port on all interfaces and starts AcceptLoopAsync, which
 * hands each connection to HandleClientAsync on its own task; Dispose cancels the shared token and
 * stops the listener. HandleClientAsync reads only the header block, answers 100 Continue when
 * asked and checks the token against the profile. It then routes GET /v1/health, GET /v1/journal
 * and POST /v1/drop, writing at most one JSON response per connection. ReceiveDropAsync stores the
 * body in a temporary folder, unpacks it against the expected hash header, copies the results into
 * the inbox, marks the shipment ready, journals it and raises Received.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MileNex.Drop;

public sealed class DropHttpServer : IDisposable
{
    private readonly DropRecipientProfile _profile;
    private readonly DropJournalStore _journal;
    private readonly DropInboxStore _inbox;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public DropHttpServer(DropRecipientProfile profile, DropJournalStore? journal = null, DropInboxStore? inbox = null)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _journal = journal ?? new DropJournalStore();
        _inbox = inbox ?? new DropInboxStore();
        // A non-positive profile port falls back to 17890, so Port 0 listens on 17890 and not on a
        // random port.
        Port = profile.Port > 0 ? profile.Port : 17890;
    }

    public int Port { get; }
    public bool IsListening { get; private set; }

    /// <summary>
    /// Raised on the connection's task after a drop is stored and journaled. Handler exceptions are
    /// swallowed, so they cannot turn a stored drop into an error response.
    /// </summary>
    public event Action<DropJournalEntry>? Received;

    /// <summary>
    /// Returns true at once while already listening. On failure it returns false with a localized
    /// message naming the port, for example when another process already holds it.
    /// </summary>
    public bool TryStart(out string error)
    {
        error = "";
        if (IsListening)
            return true;
        try
        {
            var listener = new TcpListener(IPAddress.Any, Port);
            // ReuseAddress is set before Start so that a restart can rebind the port while old
            // connections still linger.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listener = listener;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));
            IsListening = true;
            // The firewall rule is attempted only after a successful start, and its outcome never
            // affects the return value.
            TryAllowFirewall(Port);
            return true;
        }
        catch (Exception ex)
        {
            error = $"Прийом поставок: порт {Port} — {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Stopping the listener makes a pending accept fail, which together with the cancelled token
    /// ends the loop. Connections already handed off continue until their token-aware awaits
    /// observe the cancellation.
    /// </summary>
    public void Dispose()
    {
        IsListening = false;
        try
        {
            _cts?.Cancel();
            _listener?.Stop();
        }
        catch { }
        _listener = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Captures the listener once, so Dispose nulling the field cannot cause a null dereference
        // inside the loop.
        var listener = _listener;
        if (listener == null)
            return;
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                // WaitAsync lets cancellation end the wait even though AcceptTcpClientAsync is
                // called without a token.
                client = await listener.AcceptTcpClientAsync().WaitAsync(ct).ConfigureAwait(false);
                var captured = client;
                // The handler task is not awaited, so a slow upload never blocks accepting the
                // next connection.
                _ = Task.Run(() => HandleClientAsync(captured, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket error while still running is skipped, and the loop goes back to
                // accepting.
                if (ct.IsCancellationRequested)
                    break;
            }
            catch
            {
                client?.Dispose();
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using var stream = client.GetStream();
                stream.ReadTimeout = 120_000;
                stream.WriteTimeout = 30_000;

                // Read HTTP headers only; do not touch body until after token check (curl -H Expect: 100-continue support).
                var headerBytes = await ReadUntilAsync(stream, Encoding.ASCII.GetBytes("\r\n\r\n"), 65536, ct).ConfigureAwait(false);
                // A peer that closes before sending anything gets no response at all.
                if (headerBytes is null or { Length: 0 })
                    return;

                var headerText = Encoding.ASCII.GetString(headerBytes);
                if (!TryParseHeaders(headerText, out var method, out var path, out var headers, out var contentLength, out var expectContinue))
                {
                    await WriteJsonAsync(stream, 400, new { ok = false, error = "bad request" }, ct).ConfigureAwait(false);
                    return;
                }

                // The interim 100 Continue goes out before the token check, so a waiting client
                // sends its body either way. A rejected body is then drained below.
                if (expectContinue)
                {
                    var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    await stream.WriteAsync(cont, ct).ConfigureAwait(false);
                    await stream.FlushAsync(ct).ConfigureAwait(false);
                }

                headers.TryGetValue("x-md-drop-token", out var token);
                // A bad or missing token drains up to 1 MiB of any announced body before the 401
                // is written.
                if (!DropCrypto.TokenEquals(token, _profile.Token))
                {
                    if (contentLength > 0)
                        await DrainAsync(stream, contentLength, ct).ConfigureAwait(false);
                    await WriteJsonAsync(stream, 401, new { ok = false, error = "unauthorized" }, ct).ConfigureAwait(false);
                    return;
                }

                if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                    path.Equals("/v1/health", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteJsonAsync(stream, 200, new DropHealthResponse
                    {
                        Ok = true,
                        RecipientId = _profile.RecipientId,
                        RecipientName = _profile.RecipientName,
                        MachineName = Environment.MachineName
                    }, ct).ConfigureAwait(false);
                    return;
                }

                if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                    path.Equals("/v1/journal", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole journal is returned in one response, without paging.
                    await WriteJsonAsync(stream, 200, new DropJournalDocument { Items = _journal.List().ToList() }, ct).ConfigureAwait(false);
                    return;
                }

                if (method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                    path.Equals("/v1/drop", StringComparison.OrdinalIgnoreCase))
                {
                    // The body is still unread at this point, so ReceiveDropAsync takes exactly
                    // Content-Length bytes straight from the stream. A missing hash header passes
                    // null.
                    headers.TryGetValue("x-md-drop-sha256", out var expectedSha);
                    var (status, payload) = await ReceiveDropAsync(stream, contentLength, expectedSha, ct).ConfigureAwait(false);
                    await WriteJsonAsync(stream, status, payload, ct).ConfigureAwait(false);
                    return;
                }

                // Unknown routes also drain an announced body before answering 404.
                if (contentLength > 0)
                    await DrainAsync(stream, contentLength, ct).ConfigureAwait(false);
                await WriteJsonAsync(stream, 404, new { ok = false, error = "not found" }, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, including a peer disconnecting mid-response, is only logged; the
                // using block still closes the socket.
                DropLog.Write($"handle: {ex.Message}");
            }
        }
    }
    /// <summary>
    /// Returns the status and payload instead of writing them, so the caller emits the single
    /// response. The announced length is checked before anything is read: 0 gives 400 and more than
    /// 512 MiB gives 413, so a 600 MiB upload is refused unread.
    /// </summary>
    private async Task<(int status, object payload)> ReceiveDropAsync(NetworkStream stream, int contentLength, string? expectedSha, CancellationToken ct)
    {
        if (contentLength <= 0)
            return (400, new { ok = false, error = "empty body" });
        if (contentLength > 512L * 1024 * 1024)
            return (413, new { ok = false, error = "package too large" });

        DropPaths.EnsureRoot();
        // Each upload gets its own _partial- folder, so concurrent uploads do not collide and the
        // finally block can remove it whatever the outcome.
        var tempDir = Path.Combine(DropPaths.InboxRoot, "_partial-" + DropCrypto.NewId());
        Directory.CreateDirectory(tempDir);
        var zipPath = Path.Combine(tempDir, "package.zip");
        try
        {
            // Body was not read in HandleClient (token validated first).
            await using (var output = File.Create(zipPath))
            {
                var remaining = contentLength;
                var buffer = new byte[64 * 1024];
                while (remaining > 0)
                {
                    // Never reads past the declared length, leaving any further bytes unread. For
                    // example, 150000 bytes arriving in full chunks takes reads of 65536, 65536
                    // and 18928.
                    var need = Math.Min(buffer.Length, remaining);
                    var n = await stream.ReadAsync(buffer.AsMemory(0, need), ct).ConfigureAwait(false);
                    if (n <= 0)
                        break;
                    await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    remaining -= n;
                }
                // A peer that closes early leaves remaining above zero and yields 400; the partial
                // folder is still deleted in finally.
                if (remaining != 0)
                    return (400, new { ok = false, error = "incomplete upload" });
            }

            var extractFolder = Path.Combine(tempDir, "files");
            // The manifest returned by Unpack supplies the ShipmentId that names the inbox folder.
            var unpack = DropPackage.Unpack(zipPath, extractFolder, expectedSha);
            var shipmentId = unpack.Manifest.ShipmentId;
            var shipmentDir = DropPaths.InboxShipment(shipmentId);
            // A repeat delivery of the same shipment id replaces the earlier inbox folder entirely
            // rather than merging into it.
            if (Directory.Exists(shipmentDir))
                Directory.Delete(shipmentDir, recursive: true);
            Directory.CreateDirectory(shipmentDir);
            File.Copy(zipPath, Path.Combine(shipmentDir, "package.zip"), overwrite: true);
            var filesDir = DropPaths.InboxFiles(shipmentId);
            Directory.CreateDirectory(filesDir);
            // Only files directly inside the extract folder are copied, flattened into filesDir.
            foreach (var file in Directory.EnumerateFiles(extractFolder))
                File.Copy(file, Path.Combine(filesDir, Path.GetFileName(file)), overwrite: true);
            // The ready marker is written only after the zip and files are in place, and
            // ListReadyShipmentIds selects folders by that marker.
            _inbox.MarkReady(shipmentId);

            var entry = new DropJournalEntry
            {
                ShipmentId = shipmentId,
                RecipientId = _profile.RecipientId,
                RecipientName = _profile.RecipientName,
                ClientName = unpack.Manifest.ClientName,
                ClientCode = unpack.Manifest.ClientCode,
                SenderName = unpack.Manifest.SenderName,
                Comment = unpack.Manifest.Comment,
                DeliveredAtUtc = DateTime.UtcNow,
                Status = "delivered",
                FileCount = unpack.Manifest.Files.Count,
                TotalBytes = unpack.Manifest.Files.Sum(f => f.Size),
                FileNames = unpack.Manifest.Files.Select(f => f.Name).ToList(),
                MachineName = Environment.MachineName
            };
            // The journal entry is recorded before the arrival note and the event. Both of those
            // are wrapped so that their failures cannot fail the request.
            _journal.AppendDelivered(entry);
            try
            {
                File.WriteAllText(
                    Path.Combine(filesDir, "_коментар-брокеру.txt"),
                    DropArrivalText.Format(entry),
                    Encoding.UTF8);
            }
            catch
            {
            }
            try
            {
                Received?.Invoke(entry);
            }
            catch
            {
            }

            return (200, new { ok = true, shipmentId });
        }
        catch (Exception ex)
        {
            // Any failure while unpacking or copying comes back as 400 carrying the exception
            // message.
            return (400, new { ok = false, error = ex.Message });
        }
        finally
        {
            // Runs on every path, including the early incomplete-upload return, so no temporary
            // folder is left behind unless deletion itself fails.
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Parses the request line and header fields from the raw header block. For example, "POST
    /// /v1/drop?x=1 HTTP/1.1" yields method POST and path /v1/drop. Names are case-insensitive and
    /// a repeated header keeps its last value. A negative Content-Length becomes 0, a non-numeric
    /// one is ignored, and lines with no colon after a name are skipped.
    /// </summary>
    internal static bool TryParseHeaders(string headerText, out string method, out string path, out Dictionary<string, string> headers, out int contentLength, out bool expectContinue)
    {
        method = "";
        path = "";
        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        contentLength = 0;
        expectContinue = false;

        var lines = headerText.Split("\r\n");
        if (lines.Length == 0) return false;
        var first = lines[0].Split(' ');
        // A request line without at least a method and a path fails the parse, which leads to the
        // 400 response.
        if (first.Length < 2) return false;
        method = first[0];
        path = first[1];
        var q = path.IndexOf('?', StringComparison.Ordinal);
        if (q >= 0) path = path[..q];

        foreach (var line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var c = line.IndexOf(':');
            if (c <= 0) continue;
            var key = line[..c].Trim();
            var val = line[(c + 1)..].Trim();
            headers[key] = val;
            if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out var len))
                contentLength = Math.Max(0, len);
            if (key.Equals("Expect", StringComparison.OrdinalIgnoreCase) &&
                val.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
                expectContinue = true;
        }
        return true;
    }

    /// <summary>
    /// Discards at most 1 MiB however large the announced length; a 5 MiB body reads 1 MiB and
    /// stops. An early close simply ends the loop.
    /// </summary>
    private static async Task DrainAsync(NetworkStream stream, int contentLength, CancellationToken ct)
    {
        var remaining = Math.Min(contentLength, 1024 * 1024);
        var buffer = new byte[16 * 1024];
        while (remaining > 0)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), ct).ConfigureAwait(false);
            if (n <= 0)
                break;
            remaining -= n;
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing after the marker is consumed, leaving the body intact in
    /// the stream for later reads. It stops at the marker, at end of stream or at maxBytes. In the
    /// last two cases the bytes read so far are returned, or null if there were none.
    /// </summary>
    private static async Task<byte[]?> ReadUntilAsync(NetworkStream stream, byte[] marker, int maxBytes, CancellationToken ct)
    {
        await using var ms = new MemoryStream();
        var one = new byte[1];
        while (ms.Length < maxBytes)
        {
            var n = await stream.ReadAsync(one, ct).ConfigureAwait(false);
            if (n <= 0) break;
            ms.WriteByte(one[0]);
            if (ms.Length >= marker.Length)
            {
                // GetBuffer avoids a copy; only the last marker.Length bytes, which lie within
                // ms.Length, are compared.
                var buf = ms.GetBuffer();
                var start = (int)ms.Length - marker.Length;
                var ok = true;
                for (var i = 0; i < marker.Length; i++)
                {
                    if (buf[start + i] != marker[i])
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok)
                    return ms.ToArray();
            }
        }
        return ms.Length == 0 ? null : ms.ToArray();
    }

    /// <summary>
    /// Every response carries the exact UTF-8 byte length of the JSON and closes the connection.
    /// Codes outside the mapped set get the reason text Error.
    /// </summary>
    private static async Task WriteJsonAsync(NetworkStream stream, int status, object payload, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(payload, DropProtocol.JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        var statusText = status switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            413 => "Payload Too Large",
            _ => "Error"
        };
        var head = $"HTTP/1.1 {status} {statusText}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        var headBytes = Encoding.ASCII.GetBytes(head);
        await stream.WriteAsync(headBytes, ct).ConfigureAwait(false);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds an inbound allow rule through netsh and waits up to 4 seconds for it; any failure to
    /// start it is ignored.
    /// </summary>
    private static void TryAllowFirewall(int port)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall add rule name=\"MileNex Client Drop\" dir=in action=allow protocol=TCP localport={port} profile=any",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(4000);
        }
        catch { }
    }
}
