// Test helper: runs Obvera.exe from a copy of its build folder (its own PlayerPrefs and routes file)
// against the game server stand-in, types input commands and reads the `screen` record.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obvera.Client.Tests
{
    sealed class ClientRun : IDisposable
    {
        static readonly string Root = FindRoot();
        readonly Process client, server;
        readonly StringBuilder output = new StringBuilder();
        public readonly string Folder;

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Obvera.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Starts the server stand-in (with one account hero/secret1 named Hero and the script's
        /// lines) unless <paramref name="withServer"/> is false, then the client with its arguments (and the saved
        /// PlayerPrefs file's text, when given), from a copy without the named mode-map bundle, when given.</summary>
        public ClientRun(string script = "", bool withServer = true, string arguments = "", string serverArguments = "", string playerPrefs = null, string withoutMap = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "obvera-" + Guid.NewGuid().ToString("N"));
            var game = Path.Combine(Folder, "game");
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "002_Obvera", "bin", "Debug"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(game, file.Substring(Path.Combine(Root, "002_Obvera", "bin", "Debug").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            if (withServer)
            {
                File.WriteAllText(Path.Combine(Folder, "accounts.txt"), "hero\tsecret1\tHero\n");
                File.WriteAllText(Path.Combine(Folder, "script.jsonl"), script);
                server = Mono(Path.Combine(Root, "stubs", "GameServer", "bin", "Debug", "GameServer.exe"),
                    "--port 0 --accounts accounts.txt --log frames.log --script script.jsonl " + serverArguments, Folder);
                var listening = server.StandardOutput.ReadLine() ?? "";
                var port = listening.Substring(listening.LastIndexOf(':') + 1).TrimEnd('/');
                File.WriteAllText(Path.Combine(game, "server-url.txt"), "ws://localhost:" + port + "/ws\n");
            }
            if (withoutMap != null) File.Delete(Directory.GetFiles(Path.Combine(game, "Obvera_Data", "StreamingAssets", "Modes"), withoutMap, SearchOption.AllDirectories).Single());
            if (playerPrefs != null) File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(game, "Obvera_Data", "Persistent")).FullName, "PlayerPrefs.json"), playerPrefs);
            client = Mono(Path.Combine(game, "Obvera.exe"), arguments, game);
            client.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            client.BeginOutputReadLine();
            client.BeginErrorReadLine();
        }

        static Process Mono(string program, string arguments, string folder)
        {
            var info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                WorkingDirectory = folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            return Process.Start(info);
        }

        /// <summary>Types input command lines, as a player would.</summary>
        public void Type(params string[] commands)
        {
            foreach (var command in commands) client.StandardInput.WriteLine(command);
            client.StandardInput.Flush();
        }

        /// <summary>The next screen record, after the commands typed so far have run.</summary>
        public string Screen()
        {
            int seen;
            lock (output) seen = Count(output.ToString());
            Type("screen");
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                string text;
                lock (output) text = output.ToString();
                if (Count(text) > seen)
                {
                    int end = text.LastIndexOf("end screen", StringComparison.Ordinal);
                    return text.Substring(text.LastIndexOf("screen ", end - 1, StringComparison.Ordinal), end - text.LastIndexOf("screen ", end - 1, StringComparison.Ordinal));
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no screen record");
        }

        static int Count(string text) => text.Split('\n').Count(line => line.TrimEnd() == "end screen");

        /// <summary>Reads the screen until it shows the text (the world answers within frames, not at once).</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string screen;
            do { screen = Screen(); if (screen.Contains(text)) return screen; Type("frames 5"); }
            while (DateTime.UtcNow < until);
            throw new Xunit.Sdk.XunitException("«" + text + "» not on the screen:\n" + screen);
        }

        /// <summary>Reads the screen until the text has left it.</summary>
        public void WaitGone(string text, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (Screen().Contains(text)) { if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("«" + text + "» stays on the screen"); Type("frames 5"); }
        }

        /// <summary>The top-left corner of the first label on the screen whose text ends with this text, or (-1, -1).</summary>
        public static (int x, int y) LabelAt(string screen, string text)
        {
            var match = Regex.Match(screen, "label \"[^\n]*?" + Regex.Escape(text) + "\" (-?\\d+),(-?\\d+) ");
            return match.Success ? (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : (-1, -1);
        }

        /// <summary>Whether the invisible button drawn after the first label with this caption is disabled.</summary>
        public static bool Disabled(string screen, string caption)
        {
            var lines = screen.Split('\n');
            int at = Array.FindIndex(lines, l => l.StartsWith("label \"" + caption + "\" "));
            if (at < 0) throw new Xunit.Sdk.XunitException("«" + caption + "» not on the screen:\n" + screen);
            return lines.Skip(at).First(l => l.StartsWith("button ")).TrimEnd().EndsWith(" disabled");
        }

        /// <summary>The server's log of frames, both ways, one JSON line each.</summary>
        public string ServerLog
        {
            get { try { using var reader = new StreamReader(new FileStream(Path.Combine(Folder, "frames.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return reader.ReadToEnd(); } catch (IOException) { return ""; } }
        }

        /// <summary>The server log's lines of the frames of this type that the client has sent.</summary>
        public string[] Sent(string type) => ServerLog.Split('\n').Where(l => l.Contains("\"dir\":\"in\"") && l.Contains("\"type\":\"" + type + "\"")).ToArray();

        /// <summary>Waits until the server log holds the text.</summary>
        public string WaitForLog(string text, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until) { var log = ServerLog; if (log.Contains(text)) return log; Thread.Sleep(50); }
            throw new Xunit.Sdk.XunitException("«" + text + "» not in the server log:\n" + ServerLog);
        }

        /// <summary>Types the login and password into the login form and waits for the text (the world's HUD).</summary>
        public string Login(string password = "secret1", string until = "Меню")
        {
            WaitFor("Войти в мир");
            Type("type hero", "click 342 596", "type " + password, "click \"Войти в мир\"");
            return WaitFor(until);
        }

        /// <summary>Types quit and returns the exit code.</summary>
        public int Quit()
        {
            Type("quit");
            client.StandardInput.Close();
            if (!client.WaitForExit(20000)) throw new TimeoutException("the client did not exit");
            return client.ExitCode;
        }

        public void Dispose()
        {
            foreach (var process in new[] { client, server })
                try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
