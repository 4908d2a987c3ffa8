/*
 * Looks up the player's region for the launcher. GetAsync asks RegionUrl within TimeoutMs and
 * gives its two-letter code, such as "RU" or "UA", or "UNKNOWN" when the lookup fails. A success
 * is recorded with its tick count and the network revision seen when the lookup began, so Hint
 * offers it only while it is fresh and no address change came after.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan;

sealed partial class LaunchRegion
{
    internal async Task<string> GetAsync(HttpClient client, CancellationToken token)
    {
        var seen = Volatile.Read(ref addressChanges);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeoutMs);
        try
        {
            var code = (await client.GetStringAsync(UpdateEndpoints.RegionUrl, limit.Token).WaitAsync(limit.Token)).Trim().ToUpperInvariant();
            if (code.Length != 2 || !code.All(letter => letter is >= 'A' and <= 'Z')) return "UNKNOWN";
            measuredAt = GetTickCount64();
            region = code;
            revision = seen;
            return code;
        }
        // Only the caller's own cancellation is raised; a timeout or any other failure gives
        // UNKNOWN.
        catch (Exception) when (!token.IsCancellationRequested) { return "UNKNOWN"; }
    }
}
