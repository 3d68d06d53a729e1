using System.IO.Compression;
using System.Security.Cryptography;
using MileNex.Drop;
using Xunit;

namespace MileNex.Tests;

public sealed class DropTests : IDisposable
{
    private readonly DropHttpServer _server;
    private readonly DropInvite _invite;
    private readonly string _folder;

    public DropTests()
    {
        // Each test gets its own data root and a free port, so the journal, inbox and settings
        // start empty.
        TestSupport.UseFreshDataRoot();
        _folder = TestSupport.NewFolder();
        var profile = new DropRecipientProfile
        {
            RecipientId = DropCrypto.NewId(),
            RecipientName = "Брокер",
            Port = TestSupport.FreePort(),
            Token = DropCrypto.NewId()
        };
        _server = new DropHttpServer(profile);
        Assert.True(_server.TryStart(out var error), error);
        _invite = new DropInvite { Host = "127.0.0.1", Port = profile.Port, Token = profile.Token };
    }

    public void Dispose() => _server.Dispose();

    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task TwoFilesArriveInInboxAndJournal_ThenGoToArchive()
    {
        var package = DropPackage.Build(
            new[] { WriteFile("invoice.pdf", "рахунок"), WriteFile("cmr.txt", "CMR 42") },
            "ТОВ Ромашка", "12345678", "Олена", "Терміново");

        var health = await DropHttpClient.ProbeAsync(_invite);
        Assert.True(health.Ok, health.Error);
        Assert.Equal("Брокер", health.RecipientName);

        var sent = await DropHttpClient.SendZipAsync(_invite, package.ZipPath, package.Sha256);
        Assert.True(sent.Ok, sent.Error);
        Assert.Equal(package.Manifest.ShipmentId, sent.ShipmentId);

        var entry = Assert.Single(await DropHttpClient.GetJournalAsync(_invite.Host, _invite.Port, _invite.Token));
        Assert.Equal(sent.ShipmentId, entry.ShipmentId);
        Assert.Equal("ТОВ Ромашка", entry.ClientName);
        // File names keep the order they were given to Build.
        Assert.Equal(new[] { "invoice.pdf", "cmr.txt" }, entry.FileNames);

        var inbox = new DropInboxStore();
        Assert.Equal(new[] { sent.ShipmentId! }, inbox.ListReadyShipmentIds());
        // The sender's comment arrives as a note file next to the documents.
        var note = File.ReadAllText(Path.Combine(DropPaths.InboxFiles(sent.ShipmentId!), "_коментар-брокеру.txt"));
        Assert.Contains("Терміново", note);

        var archive = Path.Combine(_folder, "archive");
        inbox.AcceptToArchive(sent.ShipmentId!, archive);
        // Only the two documents reach the archive; the note file is not among them.
        Assert.Equal(new[] { "cmr.txt", "invoice.pdf" }, Directory.GetFiles(archive).Select(Path.GetFileName).Order());
        Assert.Equal("рахунок", File.ReadAllText(Path.Combine(archive, "invoice.pdf")));
        // Accepting a shipment removes it from the ready list.
        Assert.Empty(inbox.ListReadyShipmentIds());
    }

    [Fact]
    public async Task ServerRefusesWrongTokenBadPackageAndUnknownPath()
    {
        var package = DropPackage.Build(new[] { WriteFile("a.txt", "a") }, "К", "1", "С", "");

        var wrongToken = new DropInvite { Host = _invite.Host, Port = _invite.Port, Token = "wrong" };
        var health = await DropHttpClient.ProbeAsync(wrongToken);
        Assert.False(health.Ok);
        // With a wrong token the probe reports "unauthorized" and the send fails.
        Assert.Equal("unauthorized", health.Error);
        Assert.False((await DropHttpClient.SendZipAsync(wrongToken, package.ZipPath, package.Sha256)).Ok);

        // Sixty-four zeros have the length of a SHA-256 hex string but cannot match the real hash.
        var badSha = await DropHttpClient.SendZipAsync(_invite, package.ZipPath, new string('0', 64));
        Assert.False(badSha.Ok);
        Assert.Contains("SHA-256", badSha.Error);

        var noManifest = Path.Combine(_folder, "bare.zip");
        using (var zip = ZipFile.Open(noManifest, ZipArchiveMode.Create))
            zip.CreateEntry("a.txt");
        // This hex is upper case; the failure asserted below is the missing manifest, not the
        // hash.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(noManifest)));
        var bare = await DropHttpClient.SendZipAsync(_invite, noManifest, sha);
        Assert.False(bare.Ok);
        Assert.Contains("manifest.json", bare.Error);

        // Failed sends leave nothing in the inbox or the journal.
        Assert.Empty(new DropInboxStore().ListReadyShipmentIds());
        Assert.Empty(await DropHttpClient.GetJournalAsync(_invite.Host, _invite.Port, _invite.Token));

        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, DropProtocol.BuildUrl(_invite.Host, _invite.Port, "/v1/unknown"));
        // A valid token on an unknown path gets 404, which is distinct from the authorization
        // failure above.
        request.Headers.Add("X-Md-Drop-Token", _invite.Token);
        using var response = await http.SendAsync(request);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
    }
}
