/*
 * The launcher's region lookup: LaunchRegion.GetAsync through an HttpClient whose handler answers
 * the region request, and how long the recorded region is offered as the game's hint.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValraVan.Tests;

public sealed class RegionTests
{
    /// <summary>
    /// The handler checks that the request goes to RegionUrl, then "slow" waits five timeouts,
    /// "error" answers 503, and anything else answers 200 with "ru\n".
    /// </summary>
    private sealed class Answer(string kind) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Assert.Equal(UpdateEndpoints.RegionUrl, request.RequestUri);
            if (kind == "slow") await Task.Delay(LaunchRegion.TimeoutMs * 5, token);
            return new HttpResponseMessage(kind == "error" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK) { Content = new StringContent("ru\n") };
        }
    }

    /// <summary>
    /// The body "ru\n" must come back as "RU", while a 503 or a timeout gives "UNKNOWN", and only a
    /// successful answer leaves a hint starting "RU|".
    /// </summary>
    [Theory]
    [InlineData("ok", "RU")]
    [InlineData("error", "UNKNOWN")]
    [InlineData("slow", "UNKNOWN")]
    public async Task GetAsyncGivesTheRegionCodeOrUnknown(string answer, string expected)
    {
        using var region = new LaunchRegion();
        Assert.Equal(expected, await region.GetAsync(new HttpClient(new Answer(answer)), CancellationToken.None));
        Assert.Equal(expected == "RU", region.Hint?.StartsWith("RU|") == true);
    }

    /// <summary>
    /// A measurement aged 5 seconds short of LifetimeMs is still offered, one aged by exactly
    /// LifetimeMs is not, and Invalidate withdraws even a fresh one.
    /// </summary>
    [Theory]
    [InlineData(0, false, true)]
    [InlineData(LaunchRegion.LifetimeMs - 5000, false, true)]
    [InlineData(LaunchRegion.LifetimeMs, false, false)]
    [InlineData(0, true, false)]
    public async Task HintLastsItsLifetimeAndEndsOnANetworkChange(int agedMs, bool networkChanged, bool offered)
    {
        using var region = new LaunchRegion();
        await region.GetAsync(new HttpClient(new Answer("ok")), CancellationToken.None);
        // Ages the measurement by moving its tick count back.
        var measured = ulong.Parse(region.Hint!.Split('|')[1]);
        // measuredAt is private and holds a nullable ulong, so it is set by reflection with that
        // exact boxed type.
        typeof(LaunchRegion).GetField("measuredAt", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(region, (ulong?)(measured - (ulong)agedMs));
        if (networkChanged) region.Invalidate();
        Assert.Equal(offered, region.Hint != null);
    }
}
