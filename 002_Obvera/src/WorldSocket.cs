/*
 * The game's connection to the world server, one per login attempt on its own GameObject. Open
 * chooses a route in the background (Auto probes through WindowsConnection.ChooseAsync; a fixed
 * mode opens its route alone), attaches the chosen connection to a queue and sends the auth
 * message first. Update drains the queue on the main thread into Message, so every callback
 * reaches the game there. A connection that cannot be made, is refused or closes becomes one
 * {"type":"error","message":…} before the welcome, or {"type":"offline","message":…} after it,
 * unless Close came first; the game closes on the server's own error or offline message. After
 * the welcome a ping goes out every PingSeconds; its pong gives PingMilliseconds, and a pong marked
 * report, or a probe that chose a connection that is not normal, calls SlowConnection once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace Obvera;

sealed class WorldSocket : MonoBehaviour
{
    const float PingSeconds = 2f;
    const string ClosedMark = "__closed";
    const string NotAllowed = "Для подключения к серверу нужен адрес wss://. Адрес ws:// доступен для локальной игры.";
    const string Unreachable = "Не удалось подключиться к серверу. Попробуй позже.";
    const string Refused = "Сервер отклонил подключение.";
    const string Broken = "Соединение с сервером прервано.";
    const string Lost = "Соединение с сервером потеряно.";

    [Serializable] sealed class Ending { public string type, message; }
    /// <summary>
    /// history holds the last ping times in milliseconds, newest last (the auth message's
    /// pingHistory).
    /// </summary>
    [Serializable] sealed class PingMessage { public string type = "ping"; public int pingId; public int[] history; }

    public Action<string> Message;
    public Action SlowConnection;
    /// <summary>
    /// Both are -1 until the first answer arrives.
    /// </summary>
    public int LastMoveResponseMilliseconds { get; private set; } = -1;
    public int PingMilliseconds { get; private set; } = -1;

    readonly ConcurrentQueue<string> inbox = new ConcurrentQueue<string>();
    readonly object gate = new object();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly List<int> history = new List<int>(ProbeQuality.Samples);
    CancellationTokenSource stop;
    /// <summary>
    /// Set once a route is chosen; sending chains every frame after the one before it.
    /// </summary>
    WindowsConnection connection;
    Task sending = Task.CompletedTask;
    /// <summary>
    /// Written by the background choice before it posts ClosedMark; null means the connection
    /// broke.
    /// </summary>
    volatile string failure;
    volatile bool probedSlow;
    bool stopped, welcomed, ended, slowReported;
    int moveCount, pendingMove, pingCount, pendingPing;
    long moveStart, pingStart, nextPing;

    public static bool IsAllowedEndpoint(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Host.Length == 0) return false;
        return uri.Scheme == "wss" || uri.Scheme == "ws" && uri.IsLoopback;
    }

    /// <summary>
    /// Mode 0 is Auto; 1 and 2 open that route of routes alone, without probing.
    /// </summary>
    public void Open(WindowsRoutes routes, int mode, string auth)
    {
        int slot = mode == 0 ? routes.Preferred : mode;
        string first = routes.Route(slot), second = mode == 0 && routes.Dual ? routes.Route(3 - slot) : null;
        if (!IsAllowedEndpoint(first) || second != null && !IsAllowedEndpoint(second)) { End(NotAllowed); return; }
        stop = CancellationTokenSource.CreateLinkedTokenSource(routes.Lifetime);
        CancellationToken token = stop.Token;
        // Parallel opening needs the second address.
        bool parallel = second != null && routes.Parallel;
        _ = Task.Run(() => ChooseAsync(new Uri(first), slot, second == null ? null : new Uri(second), parallel, mode == 0, auth, token));
    }

    async Task ChooseAsync(Uri preferred, int slot, Uri other, bool parallel, bool probe, string auth, CancellationToken token)
    {
        WindowsConnection chosen;
        try { chosen = await WindowsConnection.ChooseAsync(preferred, slot, other, parallel, probe, token); }
        catch (UnauthorizedAccessException) { End(Refused); return; }
        catch (Exception) { if (!token.IsCancellationRequested) End(Unreachable); return; }
        if (chosen == null) { End(Unreachable); return; }
        lock (gate)
        {
            // A close that came during the choice wins.
            if (stopped) { chosen.Dispose(); return; }
            connection = chosen;
            probedSlow = probe && !chosen.Quality.Normal;
            chosen.Attach(inbox);
            Queue(chosen, auth);
        }
    }

    void End(string reason)
    {
        failure = reason;
        inbox.Enqueue(ClosedMark);
    }

    /// <summary>
    /// Text frames go out one at a time, in call order. Nothing is sent before a route is chosen or
    /// after Close.
    /// </summary>
    public void Send(string text)
    {
        lock (gate) if (!stopped && connection != null) Queue(connection, text);
    }

    void Queue(WindowsConnection target, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        sending = SendAfterAsync(sending, target, data);
    }

    static async Task SendAfterAsync(Task previous, WindowsConnection target, byte[] data)
    {
        await previous.ConfigureAwait(false);
        // A failed send aborts the socket, so the read fails and the connection reports closing.
        try { await target.Socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { target.Socket.Abort(); }
    }

    void Update()
    {
        while (inbox.TryDequeue(out string text))
        {
            if (text == ClosedMark) ReportClosed();
            else Message?.Invoke(text);
        }
        if (welcomed && !ended && clock.ElapsedMilliseconds >= nextPing) Ping();
    }

    void ReportClosed()
    {
        if (ended) return;
        ended = true;
        string reason = failure ?? (welcomed ? Lost : Broken);
        Message?.Invoke(JsonUtility.ToJson(new Ending { type = welcomed ? "offline" : "error", message = reason }));
    }

    void Ping()
    {
        nextPing = clock.ElapsedMilliseconds + (long)(PingSeconds * 1000);
        pendingPing = ++pingCount;
        pingStart = clock.ElapsedMilliseconds;
        Send(JsonUtility.ToJson(new PingMessage { pingId = pendingPing, history = history.ToArray() }));
    }

    public void RecordPong(int pingId, bool report)
    {
        if (pingId > 0 && pingId == pendingPing)
        {
            PingMilliseconds = (int)(clock.ElapsedMilliseconds - pingStart);
            pendingPing = 0;
            if (history.Count == ProbeQuality.Samples) history.RemoveAt(0);
            history.Add(PingMilliseconds);
        }
        if (report) ReportSlow();
    }

    void ReportSlow()
    {
        if (slowReported) return;
        slowReported = true;
        SlowConnection?.Invoke();
    }

    /// <summary>
    /// Returns the id for the move message; its move_target or notice closes the sample.
    /// </summary>
    public int StartMoveSample()
    {
        pendingMove = ++moveCount;
        moveStart = clock.ElapsedMilliseconds;
        return pendingMove;
    }

    public void RecordMoveResponse(int moveId)
    {
        if (moveId != pendingMove) return;
        LastMoveResponseMilliseconds = (int)(clock.ElapsedMilliseconds - moveStart);
        pendingMove = 0;
    }

    /// <summary>
    /// Starts the pings at once.
    /// </summary>
    public void AcceptedWelcome()
    {
        welcomed = true;
        nextPing = 0;
        if (probedSlow) ReportSlow();
    }

    /// <summary>
    /// A graceful close sends what is queued and then a close frame; otherwise the socket is
    /// dropped at once. Either way nothing more reaches Message.
    /// </summary>
    public void Close(bool graceful)
    {
        WindowsConnection open;
        Task queued;
        lock (gate) { if (stopped) return; stopped = true; open = connection; queued = sending; }
        ended = true;
        // Cancelling would also end the chosen connection's read, so it only stops a choice.
        if (open == null) { stop?.Cancel(); return; }
        if (graceful) _ = CloseAfterAsync(queued, open);
        else open.Dispose();
    }

    static async Task CloseAfterAsync(Task previous, WindowsConnection open)
    {
        try
        {
            await previous.ConfigureAwait(false);
            using (CancellationTokenSource limit = new CancellationTokenSource(1000))
                await open.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", limit.Token).ConfigureAwait(false);
        }
        catch (Exception) { }
        finally { open.Dispose(); }
    }

    void OnDestroy() => Close(false);
}
