/*
 * Serves a stable release feed and its packages to the updater from one or two mirrors.
 * GetReleaseFeed reads each mirror's index, validates it with ParseFeed and settles on a current
 * mirror, keeping that first choice in initial and the other mirror's index in alternate. Download
 * calls then run one at a time. The first call probes the mirrors once to pick the faster one, and
 * Transfer streams the package through Copy while watching for stalls and slow rates. A failed or
 * abandoned transfer moves to the alternate mirror at most once, tracked by the shared switched
 * flag, and GetReleaseFeed must run before any download.
 */
using System;
using System.Linq;

namespace ValraVan
{
    internal sealed class MirrorSource : Velopack.Sources.IUpdateSource
    {
        private readonly System.Uri preferred;
        private UpdateEndpoints mirrors;
        private System.Net.Http.HttpClient client;
        private string regionCode;
        private System.Threading.CancellationToken shutdown;
        /// <summary>
        /// Lets only one DownloadReleaseEntry call run at a time, since each call reads and
        /// replaces current, alternate and the switched flag.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim onePackage = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// current is the mirror that downloads use. alternate is the other mirror's index once
        /// read, and is null until then or if the read failed. initial is the choice made by
        /// GetReleaseFeed, and every download must appear in it.
        /// </summary>
        private Index current;
        private Index alternate;
        private Index initial;
        /// <summary>
        /// Set once the first download has compared the mirrors, so probing happens only once per
        /// instance.
        /// </summary>
        private bool compared;
        /// <summary>
        /// Set after a failed transfer moves to the alternate mirror. From then on no further
        /// switch or slow-rate check happens.
        /// </summary>
        private bool switched;
        /// <summary>
        /// True when GetReleaseFeed tried both indexes, so a null alternate means the other mirror
        /// already failed and is not probed.
        /// </summary>
        private bool bothIndexesChecked;
        internal const int PriorityIndexMs = 2000;
        internal const int IndexBudgetMs = 10000;
        internal const int ProbeTimeoutMs = 3000;
        internal const int ProbeBytes = 256 * 1024;
        internal const int FirstByteMs = 1500;
        internal const int MinSpeed = 512 * 1024;
        /// <summary>
        /// Another mirror is preferred only when it needs at most 80% of the current mirror's time.
        /// </summary>
        internal const double TimeRatio = 0.8;
        private const int MaxIndexBytes = 4 * 1024 * 1024;
        internal const int PackageTimeoutMinutes = 15;
        internal const int NoProgressMs = 10000;
        internal const int SlowWindowMs = 15000;
        internal const int RecheckMs = 60000;
        private const int PollMs = 250;
        /// <summary>
        /// Stopwatch timestamp of the last slow-rate probe. It is shared across transfers so that
        /// probes are at least RecheckMs apart, and zero means no probe yet.
        /// </summary>
        private long lastSlowCheck;

        public MirrorSource(UpdateEndpoints endpoints, System.Net.Http.HttpClient http, string region, string previous, System.Threading.CancellationToken stopped)
        {
            mirrors = endpoints;
            client = http;
            regionCode = region;
            shutdown = stopped;
            preferred = mirrors.Preferred(regionCode, previous);
        }

        /// <summary>
        /// In these regions the preferred mirror's index is taken without waiting for the second
        /// mirror, and the preferred mirror is kept when its probe looks normal.
        /// </summary>
        private bool Prioritized => regionCode is "UA" or "RU";

        internal System.Uri Selected => current.Root;

        // Invoked at the end of each probe with the mirror, its index read
        // time in milliseconds and the sample (null on failure).
        internal System.Action<System.Uri, double, Sample> Measurement { get; init; }

