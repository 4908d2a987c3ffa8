/*
 * The client's game server addresses. server-url.txt in the game folder, beside Obvera.exe, lists
 * them one ws:// or wss:// URL per line, as update-url.txt lists the launcher's mirrors: the first
 * line is the .ru route (slot 1) and a second line the .fun route (slot 2). Blank lines and repeats
 * are skipped, and lines past the second are ignored. Without the file, or with no URL in it, the
 * fallback URL stands alone. In Auto mode the launcher's region hint picks the preferred route by
 * the launcher's mirror rule, while the hint is fresh; without a fresh hint two routes are probed
 * in parallel. Disposing cancels every connection still being opened through these routes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
namespace Obvera;

sealed class WindowsRoutes : IDisposable
{
    public const string FileName = "server-url.txt";
    /// <summary>
    /// Set by the launcher to "REGION|tick", where tick is the system's millisecond tick count when
    /// the region was measured; the hint is fresh for HintLifetimeMs after that.
    /// </summary>
    const string HintVariable = "DALNOLIA_REGION_HINT";
    const int HintLifetimeMs = 5 * 60 * 1000;
    readonly string[] routes;
    readonly CancellationTokenSource lifetime = new CancellationTokenSource();

    /// <summary>
    /// The route slot that Auto mode opens first: RU prefers .ru (1); UA, any other region and no
    /// hint prefer .fun (2). A single route is slot 1.
    /// </summary>
    public readonly int Preferred;
    /// <summary>
    /// True for two routes and no fresh hint naming a region, so Auto mode opens both at once.
    /// </summary>
    public readonly bool Parallel;
    public bool Dual => routes.Length == 2;
    public string Default => Route(Preferred);
    public CancellationToken Lifetime => lifetime.Token;

    WindowsRoutes(string[] urls, string region)
    {
        routes = urls;
        Parallel = Dual && region == null;
        Preferred = Dual && region != "RU" ? 2 : 1;
    }

    /// <summary>
    /// Slot 1 or 2, as in ConnectionChoices.
    /// </summary>
    public string Route(int slot) => routes[slot - 1];

    public static WindowsRoutes Load(string folder, string fallbackUrl)
    {
        string[] urls;
        // An unreadable file counts as a missing one.
        try { urls = File.ReadAllLines(Path.Combine(folder, FileName)).Select(line => line.Trim()).Where(line => line.Length > 0).Distinct().Take(2).ToArray(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { urls = new string[0]; }
        if (urls.Length == 0) urls = new[] { fallbackUrl };
        return new WindowsRoutes(urls, FreshRegion(Environment.GetEnvironmentVariable(HintVariable)));
    }

    /// <summary>
    /// The hint's region while it is fresh, else null. Only the tick's low 32 bits are compared,
    /// against Environment.TickCount, so the count wrapping does not matter.
    /// </summary>
    static string FreshRegion(string hint)
    {
        string[] parts = (hint ?? "").Split('|');
        if (parts.Length != 2 || !ulong.TryParse(parts[1], out ulong measured)) return null;
        uint elapsed = unchecked((uint)Environment.TickCount - (uint)measured);
        return elapsed < HintLifetimeMs ? parts[0] : null;
    }

    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
