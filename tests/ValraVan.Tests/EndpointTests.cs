/*
 * The launcher's update rules: which sources UpdateEndpoints.Parse approves for the production
 * package and for any other one, which mirror Preferred picks, and each rule by which
 * MirrorSource.ParseFeed rejects a release feed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ValraVan.Tests;

public sealed class EndpointTests
{
    /// <summary>
    /// Ru ends with a slash and Fun does not, which the Preferred test evens out by trimming and
    /// re-adding one.
    /// </summary>
    private const string Ru = "https://update-ru.mirror.example/windows/stable/";
    private const string Fun = "https://update-fun.mirror.example/windows/stable";

    /// <summary>
    /// The production id accepts Ru with Fun or Ru alone, and refuses a duplicate or localhost;
    /// another id accepts loopback or the test host, and refuses Ru, two sources, http, user info,
    /// a query or no lines, as does an empty id.
    /// </summary>
    [Theory]
    [InlineData(UpdateEndpoints.ProductionId, true, Ru, Fun)]
    [InlineData(UpdateEndpoints.ProductionId, true, Ru)]
    [InlineData(UpdateEndpoints.ProductionId, false, Ru, Ru)]
    [InlineData(UpdateEndpoints.ProductionId, false, "https://localhost:8443/feed")]
    [InlineData("DalnoliaLocal", true, "https://localhost:8443/feed")]
    [InlineData("DalnoliaLocal", true, "  https://127.0.0.1/feed/  ", "")]
    [InlineData("DalnoliaLocal", true, "https://updates.test/stable")]
    [InlineData("DalnoliaLocal", false, Ru)]
    [InlineData("DalnoliaLocal", false, "https://localhost/a", "https://localhost/b")]
    [InlineData("DalnoliaLocal", false, "http://localhost/feed")]
    [InlineData("DalnoliaLocal", false, "https://user@localhost/feed")]
    [InlineData("DalnoliaLocal", false, "https://localhost/feed?stable")]
    [InlineData("DalnoliaLocal", false)]
    [InlineData("", false, "https://localhost/feed")]
    public void ParseApprovesOnlyKnownSources(string id, bool approved, params string[] lines)
    {
        if (approved) Assert.Equal(lines.Count(line => line.Trim().Length > 0), UpdateEndpoints.Parse(id, lines).Sources.Length);
        else Assert.ThrowsAny<Exception>(() => UpdateEndpoints.Parse(id, lines));
    }

    /// <summary>
    /// Region RU picks Ru even when fun was stored; UA picks Fun over a stored ru, DE keeps a
    /// stored ru, and DE with nothing stored picks Fun.
    /// </summary>
    [Theory]
    [InlineData("RU", "fun", Ru)]
    [InlineData("UA", "ru", Fun)]
    [InlineData("DE", "ru", Ru)]
    [InlineData("DE", null, Fun)]
    public void PreferredFollowsRegionThenStoredChoice(string region, string? previous, string expected) =>
        Assert.Equal(new Uri(expected.TrimEnd('/') + "/"), UpdateEndpoints.Parse(UpdateEndpoints.ProductionId, [Ru, Fun]).Preferred(region, previous));

    /// <summary>
    /// The hash has 64 hex digits in mixed case, so Substring(1) leaves 63 and replacing F with G
    /// makes it non-hex.
    /// </summary>
    private const string Hash = "0123456789ABCDEF0123456789abcdef0123456789ABCDEF0123456789ABCDEF";

    /// <summary>
    /// By default the file name follows id-version-stable-type in lower case, for example
    /// "App-1.2.0-stable-full.nupkg".
    /// </summary>
    private static string Asset(string id = "App", string version = "1.2.0", string type = "Full", string? name = null, long size = 10, string sha = Hash) =>
        $$"""{"PackageId":"{{id}}","Version":"{{version}}","Type":"{{type}}","FileName":"{{name ?? $"{id}-{version}-stable-{type.ToLowerInvariant()}.nupkg"}}","SHA256":"{{sha}}","Size":{{size}}}""";

    private static string Feed(params string[] assets) => $$"""{"Assets":[{{string.Join(",", assets)}}]}""";

    [Fact]
    public void ParseFeedAcceptsAFullAndADeltaPackage() =>
        Assert.Equal(2, MirrorSource.ParseFeed(Feed(Asset(), Asset(version: "1.1.0", type: "Delta")), "App").Assets.Length);

    /// <summary>
    /// Each feed is bad for one reason: no Assets, none listed, another id, size 0, a file name
    /// differing only in case, two assets whose names clash ignoring case, a short or non-hex hash,
    /// or a delta without a full package.
    /// </summary>
    public static TheoryData<string> BadFeeds => new()
    {
        "{}",
        Feed(),
        Feed(Asset(id: "Other")),
        Feed(Asset(size: 0)),
        Feed(Asset(name: "app-1.2.0-stable-full.nupkg")),
        Feed(Asset(), Asset(type: "Delta", name: "APP-1.2.0-STABLE-FULL.NUPKG")),
        Feed(Asset(sha: Hash.Substring(1))),
        Feed(Asset(sha: Hash.Replace('F', 'G'))),
        Feed(Asset(type: "Delta")),
    };

    [Theory]
    [MemberData(nameof(BadFeeds))]
    public void ParseFeedRejectsTheWholeFeedOnAnyBadAsset(string json) =>
        Assert.Throws<InvalidDataException>(() => MirrorSource.ParseFeed(json, "App"));
}