        /// <summary>
        /// Two assets count as the same package only if every identifying field and the size match.
        /// The hash is compared ignoring case because its hex digits may be either case.
        /// </summary>
        internal static bool SamePackage(Velopack.VelopackAsset a, Velopack.VelopackAsset b) =>
            a.PackageId == b.PackageId && a.Version == b.Version && a.FileName == b.FileName &&
            a.Type == b.Type && a.Size == b.Size &&
            a.SHA256.Equals(b.SHA256, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rejects the whole feed, rather than skipping entries, if any asset breaks a rule. Each
        /// asset must belong to the package, have a version and a positive size, be Full or Delta,
        /// follow the fixed file name pattern, be unique by name ignoring case and carry a 64-digit
        /// hex SHA256. For package App at version 1.2.0 the full file must be
        /// App-1.2.0-stable-full.nupkg.
        /// </summary>
        internal static Velopack.VelopackAssetFeed ParseFeed(string json, string package)
        {
            var feed = Velopack.VelopackAssetFeed.FromJson(json);
            var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (feed?.Assets is not { Length: > 0 }) throw new System.IO.InvalidDataException("Missing release index.");
            foreach (var asset in feed.Assets)
            {
                if (asset == null || asset.PackageId != package || asset.Version == null || asset.Size <= 0 ||
                    asset.Type is not (Velopack.VelopackAssetType.Full or Velopack.VelopackAssetType.Delta) ||
                    asset.FileName != $"{package}-{asset.Version}-stable-{asset.Type.ToString().ToLowerInvariant()}.nupkg" ||
                    !names.Add(asset.FileName) || asset.SHA256 is not { Length: 64 } digest || !digest.All(System.Uri.IsHexDigit))
                    throw new System.IO.InvalidDataException("Invalid package in stable feed.");
            }

            // At least one full package must exist, which keeps Index.Target from being null.
            if (!feed.Assets.Any(a => a.Type == Velopack.VelopackAssetType.Full))
                throw new System.IO.InvalidDataException("Missing full release.");

            return feed;
        }

        /// <summary>
        /// Returns null instead of throwing on any failure except running out of memory, including
        /// timeout, HTTP error and invalid data. The elapsed time covers headers, body and parsing,
        /// and is later used to compare mirrors.
        /// </summary>
        private async System.Threading.Tasks.Task<Index> ReadIndex(System.Uri root, System.Threading.CancellationToken token)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var response = await client.GetAsync(new System.Uri(root, "releases.stable.json"), System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token).WaitAsync(token);
                response.EnsureSuccessStatusCode();
                // Buffers the body under a size cap, so an oversized index fails instead of
                // growing without bound.
                await response.Content.LoadIntoBufferAsync(MaxIndexBytes, token).WaitAsync(token);
                var feed = ParseFeed(await response.Content.ReadAsStringAsync(token), mirrors.Package);
                // A result that finishes after the budget expired counts as a failure.
                token.ThrowIfCancellationRequested();
                return new Index(root, feed, watch.Elapsed.TotalMilliseconds);
            }
            catch (System.Exception e) when (e is not System.OutOfMemoryException) { return null; }
        }

        /// <summary>
        /// True if the other mirror takes at most 80% of the current mirror's time. With
        /// preferOther it also wins unless the current mirror takes at most 80% of the other's
        /// time. For current 10 s and other 12 s the first test (12 &lt;= 8) fails, but with
        /// preferOther 10 &gt; 9.6 holds, so the preferred mirror wins while up to 25% slower.
        /// </summary>
        internal static bool AlternateWins(double currentTime, double otherTime, bool preferOther) =>
            otherTime <= currentTime * TimeRatio || (preferOther && currentTime > otherTime * TimeRatio);

