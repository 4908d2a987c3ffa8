/*
 * MirrorSource through an HttpClient against release feeds served on loopback: with one mirror
 * the feed is read and a package downloads; with the two built-in mirrors (their hosts routed to
 * loopback) a failing or stalled mirror moves to the other once, a prioritised region keeps the preferred
 * mirror, and the mirror used is remembered; a later check on one source reads its feed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValraVan.Tests;

public sealed class MirrorTests : IDisposable
{
    /// <summary>
    /// One mirror on loopback: it serves its files by name, counts the requests for each and
    /// answers 500 for packages while FailPackages is set; while StallPackages is set it sends a
    /// package's first bytes and the rest only well after the stall limit.
    /// </summary>
    private sealed class Mirror : IDisposable
    {
        private readonly HttpListener listener = new();
        internal readonly Dictionary<string, byte[]> Files = new();
        internal readonly List<string> Requests = new();
        internal bool FailPackages, StallPackages;
        internal readonly Uri Root;

        internal Mirror()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = new Uri($"http://127.0.0.1:{port}/windows/stable/");
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Serve();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var name = context.Request.Url.Segments.Last();
                lock (Requests) Requests.Add(name);
                if (FailPackages && name.EndsWith(".nupkg")) context.Response.StatusCode = 500;
                else if (!Files.TryGetValue(name, out var body)) context.Response.StatusCode = 404;
                else
                {
                    context.Response.ContentLength64 = body.Length;
                    var sent = StallPackages && name.EndsWith(".nupkg") ? 1000 : body.Length;
                    try
                    {
                        await context.Response.OutputStream.WriteAsync(body, 0, sent);
                        await context.Response.OutputStream.FlushAsync();
                        if (sent < body.Length) await Task.Delay(MirrorSource.NoProgressMs * 2);
                        await context.Response.OutputStream.WriteAsync(body, sent, body.Length - sent);
                    }
                    catch (Exception) { }
                }
                context.Response.Close();
            }
        }

        internal void Publish(string package, string version, byte[] bytes)
        {
            var name = $"{package}-{version}-stable-full.nupkg";
            Files[name] = bytes;
            using var sha = SHA256.Create();
            var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            Files["releases.stable.json"] = System.Text.Encoding.UTF8.GetBytes(
                $$"""{"Assets":[{"PackageId":"{{package}}","Version":"{{version}}","Type":"Full","FileName":"{{name}}","SHA256":"{{hash}}","Size":{{bytes.Length}}}]}""");
            Files["probe.bin"] = Enumerable.Range(0, MirrorSource.ProbeBytes).Select(i => (byte)i).ToArray();
        }

        internal int Count(string suffix) { lock (Requests) return Requests.Count(name => name.EndsWith(suffix)); }

        public void Dispose() => listener.Close();
    }

    /// <summary>Sends each built-in mirror's requests to its loopback stand-in.</summary>
    private sealed class Route(Dictionary<string, Uri> hosts) : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (hosts.TryGetValue(request.RequestUri!.Host, out var root))
                request.RequestUri = new UriBuilder(request.RequestUri) { Host = root.Host, Port = root.Port, Scheme = root.Scheme }.Uri;
            return base.SendAsync(request, token);
        }
    }

    private readonly Mirror ru = new(), fun = new();
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valravan-test-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly byte[] package = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    private readonly HttpClient client;
    private readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public MirrorTests()
    {
        client = new HttpClient(new Route(new() { [UpdateEndpoints.Ru.Host] = ru.Root, [UpdateEndpoints.Fun.Host] = fun.Root }));
        // The remembered mirror is kept under local application data, here a test folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        ru.Dispose();
        fun.Dispose();
        Directory.Delete(folder, true);
    }

    private async Task<string> Download(MirrorSource source, string id)
    {
        var feed = await source.GetReleaseFeed(null, id, "stable", null, null);
        var destination = Path.Combine(folder, "package.nupkg");
        var reported = new List<int>();
        await source.DownloadReleaseEntry(null, feed.Assets.Single(), destination, reported.Add, CancellationToken.None);
        Assert.Equal(100, reported.Last());
        Assert.Equal(package, File.ReadAllBytes(destination));
        return destination;
    }

    [Fact]
    public async Task OneMirrorGivesItsFeedAndPackage()
    {
        ru.Publish("DalnoliaLocal", "1.0.1", package);
        var endpoints = new UpdateEndpoints("DalnoliaLocal", [ru.Root]);
        var source = new MirrorSource(endpoints, client, "UNKNOWN", null, CancellationToken.None);
        await Download(source, "DalnoliaLocal");
        // A later check on the same source reads the index again and sees the newer release.
        ru.Publish("DalnoliaLocal", "1.0.2", package);
        var feed = await source.GetReleaseFeed(null, "DalnoliaLocal", "stable", null, null);
        Assert.Equal("1.0.2", feed.Assets.Single().Version.ToString());
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task AFailingOrStalledMirrorMovesToTheOtherOnce(bool bothFail, bool stall)
    {
        ru.Publish(UpdateEndpoints.ProductionId, "1.0.1", package);
        fun.Publish(UpdateEndpoints.ProductionId, "1.0.1", package);
        ru.Files.Remove("probe.bin");
        fun.Files.Remove("probe.bin");
        var endpoints = new UpdateEndpoints(UpdateEndpoints.ProductionId, [UpdateEndpoints.Ru, UpdateEndpoints.Fun]);
        var source = new MirrorSource(endpoints, client, "UNKNOWN", null, CancellationToken.None);
        var feed = await source.GetReleaseFeed(null, UpdateEndpoints.ProductionId, "stable", null, null);
        var (first, other) = source.Selected == UpdateEndpoints.Ru ? (ru, fun) : (fun, ru);
        first.FailPackages = !stall;
        first.StallPackages = stall;
        other.FailPackages = bothFail;

        var download = source.DownloadReleaseEntry(null, feed.Assets.Single(), Path.Combine(folder, "package.nupkg"), _ => { }, CancellationToken.None);
        if (bothFail) await Assert.ThrowsAsync<HttpRequestException>(() => download);
        else await download;
        Assert.Equal((1, 1), (first.Count(".nupkg"), other.Count(".nupkg")));
    }

    [Theory]
    [InlineData("RU", null, "ru")]
    [InlineData("DE", "ru", "fun")]
    public async Task APrioritisedRegionKeepsThePreferredMirrorAndTheMirrorUsedIsRemembered(string region, string? previous, string used)
    {
        // The other built-in mirror offers a newer release, which wins outside a prioritised region.
        ru.Publish(UpdateEndpoints.ProductionId, "1.0.1", package);
        fun.Publish(UpdateEndpoints.ProductionId, "1.0.2", package);
        var endpoints = new UpdateEndpoints(UpdateEndpoints.ProductionId, [UpdateEndpoints.Ru, UpdateEndpoints.Fun]);
        var source = new MirrorSource(endpoints, client, region, previous, CancellationToken.None);

        await Download(source, UpdateEndpoints.ProductionId);
        endpoints.Remember(source.Selected);
        Assert.Equal(used, endpoints.Previous());
    }
}
