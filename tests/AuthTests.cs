using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Selnorex.WebMini.Tests;

/// <summary>The client talks to a listener on this machine, which each test answers itself.</summary>
public sealed class AuthTests : IDisposable
{
    private readonly HttpListener listener = new();

    public AuthTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string origin = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(origin);
        listener.Start();
        Environment.SetEnvironmentVariable("WEBMINI_API_ORIGIN", origin);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WEBMINI_API_ORIGIN", null);
        listener.Close();
    }

    /// <summary>Answers the next request and returns it with its body.</summary>
    private async Task<(HttpListenerRequest Request, string Body)> Answer(int status, string json)
    {
        HttpListenerContext context = await listener.GetContextAsync();
        string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        return (context.Request, body);
    }

    [Fact]
    public async Task SignInGoesFromQrToToken()
    {
        using var auth = new WebMiniAuth();
        var create = auth.CreateQr(CancellationToken.None);
        var (request, body) = await Answer(200,
            "{\"scene\":\"a b&c\",\"image\":\"data:image/png;base64,iVBORw==\",\"expires_in\":120}");
        Assert.Equal("POST /v1/wx/qrcode", request.HttpMethod + " " + request.RawUrl);
        Assert.Equal("webmini", JsonDocument.Parse(body).RootElement.GetProperty("app").GetString());
        var (scene, png, expires) = await create;
        Assert.Equal("a b&c", scene);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png);
        Assert.Equal(120, expires);

        var waiting = auth.PollQr(scene, CancellationToken.None);
        Assert.Equal("/v1/wx/poll?scene=a%20b%26c", (await Answer(200, "{\"status\":\"waiting\",\"ticket\":7}")).Request.RawUrl);
        Assert.Equal(("waiting", null), await waiting);
        var confirmed = auth.PollQr(scene, CancellationToken.None);
        await Answer(200, "{\"status\":\"confirmed\",\"ticket\":\"t-1\"}");
        Assert.Equal(("confirmed", "t-1"), await confirmed);

        var exchange = auth.ExchangeQr("t-1", CancellationToken.None);
        (request, body) = await Answer(200, "{\"token\":\"tok\"}");
        Assert.Equal("/v1/wx/exchange", request.RawUrl);
        Assert.Equal("t-1", JsonDocument.Parse(body).RootElement.GetProperty("ticket").GetString());
        Assert.Equal("tok", await exchange);
    }

    [Fact]
    public async Task QrExpiryDefaultsAndIsClampedAndImageMustBeBase64()
    {
        using var auth = new WebMiniAuth();
        foreach (var (field, want) in new[] { ("", 300), (",\"expires_in\":\"60\"", 300), (",\"expires_in\":0", 1), (",\"expires_in\":9999", 600) })
        {
            var create = auth.CreateQr(CancellationToken.None);
            await Answer(200, "{\"scene\":\"s\",\"image\":\"AQID\"" + field + "}");
            Assert.Equal(want, (await create).Item3);
        }
        var broken = auth.CreateQr(CancellationToken.None);
        await Answer(200, "{\"scene\":\"s\",\"image\":\"data:image/png;base64,not base64!\"}");
        await Assert.ThrowsAsync<AuthProtocolException>(() => broken);
    }

    [Fact]
    public async Task EntitlementRefusesAFailedStatus()
    {
        using var auth = new WebMiniAuth();
        var call = auth.Entitlement("tok", null, CancellationToken.None);
        var (request, _) = await Answer(401, "{}");
        Assert.Equal("GET /v2/entitlement?product=window", request.HttpMethod + " " + request.RawUrl);
        Assert.Equal("Bearer tok", request.Headers["Authorization"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<WebMiniHttpException>(() => call)).Status);
    }

    [Fact]
    public async Task WellFormedEnvelopeWithoutTheVendorsSignatureIsRefused()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string Time(TimeSpan shift) => (now + shift).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        string envelope = "{\"protected\":{\"alg\":\"Ed25519\",\"key_id\":\"ent-prod-2026-01\"},"
            + "\"payload\":{\"schema\":\"com.ixtara.entitlement\",\"version\":1,\"subject\":{\"type\":\"user\",\"id\":\"user-1\"},"
            + "\"product\":\"window\",\"active\":true,\"lifetime\":true,\"expire_at\":null,"
            + $"\"issued_at\":\"{Time(TimeSpan.FromMinutes(-1))}\",\"not_before\":\"{Time(TimeSpan.FromMinutes(-1))}\","
            + $"\"valid_until\":\"{Time(TimeSpan.FromDays(1))}\",\"entitlement_version\":1}},"
            + $"\"signature\":\"{Convert.ToBase64String(Enumerable.Range(1, 64).Select(i => (byte)i).ToArray())}\"}}";

        Assert.Throws<AuthProtocolException>(() =>
            WindowEntitlement.Verify(JsonDocument.Parse(envelope).RootElement, "user-1", 0, now));

        using var auth = new WebMiniAuth();
        var call = auth.Entitlement("tok", null, CancellationToken.None);
        await Answer(200, "{\"entitlement_subject_id\":\"user-1\",\"envelope\":" + envelope + "}");
        await Assert.ThrowsAsync<AuthProtocolException>(() => call);
    }
}