        public async System.Threading.Tasks.Task<Velopack.VelopackAssetFeed> GetReleaseFeed(Velopack.Logging.IVelopackLogger logger, string appId, string channel, System.Guid? stagingId, Velopack.VelopackAsset latestLocalRelease)
        {
            // Only the stable channel of the configured package is served.
            if (channel != "stable" || appId != mirrors.Package) throw new System.IO.InvalidDataException("Unsupported update channel.");
            // Every check reads the indexes again, so a later check sees newer releases.
            current = alternate = null;

            using var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            // Both index reads share one 10-second budget, which also ends on shutdown.
            limit.CancelAfter(IndexBudgetMs);
            var first = ReadIndex(preferred, limit.Token);
            // In prioritized regions a preferred index read within 2 seconds is taken at once. The
            // second mirror is then not read, and alternate stays null until a download needs it.
            if (mirrors.Dual && Prioritized)
            {
                await System.Threading.Tasks.Task.WhenAny(first, System.Threading.Tasks.Task.Delay(PriorityIndexMs, limit.Token));
                if (first.IsCompletedSuccessfully && first.Result is { } fast && fast.Milliseconds <= PriorityIndexMs)
                    current = fast;
            }

            if (current == null)
            {
                // The first read keeps running while the second starts, so the two run
                // concurrently. Single requires exactly one source other than the preferred one.
                var second = mirrors.Dual ? ReadIndex(mirrors.Sources.Single(x => x != preferred), limit.Token) : null;
                var firstResult = await first;
                var secondResult = second == null ? null : await second;
                bothIndexesChecked = second != null;
                // Index failures come back as null, so only shutdown is raised here as
                // cancellation.
                shutdown.ThrowIfCancellationRequested();
                // The second mirror replaces the first if the first failed, if it offers a newer
                // full release, or if it has the same version and its index won under
                // AlternateWins without preference. The swap keeps the loser as alternate, and
                // when the first read failed it leaves alternate null.
                if (firstResult == null || (secondResult != null &&
                   (secondResult.Target.Version > firstResult.Target.Version ||
                    (secondResult.Target.Version == firstResult.Target.Version && AlternateWins(firstResult.Milliseconds, secondResult.Milliseconds, false)))))
                    (firstResult, secondResult) = (secondResult, firstResult);
                current = firstResult ?? throw new System.IO.IOException("No valid release index.");
                alternate = secondResult;
            }
            // initial is fixed here, so after any later switch the mirror must still serve this
            // feed's packages.
            initial = current;
            return current.Feed;
        }

