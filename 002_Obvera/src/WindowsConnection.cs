/*
 * Picks one of two WebSocket addresses by opening the preferred one and, when probing, timing the
 * handshake and four ping round trips. The other address is opened in parallel mode, or when the
 * preferred one is unusable or not normal; the better connection is kept and the other is
 * disposed. Each connection runs OpenAndProbeAsync in the background while CheckAsync waits for a
 * timeout, its own finish signal or a rejection shared by both, and gate guards everything the two
 * sides share. A rejection from either address aborts the choice with UnauthorizedAccessException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace Obvera;

// Connection quality from the opening handshake and a short burst of ping replies.
// A connection is normal when nothing is lost and opening time, median and spread stay within bounds.
readonly struct ProbeQuality
{
    /// <summary>
    /// Samples is a ping count; all the other values are milliseconds, and TotalMs is the budget
    /// for both addresses together.
    /// </summary>
    public const int Samples = 4, GapMs = 150, ReplyMs = 750, AddressMs = 4000, TotalMs = 8000, OpenMs = 1500, MedianMs = 180, SpreadMs = 100, TieMs = 20;
    public readonly double Open, Median, Spread;
    public readonly int Lost;
    public bool Normal => Lost == 0 && Open <= OpenMs && Median <= MedianMs && Spread <= SpreadMs;
    public ProbeQuality(double open, params double[] replies)
    {
        // Lost counts missing replies; the replies array is sorted in place.
        Open = open; Lost = Samples - replies.Length; Array.Sort(replies);
        int n = replies.Length;
        // Example: replies 40, 60, 80 and 300 give a median of 70 and a spread of 260, which is
        // not normal. With no replies both values are infinite.
        Median = n == 0 ? double.PositiveInfinity : (replies[n / 2] + replies[(n - 1) / 2]) / 2;
        Spread = n == 0 ? double.PositiveInfinity : replies[n - 1] - replies[0];
    }
    public bool BetterThan(ProbeQuality preferred)
    {
        // Checks run in order: a normal result, then fewer lost pings, then median, then spread.
        // Differences under TieMs count as equal, so on a tie the preferred connection stays.
        if (Normal != preferred.Normal) return Normal;
        if (Lost != preferred.Lost) return Lost < preferred.Lost;
        if (Math.Abs(Median - preferred.Median) >= TieMs) return Median < preferred.Median;
        return Math.Abs(Spread - preferred.Spread) >= TieMs && Spread < preferred.Spread;
    }
}

/// <summary>Opens a WebSocket to the preferred address, tries the other one when needed, and keeps the better connection.</summary>
sealed partial class WindowsConnection : IDisposable
{
    /// <summary>
    /// Probe pings carry ProbeBase plus the sample index as their ids.
    /// </summary>
    const int ProbeBase = 1000000000;
    readonly object gate = new object();
    readonly Stopwatch clock = new Stopwatch();
    readonly double[] sent = new double[ProbeQuality.Samples];
    readonly bool[] seen = new bool[ProbeQuality.Samples];
    readonly List<double> samples = new List<double>(ProbeQuality.Samples);
    /// <summary>
    /// denied is shared by both connections of one choice, while finished belongs to this
    /// connection.
    /// </summary>
    readonly TaskCompletionSource<bool> denied, finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Uri address;
    readonly CancellationToken token;
    /// <summary>
    /// Linked to the lifetime token; CheckAsync cancels it when the connection ends up unusable.
    /// </summary>
    readonly CancellationTokenSource opening;
    readonly RemoteCertificateValidationCallback certificateValidator;
    /// <summary>
    /// When set, probing stops, and Fail posts "__closed" to it.
    /// </summary>
    ConcurrentQueue<string> output;
    bool closed, pendingSend;
    int sentCount;
    /// <summary>
    /// Milliseconds from the start of the check until the socket opened; zero means it never
    /// opened.
    /// </summary>
    double handshake;

    public readonly int Slot;
    public WebSocket Socket { get; private set; }
    public ProbeQuality Quality { get; private set; }

    WindowsConnection(Uri url, int slot, TaskCompletionSource<bool> rejection, CancellationToken lifetime, RemoteCertificateValidationCallback validator)
    {
        address = url; Slot = slot; token = lifetime; denied = rejection; opening = CancellationTokenSource.CreateLinkedTokenSource(lifetime); certificateValidator = validator;
    }

    public static async Task<WindowsConnection> ChooseAsync(Uri preferred, int preferredSlot, Uri other,
        bool parallel, bool probe, CancellationToken token, RemoteCertificateValidationCallback validator = null)
    {
        token.ThrowIfCancellationRequested();
        TaskCompletionSource<bool> rejection = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Stopwatch total = Stopwatch.StartNew();
        WindowsConnection first = null, second = null, winner = null;
        try
        {
            first = new WindowsConnection(preferred, preferredSlot, rejection, token, validator);
            Task preferredCheck = first.CheckAsync(probe, ProbeQuality.AddressMs);
            if (!parallel || other == null) await preferredCheck;
            token.ThrowIfCancellationRequested();
            if (other != null && !rejection.Task.IsCompleted && (parallel || !first.Usable || (probe && !first.Quality.Normal)))
            {
                // The other address gets the opposite slot number.
                second = new WindowsConnection(other, preferredSlot == 1 ? 2 : 1, rejection, token, validator);
                // The second check's timeout is AddressMs, reduced to whatever remains of TotalMs.
                int remaining = (int)Math.Max(0, ProbeQuality.TotalMs - total.ElapsedMilliseconds);
                await Task.WhenAll(preferredCheck, second.CheckAsync(true, Math.Min(ProbeQuality.AddressMs, remaining)));
            }
            token.ThrowIfCancellationRequested();
            if (rejection.Task.IsCompleted) throw new UnauthorizedAccessException();
            if (first.Usable) winner = first;
            // The second connection wins only if it is strictly better; when neither is usable,
            // null is returned.
            if (second != null && second.Usable && (winner == null || second.Quality.BetterThan(first.Quality))) winner = second;
            return winner;
        }
        finally
        {
            // Losers are disposed even when an exception or cancellation leaves the method.
            if (!ReferenceEquals(first, winner)) first?.Dispose();
            if (!ReferenceEquals(second, winner)) second?.Dispose();
        }
    }

    bool Usable
    {
        get { lock (gate) return !closed && Socket?.State == WebSocketState.Open; }
    }

    async Task CheckAsync(bool probe, int timeout)
    {
        // The handshake and ping times are measured from the start of the check.
        clock.Start();
        Task wait = Task.Delay(timeout, token);
        _ = Task.Run(() => OpenAndProbeAsync(probe));
        await Task.WhenAny(wait, finished.Task, denied.Task);
        lock (gate)
        {
            Quality = new ProbeQuality(handshake, samples.ToArray());
            // The connection is closed if it never opened, if a send is still in flight at the
            // deadline, or if probing got no replies at all.
            if (handshake <= 0 || pendingSend || (probe && Quality.Lost == ProbeQuality.Samples)) closed = true;
        }
        if (!Usable)
        {
            opening.Cancel();
            Socket?.Dispose();
        }
    }

    async Task OpenAndProbeAsync(bool probe)
    {
        try
        {
            WebSocket ws = await WindowsHandshake.OpenAsync(address, opening.Token, certificateValidator);
            lock (gate)
            {
                // A handshake that finishes after the check gave up disposes its own socket.
                if (closed) { ws.Dispose(); return; }
                Socket = ws;
                handshake = clock.Elapsed.TotalMilliseconds;
            }
            ReceiveAsync();
            if (!probe) { finished.TrySetResult(true); return; }
            for (int i = 0; i < ProbeQuality.Samples; i++)
            {
                if (i > 0) await Task.Delay(ProbeQuality.GapMs, token);
                byte[] ping = Encoding.UTF8.GetBytes("{\"type\":\"ping\",\"pingId\":" + (ProbeBase + i) + "}");
                lock (gate)
                {
                    // Sending stops once the connection is closed, output is attached, or
                    // AddressMs has elapsed.
                    if (closed || output != null || clock.ElapsedMilliseconds >= ProbeQuality.AddressMs) return;
                    pendingSend = true;
                    sent[i] = clock.Elapsed.TotalMilliseconds;
                    sentCount++;
                }
                await Socket.SendAsync(new ArraySegment<byte>(ping), WebSocketMessageType.Text, true, token);
                lock (gate)
                {
                    pendingSend = false;
                    // Finishes early once every reply has arrived.
                    if (samples.Count == ProbeQuality.Samples) finished.TrySetResult(true);
                }
            }
            await Task.Delay(ProbeQuality.ReplyMs, token);
            finished.TrySetResult(true);
        }
        catch (Exception e)
        {
            // Every failure closes the connection; only UnauthorizedAccessException also signals
            // the shared rejection.
            Fail(e is UnauthorizedAccessException);
        }
    }

    void Fail(bool rejected)
    {
        ConcurrentQueue<string> nowClosed;
        // The closed check makes repeat calls do nothing.
        lock (gate) { if (closed) return; closed = true; if (rejected) denied.TrySetResult(true); finished.TrySetResult(true); nowClosed = output; }
        nowClosed?.Enqueue("__closed");
    }
    public void Dispose()
    {
        // closed is set first so that a handshake finishing later disposes its own socket.
        lock (gate) closed = true;
        opening.Dispose();
        Socket?.Dispose();
    }
}
