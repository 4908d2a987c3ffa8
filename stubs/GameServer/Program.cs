/*
 * Stand-in for the game server (not in the project), a WebSocket server on loopback:
 *   mono GameServer.exe [--port 8765] [--accounts accounts.txt] [--log frames.log] [--script script.jsonl] [--action-slots 18]
 * Port 0 picks a free port; the port in use is printed as "Listening on ws://127.0.0.1:PORT/".
 * Accounts file: one account a line, login TAB password TAB character name; a registration
 * appends its line. Log: every frame, both ways, as a JSON line {time, conn, dir, msg|text|control}.
 *
 * Every ping gets {"type":"pong","pingId":N} at once. An auth for a known account, or a
 * registration with a free login and character name, gets welcome, inventory_state and a state
 * snapshot, then the script runs; later snapshots of the players in the world follow every 200 ms.
 * A player's id is "p_" and the login in lower case, so a script can name it.
 * A wrong password or a taken name gets {"type":"error","message":…}. move gets move_target
 * (echoing moveId) and walks the player there; stop gets stopped.
 *
 * Script file (read again at each login, run for each session after its first snapshot; a missing
 * file is an empty script): one JSON
 * value a line; blank lines and lines starting with # are skipped.
 *   {"wait":"talk"}   waits until this client sends a message of type talk (after the wait is
 *                     reached; the server still answers that message as usual);
 *   {"type":"state",…} is merged into this session's snapshots: its fields stay in every later
 *                     snapshot until a later scripted state replaces them, and its players are
 *                     added to the server's own; a snapshot goes out at once;
 *   any other line    is sent as it is.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    sealed class Session
    {
        public int Number;
        public WebSocketConnection Socket;
        public string Login, Id, Name, WaitFor;
        public float X, Z, Yaw, TargetX, TargetZ;
        public bool Moving, SplitState, InWorld;
        public JObject Extra = new JObject();
        public List<string> Script = new List<string>();
        public int ScriptAt;
    }

    static class Program
    {
        const float DaySeconds = 1200, NightSeconds = 600, MoveSpeed = 4, TickSeconds = 0.2f;
        static readonly object gate = new object(), logGate = new object();
        static readonly List<Session> sessions = new List<Session>();
        static readonly HashSet<string> introduced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static string accountsPath = "accounts.txt", scriptPath;
        static int actionSlots = 18, connections;
        static StreamWriter log;

        static int Main(string[] args)
        {
            int port = 8765;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--accounts": accountsPath = args[i + 1]; break;
                    case "--log": log = new StreamWriter(args[i + 1], true, new UTF8Encoding(false)) { AutoFlush = true }; break;
                    case "--script": scriptPath = args[i + 1]; break;
                    case "--action-slots": actionSlots = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            if (args.Length % 2 != 0) { Console.Error.WriteLine("Usage: GameServer.exe [--port N] [--accounts FILE] [--log FILE] [--script FILE] [--action-slots N]"); return 2; }
            var listeners = new List<TcpListener> { new TcpListener(IPAddress.Loopback, port) };
            listeners[0].Start();
            port = ((IPEndPoint)listeners[0].LocalEndpoint).Port;
            // localhost may resolve to ::1 first, so the IPv6 loopback listens on the same port where it exists.
            try { var v6 = new TcpListener(IPAddress.IPv6Loopback, port); v6.Start(); listeners.Add(v6); } catch (SocketException) { }
            foreach (var listener in listeners) new Thread(() => { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
            Console.WriteLine("Listening on ws://127.0.0.1:" + port + "/");
            while (true) { Thread.Sleep((int)(TickSeconds * 1000)); Tick(); }
        }

        static void Serve(TcpClient client)
        {
            var session = new Session { Number = Interlocked.Increment(ref connections) };
            try
            {
                session.Socket = WebSocketConnection.Accept(client);
                if (session.Socket == null) return;
                session.Socket.Logged = (dir, control, text) => Log(session.Number, dir, control, text);
                lock (gate) sessions.Add(session);
                for (string text; (text = session.Socket.Receive()) != null;) Handle(session, text);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (gate) sessions.Remove(session);
                if (session.Socket != null) session.Socket.Dispose(); else client.Close();
            }
        }

        static void Handle(Session s, string text)
        {
            JObject msg;
            try { msg = JObject.Parse(text); } catch (JsonException) { return; }
            string type = (string)msg["type"];
            if (type == "ping") Send(s, new JObject { ["type"] = "pong", ["pingId"] = msg["pingId"] ?? 0 });
            else if (type == "auth" && s.Id == null) Auth(s, msg);
            else if (s.Id == null) return;
            else if (type == "move")
            {
                float x = (float?)msg["x"] ?? 0, z = (float?)msg["z"] ?? 0;
                lock (gate) { s.TargetX = x; s.TargetZ = z; s.Moving = true; }
                Send(s, new JObject { ["type"] = "move_target", ["moveId"] = msg["moveId"] ?? 0, ["x"] = x, ["z"] = z });
            }
            else if (type == "stop") { lock (gate) s.Moving = false; Send(s, new JObject { ["type"] = "stopped" }); }
            else if (type == "inv_hint") lock (gate) introduced.Add(s.Login);
            if (s.Id != null && type != null && type == s.WaitFor) { s.WaitFor = null; RunScript(s); }
        }

        static void Auth(Session s, JObject msg)
        {
            string login = ((string)msg["name"] ?? "").Trim(), password = (string)msg["password"] ?? "", character = ((string)msg["characterName"] ?? "").Trim();
            string error = null;
            lock (gate)
            {
                var accounts = File.Exists(accountsPath)
                    ? File.ReadAllLines(accountsPath).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')).ToList()
                    : new List<string[]>();
                var known = accounts.FirstOrDefault(a => string.Equals(a[0], login, StringComparison.OrdinalIgnoreCase));
                if ((bool?)msg["register"] == true)
                {
                    if (known != null || accounts.Any(a => string.Equals(a.Length > 2 ? a[2] : a[0], character, StringComparison.OrdinalIgnoreCase))) error = "Это имя уже занято.";
                    else { File.AppendAllText(accountsPath, login + "\t" + password + "\t" + character + "\n", new UTF8Encoding(false)); known = new[] { login, password, character }; }
                }
                else if (known == null || known.Length < 2 || known[1] != password) error = "Неверный логин или пароль.";
                if (error == null)
                {
                    s.Login = known[0]; s.Id = "p_" + known[0].ToLowerInvariant(); s.Name = known.Length > 2 && known[2].Length > 0 ? known[2] : known[0];
                    s.SplitState = (bool?)msg["splitState"] ?? false;
                    s.Script = scriptPath == null || !File.Exists(scriptPath) ? new List<string>() : File.ReadAllLines(scriptPath).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")).ToList();
                }
            }
            if (error != null) { Send(s, new JObject { ["type"] = "error", ["message"] = error }); return; }
            Send(s, new JObject
            {
                ["type"] = "welcome", ["id"] = s.Id, ["name"] = s.Name, ["actionSlotCount"] = actionSlots, ["splitState"] = s.SplitState,
                ["worldTime"] = WorldTime(), ["daySeconds"] = DaySeconds, ["nightSeconds"] = NightSeconds,
            });
            Send(s, Inventory(s, new JObject { ["type"] = "inventory_state" }));
            string snapshot; lock (gate) { s.InWorld = true; snapshot = Snapshot(s); }
            Send(s, snapshot);
            RunScript(s);
        }

        static JObject Inventory(Session s, JObject into)
        {
            into["inventory"] = new JArray(); into["equipment"] = new JArray();
            into["actionBar"] = new JArray(Enumerable.Repeat("", actionSlots));
            into["inventoryRevision"] = 1;
            lock (gate) into["inventoryIntroduced"] = introduced.Contains(s.Login);
            return into;
        }

        /// <summary>Sends the script's lines up to the next wait. Runs on the session's own receive thread.</summary>
        static void RunScript(Session s)
        {
            while (s.WaitFor == null && s.ScriptAt < s.Script.Count)
            {
                string line = s.Script[s.ScriptAt++].Trim();
                JObject item;
                try { item = JObject.Parse(line); } catch (JsonException) { Console.Error.WriteLine("Script line skipped, not a JSON object: " + line); continue; }
                if (item["wait"] != null && item["type"] == null) { s.WaitFor = (string)item["wait"]; continue; }
                if ((string)item["type"] != "state") { Send(s, line); continue; }
                string snapshot;
                lock (gate)
                {
                    foreach (var field in item.Properties()) if (field.Name != "type") s.Extra[field.Name] = field.Value.DeepClone();
                    snapshot = Snapshot(s);
                }
                Send(s, snapshot);
            }
        }

        static void Tick()
        {
            var outgoing = new List<KeyValuePair<Session, string>>();
            lock (gate)
            {
                foreach (var s in sessions.Where(x => x.InWorld && x.Moving))
                {
                    float dx = s.TargetX - s.X, dz = s.TargetZ - s.Z, distance = (float)Math.Sqrt(dx * dx + dz * dz), step = MoveSpeed * TickSeconds;
                    if (distance > 0) s.Yaw = (float)(Math.Atan2(dx, dz) * 180 / Math.PI);
                    if (distance <= step) { s.X = s.TargetX; s.Z = s.TargetZ; s.Moving = false; }
                    else { s.X += dx / distance * step; s.Z += dz / distance * step; }
                }
                foreach (var s in sessions.Where(x => x.InWorld)) outgoing.Add(new KeyValuePair<Session, string>(s, Snapshot(s)));
            }
            foreach (var pair in outgoing) Send(pair.Key, pair.Value);
        }

        /// <summary>Called under gate.</summary>
        static string Snapshot(Session to)
        {
            var players = new JArray(sessions.Where(x => x.InWorld).Select(p => new JObject
            {
                ["id"] = p.Id, ["name"] = p.Name, ["skin"] = "citizen", ["x"] = p.X, ["z"] = p.Z, ["yaw"] = p.Yaw, ["moving"] = p.Moving,
                ["stats"] = new JObject
                {
                    ["level"] = 1, ["health"] = 100, ["maxHealth"] = 100, ["mana"] = 50, ["maxMana"] = 50, ["moveSpeed"] = MoveSpeed,
                    ["experienceForNextLevel"] = 100, ["experienceToNextLevel"] = 100, ["maxLevel"] = 20, ["damageMin"] = 2, ["damageMax"] = 4,
                    ["attackRange"] = 1.6f, ["attackInterval"] = 1.5f,
                },
            }));
            var state = new JObject
            {
                ["type"] = "state", ["worldTime"] = WorldTime(), ["daySeconds"] = DaySeconds, ["nightSeconds"] = NightSeconds, ["totalPlayers"] = players.Count,
            };
            if (!to.SplitState) Inventory(to, state);
            foreach (var field in to.Extra.Properties())
            {
                if (field.Name == "players" && field.Value is JArray more) foreach (var p in more) players.Add(p.DeepClone());
                else state[field.Name] = field.Value.DeepClone();
            }
            state["players"] = players;
            return state.ToString(Formatting.None);
        }

        static float WorldTime() => (float)(clock.Elapsed.TotalSeconds % (DaySeconds + NightSeconds));

        static void Send(Session s, JObject message) => Send(s, message.ToString(Formatting.None));

        static void Send(Session s, string text)
        {
            try { s.Socket.Send(text); }
            catch (IOException) { s.Socket.Dispose(); }
            catch (ObjectDisposedException) { }
        }

        static void Log(int connection, string dir, string control, string text)
        {
            if (log == null) return;
            var line = new JObject { ["time"] = DateTime.Now.ToString("HH:mm:ss.fff"), ["conn"] = connection, ["dir"] = dir };
            if (control != null) line["control"] = control;
            else { try { line["msg"] = JToken.Parse(text); } catch (JsonException) { line["text"] = text; } }
            lock (logGate) log.WriteLine(line.ToString(Formatting.None));
        }
    }
}
