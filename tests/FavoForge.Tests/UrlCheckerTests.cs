using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FavoForge.Core;
using Xunit;

namespace FavoForge.Tests
{
    /// <summary>Checks against a server on 127.0.0.1, or a handler for what that server cannot offer.</summary>
    public class UrlCheckerTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> requests = new List<string>();
        private readonly string server;

        public UrlCheckerTests()
        {
            server = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(server);
            listener.Start();
            Task.Run(async () => { while (listener.IsListening) Answer(await listener.GetContextAsync()); });
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            lock (requests) requests.Add(context.Request.HttpMethod + " " + path);
            if (path == "/slow") return;
            HttpListenerResponse response = context.Response;
            response.StatusCode = path == "/ok" ? 200 : path == "/head-refused" ? (context.Request.HttpMethod == "HEAD" ? 405 : 200) : 302;
            if (path == "/moved") response.RedirectLocation = "ok";
            if (path == "/loop") response.RedirectLocation = "/loop";
            if (path == "/to-ftp") response.RedirectLocation = "ftp://127.0.0.1/";
            if (path == "/to-credentials") response.RedirectLocation = server.Replace("://", "://user:secret@") + "ok";
            response.Close();
        }

        public void Dispose() { listener.Close(); }

        private static async Task<UrlCheckResult> Check(string address, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var checker = new UrlChecker(new HttpClientHandler { AllowAutoRedirect = false }, timeout))
                return await checker.CheckAsync(address, cancellationToken);
        }

        private static async Task<UrlCheckResult> Check(string address) { using (var checker = new UrlChecker()) return await checker.CheckAsync(address, CancellationToken.None); }

        [Fact]
        public async Task TriesGetWhereHeadIsRefused()
        {
            UrlCheckResult result = await Check(server + "head-refused");
            Assert.Equal(UrlCheckState.Reachable, result.State);
            Assert.Equal("HTTP 200 (OK). Reachable. A login page may still require browser sign-in.", result.Message);
            Assert.Equal(new[] { "HEAD /head-refused", "GET /head-refused" }, requests);
        }

        [Fact]
        public async Task FollowsRedirectsButNotLoopsOtherSchemesOrCredentials()
        {
            Assert.Equal(UrlCheckState.Reachable, (await Check(server + "moved")).State);
            Assert.Equal(new[] { "HEAD /moved", "HEAD /ok" }, requests);
            foreach (string path in new[] { "loop", "to-ftp", "to-credentials" })
                Assert.Equal("The redirect could not be followed. Check the address in a browser.", (await Check(server + path)).Message);
            Assert.Equal(11, requests.FindAll(request => request == "HEAD /loop").Count);
            Assert.DoesNotContain("HEAD /ok", requests.GetRange(2, requests.Count - 2));
        }

        [Fact]
        public async Task RefusesARedirectFromHttpsToHttp()
        {
            var asked = new List<string>();
            var handler = new FakeHandler((request, token) =>
            {
                asked.Add(request.RequestUri.ToString());
                var response = new HttpResponseMessage(HttpStatusCode.MovedPermanently);
                response.Headers.Location = new Uri("http://plain.example/");
                return Task.FromResult(response);
            });
            using (var checker = new UrlChecker(handler, TimeSpan.FromSeconds(5)))
                Assert.Equal(UrlCheckState.Uncertain, (await checker.CheckAsync("https://secure.example/", CancellationToken.None)).State);
            Assert.Equal(new[] { "https://secure.example/" }, asked);
        }

        [Fact]
        public async Task TimesOutButPassesOnTheCallersCancel()
        {
            Assert.Equal("Check timed out. Try again or open the URL in a browser.", (await Check(server + "slow", TimeSpan.FromMilliseconds(300))).Message);
            using (var cancel = new CancellationTokenSource(300))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Check(server + "slow", TimeSpan.FromSeconds(30), cancel.Token));
        }

        [Fact]
        public async Task SkipsWhatItCannotCheckAndReportsAClosedPort()
        {
            Assert.Equal(UrlCheckState.Skipped, (await Check("ftp://127.0.0.1/file")).State);
            Assert.Equal("Not checked: the URL contains credentials.", (await Check("http://user:secret@127.0.0.1/")).Message);
            Assert.Equal("Invalid absolute URL.", (await Check("127.0.0.1")).Message);
            // .NET Framework reports a refused connection as a WebException, Mono as a SocketException.
            UrlCheckResult closed = await Check("http://127.0.0.1:" + FreePort() + "/");
            Assert.Contains(closed.Message, new[] { "Host could not be resolved or reached from this computer. Check the network or VPN as well.", "Connection could not be verified. Check the network, proxy, certificate or browser access." });
            Assert.Empty(requests);
        }

        [Theory]
        [InlineData(HttpStatusCode.NoContent, "Reachable", "Reachable. A login page may still require browser sign-in.", 1)]
        [InlineData(HttpStatusCode.Gone, "Unreachable", "Page not found or removed.", 2)]
        [InlineData(HttpStatusCode.ProxyAuthenticationRequired, "Uncertain", "The site or proxy requires authentication.", 1)]
        [InlineData(HttpStatusCode.Forbidden, "Uncertain", "Access was denied. The site or network policy may block automated checks.", 2)]
        [InlineData((HttpStatusCode)429, "Uncertain", "The site is limiting requests. Try again later.", 1)]
        [InlineData(HttpStatusCode.NotImplemented, "Uncertain", "The server or gateway reported an error. Try again later.", 2)]
        [InlineData(HttpStatusCode.BadGateway, "Uncertain", "The server or gateway reported an error. Try again later.", 1)]
        [InlineData(HttpStatusCode.NotModified, "Uncertain", "Could not verify this page. Open it in a browser to check access.", 2)]
        public async Task MapsEachStatus(HttpStatusCode status, string state, string message, int sent)
        {
            var methods = new List<HttpMethod>();
            var handler = new FakeHandler((request, token) => { methods.Add(request.Method); return Task.FromResult(new HttpResponseMessage(status)); });
            using (var checker = new UrlChecker(handler, TimeSpan.FromSeconds(5)))
            {
                UrlCheckResult result = await checker.CheckAsync("https://site.example/", CancellationToken.None);
                Assert.Equal(state, result.State.ToString());
                // The status name is the runtime's: .NET Framework has no name for 429.
                Assert.Equal("HTTP " + (int)status + " (" + status + "). " + message, result.Message);
            }
            Assert.Equal(sent == 1 ? new[] { HttpMethod.Head } : new[] { HttpMethod.Head, HttpMethod.Get }, methods);
        }
    }
}
