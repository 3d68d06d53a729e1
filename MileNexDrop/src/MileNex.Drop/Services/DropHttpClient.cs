/*
 * Sends requests from a sender to a drop recipient over plain HTTP. There are three calls: a
 * token-authenticated health probe, a zip upload that carries its SHA-256 in a header, and a
 * journal fetch. Each call builds its own short-lived HttpClient through CreateHttp with a
 * call-specific timeout, sends the token in X-Md-Drop-Token and reads the whole response body as
 * text. ProbeAsync and SendZipAsync turn every exception into a result with Ok false and the
 * exception message, while GetJournalAsync lets failures propagate. TryReadError extracts the
 * server's error text for the last two.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace MileNex.Drop;

public static class DropHttpClient
{
    public static async Task<DropHealthResponse> ProbeAsync(DropInvite invite, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Four seconds unless the caller passes a timeout, so an unreachable recipient fails
            // quickly.
            using var http = CreateHttp(timeout ?? TimeSpan.FromSeconds(4));
            using var request = new HttpRequestMessage(HttpMethod.Get, DropProtocol.BuildUrl(invite.Host, invite.Port, "/v1/health"));
            request.Headers.TryAddWithoutValidation("X-Md-Drop-Token", invite.Token);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var health = DropJson.Parse<DropHealthResponse>(json) ?? new DropHealthResponse();
            // A non-success status overrides an ok true in the body, and a 200 whose body says ok
            // false stays failed. For example, a 500 whose body parses without an error field ends
            // with Error "HTTP 500".
            health.Ok = response.IsSuccessStatusCode && health.Ok;
            if (!health.Ok && string.IsNullOrWhiteSpace(health.Error))
                health.Error = $"HTTP {(int)response.StatusCode}";
            return health;
        }
        catch (Exception ex)
        {
            // Connection failures, timeouts, cancellation and parse errors all come back as Ok
            // false rather than being thrown.
            return new DropHealthResponse { Ok = false, Error = ex.Message };
        }
    }

    public static async Task<DropSendResult> SendZipAsync(
        DropInvite invite,
        string zipPath,
        string sha256,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Ten minutes, because the whole upload and the response must finish inside this
            // single timeout.
            using var http = CreateHttp(TimeSpan.FromMinutes(10));
            await using var file = File.OpenRead(zipPath);
            // The zip is streamed from disk as the request body rather than loaded into memory.
            using var content = new StreamContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            using var request = new HttpRequestMessage(HttpMethod.Post, DropProtocol.BuildUrl(invite.Host, invite.Port, "/v1/drop"));
            // Expect: 100-continue is switched off here and in CreateHttp, so the body follows the
            // headers without waiting for an interim response.
            request.Headers.ExpectContinue = false;
            request.Headers.TryAddWithoutValidation("X-Md-Drop-Token", invite.Token);
            // The recipient passes this hash to its unpack step as the expected value for the
            // package.
            request.Headers.TryAddWithoutValidation("X-Md-Drop-Sha256", sha256);
            request.Content = content;

            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new DropSendResult { Ok = false, Error = TryReadError(json) ?? $"HTTP {(int)response.StatusCode}" };

            // An empty success body is treated as {}, so the result is still Ok, with a null
            // ShipmentId.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var shipment = doc.RootElement.TryGetProperty("shipmentId", out var id) ? id.GetString() : null;
            return new DropSendResult { Ok = true, ShipmentId = shipment };
        }
        catch (Exception ex)
        {
            return new DropSendResult { Ok = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Unlike the other two calls, this one throws. A non-success status raises
    /// InvalidOperationException with the server's error text, transport exceptions propagate
    /// unchanged, and a missing Items list becomes an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<DropJournalEntry>> GetJournalAsync(string host, int port, string token, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        using var http = CreateHttp(timeout ?? TimeSpan.FromSeconds(8));
        using var request = new HttpRequestMessage(HttpMethod.Get, DropProtocol.BuildUrl(host, port, "/v1/journal"));
        request.Headers.TryAddWithoutValidation("X-Md-Drop-Token", token);
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(TryReadError(json) ?? $"HTTP {(int)response.StatusCode}");
        var doc = DropJson.Parse<DropJournalDocument>(json) ?? new DropJournalDocument();
        return doc.Items ?? new List<DropJournalEntry>();
    }

    private static HttpClient CreateHttp(TimeSpan timeout) => new()
    {
        Timeout = timeout,
        DefaultRequestHeaders = { ExpectContinue = false }
    };

    /// <summary>
    /// Returns the error property of a JSON object body, otherwise the trimmed raw body, otherwise
    /// null when the body is blank. For example, {"error":"unauthorized"} gives "unauthorized", a
    /// non-JSON page gives its text, and an empty body gives null so callers fall back to "HTTP
    /// nnn". Parse failures and non-object roots land in the catch.
    /// </summary>
    private static string? TryReadError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var e))
                return e.GetString();
        }
        catch { }
        return string.IsNullOrWhiteSpace(json) ? null : json.Trim();
    }
}