        /// <summary>
        /// Downloads ProbeBytes from probe.bin within 3 seconds and times the first byte apart from
        /// the rest. The body must have the expected length if one is stated, no content encoding,
        /// each byte equal to its offset modulo 256 and nothing after it. Any mismatch or probe
        /// timeout gives null.
        /// </summary>
        private async System.Threading.Tasks.Task<Sample> Measure(Index candidate, System.Threading.CancellationToken token)
        {
            using var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
            limit.CancelAfter(ProbeTimeoutMs);
            Sample sample = null;
            try
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                using var response = await client.GetAsync(new System.Uri(candidate.Root, "probe.bin"), System.Net.Http.HttpCompletionOption.ResponseHeadersRead, limit.Token).WaitAsync(limit.Token);
                response.EnsureSuccessStatusCode();
                if ((response.Content.Headers.ContentLength is { } size && size != ProbeBytes) || response.Content.Headers.ContentEncoding.Count > 0)
                    return null;

                using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
                var buffer = new byte[ProbeBytes];
                await stream.ReadExactlyAsync(buffer.AsMemory(0, 1), limit.Token);
                double first = clock.Elapsed.TotalMilliseconds;
                clock.Restart();
                await stream.ReadExactlyAsync(buffer.AsMemory(1), limit.Token);
                // The floor avoids dividing by zero when the remaining bytes arrive within one
                // clock tick.
                double seconds = System.Math.Max(1e-6, clock.Elapsed.TotalSeconds);
                for (int i = 0; i < buffer.Length; i++)
                    if (buffer[i] != (byte)i) return null;
                if (await stream.ReadAsync(buffer.AsMemory(0, 1), limit.Token) != 0) return null;
                // The rate leaves out the first byte, whose time is already counted as the
                // first-byte delay.
                return sample = new Sample(first, (ProbeBytes - 1) / seconds);
            }
            catch (System.Exception e) when (e is System.Net.Http.HttpRequestException or System.IO.IOException or System.OperationCanceledException)
            {
                // Only a cancelled caller token is rethrown, while the probe's own timeout yields
                // null.
                token.ThrowIfCancellationRequested();
                return null;
            }
            finally { Measurement?.Invoke(candidate.Root, candidate.Milliseconds, sample); }
        }

        /// <summary>
        /// Returns the other mirror only if it lists both this asset and the initial target, so
        /// that it serves the same release. Its index is read lazily and cached, and a failed read
        /// leaves alternate null so a later call tries again. After a switch no alternate is
        /// offered, which limits each download to two mirrors.
        /// </summary>
        private async System.Threading.Tasks.Task<Index> MatchingAlternate(Velopack.VelopackAsset asset, System.Threading.CancellationToken token)
        {
            if (!mirrors.Dual || switched) return null;
            if (alternate == null)
            {
                using var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
                limit.CancelAfter(IndexBudgetMs);
                // The other mirror is whichever source is not the one currently selected.
                alternate = await ReadIndex(mirrors.Sources.Single(url => url != Selected), limit.Token);
                token.ThrowIfCancellationRequested();
            }
            return alternate != null && alternate.Has(asset) && alternate.Has(initial.Target) ? alternate : null;
        }

        private async System.Threading.Tasks.Task ChooseDownload(Velopack.VelopackAsset asset, System.Threading.CancellationToken token)
        {
            // Runs only for the first download when two mirrors are configured.
            if (!mirrors.Dual || compared) return;
            compared = true;
            var here = await Measure(current, token);
            // Skips the second probe when the other index already failed. It is also skipped in a
            // prioritized region when the preferred mirror is current and its probe is normal.
            if ((bothIndexesChecked && alternate == null) || (Prioritized && Selected == preferred && here?.Normal == true)) return;
            var other = await MatchingAlternate(asset, token);
            if (other == null) return;
            var sample = await Measure(other, token);
            // Switches when the current probe failed, or when the alternative is expected to
            // deliver this asset faster under AlternateWins, with the preferred mirror favoured.
            if (sample != null && (here == null || AlternateWins(here.Seconds(asset.Size), sample.Seconds(asset.Size), other.Root == preferred)))
                (current, alternate) = (other, current);
        }

        public async System.Threading.Tasks.Task DownloadReleaseEntry(Velopack.Logging.IVelopackLogger logger, Velopack.VelopackAsset asset, string destination, System.Action<int> progress, System.Threading.CancellationToken cancelToken)
        {
            // The whole package, retries included, gets 15 minutes and also stops on shutdown.
            using var limit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancelToken, shutdown);
            limit.CancelAfter(System.TimeSpan.FromMinutes(PackageTimeoutMinutes));
            var token = limit.Token;

            await onePackage.WaitAsync(token);
            try
            {
                // Only packages from the feed returned by GetReleaseFeed can be downloaded.
                if (initial == null || !initial.Has(asset)) throw new System.IO.InvalidDataException("Unknown release.");
                await ChooseDownload(asset, token);
                while (true)
                {
                    if (!current.Has(asset)) throw new System.IO.InvalidDataException("Mismatched mirror.");

                    try
                    {
                        await Transfer(asset, destination, progress, token);
                        return;
                    }
                    catch (System.Exception e) when (e is System.IO.IOException or System.Net.Http.HttpRequestException or System.OperationCanceledException)
                    {
                        // A cancelled overall token ends the download. Other failures try the
                        // alternate mirror once, and these include the cancellation Transfer
                        // causes on a stall or slow rate. If no alternate matches, the original
                        // exception propagates.
                        token.ThrowIfCancellationRequested();
                        var backup = await MatchingAlternate(asset, token);
                        if (backup == null) throw;
                        current = backup;
                        switched = true;
                    }
                }
            }
            finally { onePackage.Release(); }
        }

        // Restarting moves the whole package to the other mirror (no range
        // resume), so only restart when a full download from the other mirror
        // beats the time left on the current one by the comparison ratio.
        internal static bool WorthRestarting(long size, long received, double bytesPerSecond, Sample alternative) =>
            bytesPerSecond > 0 && received < size && alternative.Seconds(size) <= TimeRatio * (size - received) / bytesPerSecond;

        /// <summary>
        /// Reads the matching alternate and probes it. The result is null when no alternate
        /// qualifies or the probe fails.
        /// </summary>
        private async System.Threading.Tasks.Task<Sample> CheckSlowTransfer(Velopack.VelopackAsset asset, System.Threading.CancellationToken token)
        {
            var backup = await MatchingAlternate(asset, token);
            return backup == null ? null : await Measure(backup, token);
        }

        private async System.Threading.Tasks.Task Transfer(Velopack.VelopackAsset asset, string destination, System.Action<int> progress, System.Threading.CancellationToken token)
        {
            // A separate token lets the monitoring loop cancel only this copy. The caller's token
            // stays intact, so DownloadReleaseEntry can retry on the other mirror.
            using var transfer = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var counter = new Counter();
            var copy = Copy(new System.Uri(Selected, asset.FileName), asset, destination, counter, progress, clock, transfer.Token);
            var samples = new System.Collections.Generic.Queue<(long At, long Received)>();
            // The starting point at time zero makes the first window measure from the start of the
            // transfer.
            samples.Enqueue((0, 0));
            System.Threading.Tasks.Task<Sample> pending = null;
            try
            {
                using var timer = new System.Threading.PeriodicTimer(System.TimeSpan.FromMilliseconds(PollMs));
                // Polls every 250 ms until the copy ends. WaitForNextTickAsync throws when the
                // caller's token is cancelled.
                while (!copy.IsCompleted && await timer.WaitForNextTickAsync(token))
                {
                    long now = clock.ElapsedMilliseconds;
                    long received = System.Threading.Interlocked.Read(in counter.Received);
                    // LastByteAt starts at zero, so a copy that never receives a byte is also
                    // cancelled after 10 seconds.
                    if (now - System.Threading.Interlocked.Read(in counter.LastByteAt) >= NoProgressMs)
                    {
                        transfer.Cancel();
                        break;
                    }
                    // With one mirror, or after a switch, only the stall check applies.
                    if (!mirrors.Dual || switched) continue;
                    samples.Enqueue((now, received));
                    // No rate is judged during the first 15 seconds.
                    if (now < SlowWindowMs) continue;
                    // Removes samples older than the window and keeps the last one removed as the
                    // baseline, so the rate spans at least 15 seconds. For example, 3 MB over 15 s
                    // is about 200 KB/s, below the 512 KiB/s minimum.
                    var oldest = samples.Peek();
                    while (samples.Peek().At <= now - SlowWindowMs) oldest = samples.Dequeue();
                    double rate = (received - oldest.Received) * 1000.0 / (now - oldest.At);
                    // At most one probe runs at a time, and probes are at least a minute apart
                    // across transfers.
                    if (pending == null && rate < MinSpeed &&
                        (lastSlowCheck == 0 || System.Diagnostics.Stopwatch.GetElapsedTime(lastSlowCheck).TotalMilliseconds >= RecheckMs))
                    {
                        lastSlowCheck = System.Diagnostics.Stopwatch.GetTimestamp();
                        // The probe runs in the background so the loop keeps checking for stalls.
                        pending = CheckSlowTransfer(asset, transfer.Token);
                    }
                    if (pending != null && pending.IsCompleted)
                    {
                        var backup = await pending;
                        pending = null;
                        // Restarts only if the copy is still running and a full download from the
                        // alternate beats the remaining time. For example, at 1 MB/s with 60 MB
                        // left, the alternate must finish all of it within 48 s.
                        if (backup != null && !copy.IsCompleted && WorthRestarting(asset.Size, received, rate, backup))
                        {
                            transfer.Cancel();
                            break;
                        }
                    }
                }
                // A cancelled copy rethrows here, which hands the failure to DownloadReleaseEntry.
                await copy;
            }
            finally
            {
                // Stops and awaits any background probe and the copy before returning, so neither
                // outlives this transfer. Their cancellations are swallowed.
                transfer.Cancel();
                if (pending != null) try { await pending; } catch (System.OperationCanceledException) { }
                if (!copy.IsCompleted) try { await copy; } catch (System.OperationCanceledException) { }
            }
        }

        /// <summary>
        /// Streams the package into destination plus ".transfer" and hashes it as it writes. The
        /// file is moved over destination only after both the length and the SHA256 match, and the
        /// temporary path is deleted in every case.
        /// </summary>
        private async System.Threading.Tasks.Task Copy(System.Uri url, Velopack.VelopackAsset asset, string destination, Counter counter,
            System.Action<int> progress, System.Diagnostics.Stopwatch clock, System.Threading.CancellationToken token)
        {
            using var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // A stated length that differs from the asset size fails before anything is written.
            if (response.Content.Headers.ContentLength is { } size && size != asset.Size) throw new System.IO.IOException("Wrong package length.");

            using var input = await response.Content.ReadAsStreamAsync(token);
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            string temporary = destination + ".transfer";
            try
            {
                using (var file = new System.IO.FileStream(temporary, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 64 * 1024, System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous))
                {
                    var buffer = new byte[64 * 1024];
                    int lastPercent = -1;
                    long count = 0;
                    while (true)
                    {
                        int bytes = await input.ReadAsync(buffer, token);
                        if (bytes == 0) break;
                        count += bytes;
                        // Stops as soon as more bytes arrive than the asset size.
                        if (count > asset.Size) throw new System.IO.IOException("Oversized package.");
                        // Written with Interlocked because Transfer's polling loop reads these
                        // values from another thread.
                        System.Threading.Interlocked.Exchange(ref counter.LastByteAt, clock.ElapsedMilliseconds);
                        System.Threading.Interlocked.Exchange(ref counter.Received, count);
                        sha.AppendData(buffer, 0, bytes);
                        await file.WriteAsync(buffer.AsMemory(0, bytes), token);
                        // Progress is reported only when the whole percentage changes, so there
                        // are at most 101 calls.
                        int percent = (int)(100.0 * count / asset.Size);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress(percent);
                        }
                    }
                    if (count != asset.Size || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(sha.GetHashAndReset(), System.Convert.FromHexString(asset.SHA256)))
                        throw new System.IO.IOException("Package integrity failure.");
                }
                // A copy cancelled after its last byte still must not replace the destination.
                token.ThrowIfCancellationRequested();
                System.IO.File.Move(temporary, destination, true);
            }
            finally { System.IO.File.Delete(temporary); }
        }

        internal sealed record Index(System.Uri Root, Velopack.VelopackAssetFeed Feed, double Milliseconds)
        {
            /// <summary>
            /// The highest-version full package. ParseFeed ensures one exists.
            /// </summary>
            internal Velopack.VelopackAsset Target { get; } = Feed.Assets.Where(a => a.Type == Velopack.VelopackAssetType.Full).MaxBy(a => a.Version);
            internal bool Has(Velopack.VelopackAsset asset) => Feed.Assets.Any(item => SamePackage(item, asset));
        }

        internal sealed record Sample(double FirstByteMilliseconds, double BytesPerSecond)
        {
            /// <summary>
            /// Normal means the first byte came within 1.5 s and the rate is at least 512 KiB/s.
            /// </summary>
            internal bool Normal => FirstByteMilliseconds <= FirstByteMs && BytesPerSecond >= MinSpeed;
            /// <summary>
            /// Expected time is the first-byte delay plus size at the measured rate. A 200 ms delay
            /// at 2 MB/s for 10 MB gives 5.2 s.
            /// </summary>
            internal double Seconds(long size) => FirstByteMilliseconds / 1000.0 + size / BytesPerSecond;
        }

        /// <summary>
        /// Progress shared between Copy, which writes it, and Transfer's loop, which reads it.
        /// </summary>
        private sealed class Counter
        {
            internal long Received;
            internal long LastByteAt;
        }
    }
}
