/*
 * Runs CookieAwareWebClient against a local HttpListener that answers three paths and records the
 * Cookie header of every request it gets. The constructor starts the listener and its serving task
 * before any test runs, and Dispose closes the listener, which ends that task. Requests are made
 * one after another, so the cookies are recorded in the order they were sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlteRel;
using Xunit;

namespace Tests.AlteRel;

public class WebClientTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string baseUrl;
    private readonly List<string> cookiesSeen = new();

    public WebClientTests()
    {
        // Binding to port 0 makes the system assign a free port, which is read and then released
        // for HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // Serving runs on a pool thread, so cookiesSeen is shared and is touched only under its
        // lock.
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            // A request with no cookie is recorded as "", so each request keeps its own slot in
            // the list.
            lock (cookiesSeen) cookiesSeen.Add(ctx.Request.Headers["Cookie"] ?? "");
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            byte[] reply;
            switch (ctx.Request.Url.AbsolutePath)
            {
                case "/login":
                    ctx.Response.AppendHeader("Set-Cookie", "session=abc123; Path=/");
                    reply = Encoding.UTF8.GetBytes("welcome");
                    break;
                case "/bytes":
                    reply = new byte[] { 0, 1, 254, 255 };
                    break;
                case "/echo":
                    reply = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + ":" + body);
                    break;
                default:
                    // Any other path answers 404, which the error-status fact relies on.
                    ctx.Response.StatusCode = 404;
                    reply = Encoding.UTF8.GetBytes("missing");
                    break;
            }
            ctx.Response.OutputStream.Write(reply);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    [Fact]
    public async Task Downloads_uploads_and_sends_back_the_servers_cookie()
    {
        // The request order matters: /login sets the cookie that every later request must carry.
        using var client = new CookieAwareWebClient(5000);

        Assert.Equal("welcome", client.DownloadString(baseUrl + "login"));
        Assert.Equal(new byte[] { 0, 1, 254, 255 }, client.DownloadData(new Uri(baseUrl + "bytes")));
        // The echo shows that UploadString sends a POST with the given body.
        Assert.Equal("POST:fuel=1", client.UploadString(baseUrl + "echo", "fuel=1"));
        Assert.Equal("POST:x", await client.UploadStringTaskAsync(new Uri(baseUrl + "echo"), "x"));
        Assert.Equal(new byte[] { 0, 1, 254, 255 }, await client.DownloadDataTaskAsync(baseUrl + "bytes"));

        Assert.Equal("abc123", client.CookieContainer.GetCookies(new Uri(baseUrl))["session"].Value);
        lock (cookiesSeen)
        {
            // The first request carried no cookie, and every later one sent back only the session
            // cookie.
            Assert.Equal("", cookiesSeen[0]);
            Assert.All(cookiesSeen.Skip(1), c => Assert.Equal("session=abc123", c));
        }
    }

    [Fact]
    public void An_error_status_throws()
    {
        using var client = new CookieAwareWebClient();
        // A 404 raises HttpRequestException for downloads and uploads alike.
        Assert.Throws<HttpRequestException>(() => client.DownloadString(baseUrl + "nothing"));
        Assert.Throws<HttpRequestException>(() => client.UploadString(baseUrl + "nothing", "x"));
    }
}
