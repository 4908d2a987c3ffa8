/*
 * The receiving half of WindowsConnection. ReceiveAsync reads whole text messages for as long as
 * the socket lives: replies to the probe pings (ids ProbeBase + i) become ping times in samples,
 * and every other message goes to output once the chosen connection is attached to it. Messages
 * that arrive before then are dropped, as the client sends nothing but probes until it attaches.
 * A failed read, including the peer's close, calls Fail.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;
namespace Obvera;

sealed partial class WindowsConnection
{
    /// <summary>
    /// Sends every later message to queue. A connection that closed before this call posts
    /// "__closed" to the queue at once, as Fail would have.
    /// </summary>
    public void Attach(ConcurrentQueue<string> queue)
    {
        bool ended;
        lock (gate) { output = queue; ended = closed; }
        if (ended) queue.Enqueue("__closed");
    }

    async void ReceiveAsync()
    {
        byte[] buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                string text = await NativeSocketReader.ReadAsync(Socket, buffer, token);
                // Timed before parsing, so the parser's first run does not count as network time.
                double arrived = clock.Elapsed.TotalMilliseconds;
                ConcurrentQueue<string> target;
                lock (gate)
                {
                    if (closed) return;
                    int probe = ProbeIndex(text);
                    if (probe >= 0)
                    {
                        // Only the first reply to a sent ping counts; its time runs from the send.
                        if (probe < sentCount && !seen[probe])
                        {
                            seen[probe] = true;
                            samples.Add(arrived - sent[probe]);
                            // A send still in flight finishes the check itself once it returns.
                            if (samples.Count == ProbeQuality.Samples && !pendingSend) finished.TrySetResult(true);
                        }
                        continue;
                    }
                    target = output;
                }
                target?.Enqueue(text);
            }
        }
        catch (Exception)
        {
            Fail(false);
        }
    }

    /// <summary>
    /// The sample index of a probe pong, or -1 for any other message.
    /// </summary>
    static int ProbeIndex(string text)
    {
        if (!text.Contains("\"pong\"")) return -1;
        int index;
        // A message that fails to parse is handed on like any other.
        try { index = JsonUtility.FromJson<PongMessage>(text).pingId - ProbeBase; } catch (Exception) { return -1; }
        return index >= 0 && index < ProbeQuality.Samples ? index : -1;
    }
}
