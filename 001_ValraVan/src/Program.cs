/*
 * Runs one launcher per install folder. It reads the approved update mirrors, picks one by region
 * and a remembered choice, and lets Velopack check for, download and apply a newer release, then
 * restart. When there is no update, or any step of the check fails, it starts the installed game
 * from the same folder and closes once the game exits. It passes a region hint to the game only
 * while that hint is still fresh. UpdateEndpoints validates and ranks the mirrors and stores the
 * last one used, while LaunchRegion holds a region measurement that any network address change
 * discards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Sources;

namespace ValraVan;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Runs first so Velopack can handle its install and update hooks, which may end the
        // process before any window appears.
        VelopackApp.Build().Run();

        var directory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // Hashing the upper-cased folder path gives one mutex name per install location regardless
        // of letter case, so a second start from the same folder returns at once while separate
        // installs can run side by side.
        var folderHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(directory.ToUpperInvariant())));
        using var mutex = new Mutex(true, @"Local\Dalnolia-" + folderHash, out var first);
        if (!first) return;

        ApplicationConfiguration.Initialize();
        using var window = new LauncherWindow(directory);
        Application.Run(window);
    }
}

sealed class LauncherWindow : Form
{
    private readonly string directory;
    private readonly Label status = new() { AutoSize = false, Text = "Проверяем обновления…" };
    private readonly ProgressBar progress = new() { Style = ProgressBarStyle.Marquee };
    /// <summary>
    /// Cancelled when the window closes, so a closed launcher neither continues updating nor starts
    /// the game.
    /// </summary>
    private readonly CancellationTokenSource stopped = new();

    public LauncherWindow(string directory)
    {
        this.directory = directory;
        Text = "Dalnolia Online · " + Application.ProductVersion;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(400, 106);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        status.SetBounds(20, 20, 360, 30);
        progress.SetBounds(20, 62, 360, 16);
        Controls.Add(status);
        Controls.Add(progress);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await StartGame();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        stopped.Cancel();
        base.OnFormClosed(e);
    }

    private async Task StartGame()
    {
        using var country = new LaunchRegion();
        // Redirects are not followed, so requests stay on hosts that Parse approved; cookies are
        // off and the client's own timeout is disabled.
        using var client = new HttpClient(new SocketsHttpHandler
        { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        // Failed discovery must never block launching the installed game.
        try
        {
            var endpoints = UpdateEndpoints.Read(directory);
            // A region is looked up only when there are two mirrors to choose between; a single
            // source skips that call.
            var region = endpoints.Dual ? await country.GetAsync(client, stopped.Token) : "UNKNOWN";
            var source = new MirrorSource(endpoints, client, region, endpoints.Previous(), stopped.Token);
            var updater = new UpdateManager(source,
                new UpdateOptions { ExplicitChannel = "stable", AllowVersionDowngrade = false },
                locator: null);

            // When the launcher runs outside a Velopack install, updating is skipped and the game
            // launches directly.
            if (updater.IsInstalled)
            {
                // WaitAsync lets a closed window abandon the check; the following throw also
                // catches a close that lands just as the check completes.
                var update = await updater.CheckForUpdatesAsync().WaitAsync(stopped.Token);
                stopped.Token.ThrowIfCancellationRequested();
                if (update is not null)
                {
                    // Throwing routes a downgrade into the fallback below, so the installed game
                    // still starts.
                    if (update.IsDowngrade) throw new InvalidDataException("Downgrade refused.");
                    status.Text = "Скачиваем обновление…";
                    progress.Style = ProgressBarStyle.Continuous;
                    // Reports are posted to the UI thread; the IsDisposed check drops any that
                    // arrive after the form is gone, and clamping keeps the value within the bar's
                    // 0 to 100 range.
                    var report = new Progress<int>(value =>
                        { if (!IsDisposed) progress.Value = Math.Clamp(value, 0, 100); });
                    await updater.DownloadUpdatesAsync(update, value => ((IProgress<int>)report).Report(value), stopped.Token);
                    stopped.Token.ThrowIfCancellationRequested();
                    // The mirror is remembered only after a successful download, or after a check
                    // that found nothing, so a failing mirror is never stored.
                    endpoints.Remember(source.Selected);
                    status.Text = "Устанавливаем обновление…";
                    updater.ApplyUpdatesAndRestart(update);
                    return; // Velopack owns the process from here.
                }
                endpoints.Remember(source.Selected);
            }
        }
        catch (Exception) when (!stopped.IsCancellationRequested)
        {
            // Reached only while the window is open: a short notice shows for 900 ms, then
            // launching proceeds. Errors caused by closing end quietly below.
            status.Text = "Обновление недоступно. Запускаем установленную игру.";
            await Task.Delay(900);
        }
        catch (Exception) when (stopped.IsCancellationRequested) 
        {
            return;
        }

        if (stopped.IsCancellationRequested) return;

        try
        {
            var start = new ProcessStartInfo(Path.Combine(directory, "Obvera.exe"))
            { WorkingDirectory = directory, UseShellExecute = false };
            // An inherited hint is removed so the game never receives a stale value; these
            // environment edits take effect because UseShellExecute is false.
            start.Environment.Remove("DALNOLIA_REGION_HINT");
            if (country.Hint is { } signed) start.Environment["DALNOLIA_REGION_HINT"] = signed;
            using var game = Process.Start(start) ?? throw new InvalidOperationException("Unity player did not start.");
            // The launcher stays hidden, still holding its mutex, until the game exits.
            Hide();
            await game.WaitForExitAsync();
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Не удалось запустить игру. Переустанови её с сайта.", "Dalnolia Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        Close();
    }
}

sealed record UpdateEndpoints(string Package, Uri[] Sources)
{
    internal static readonly Uri Ru = new("https://update-ru.mirror.example/windows/stable/");
    internal static readonly Uri Fun = new("https://update-fun.mirror.example/windows/stable/");

    internal static readonly Uri RegionUrl = new("https://play.mirror.example/region");

    internal const string ProductionId = "DalnoliaOnline";

    internal bool Dual => Sources.Length == 2;

    internal static UpdateEndpoints Read(string directory)
    {
        var id = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "UpdatePackage").Value;
        return Parse(id, File.ReadAllLines(Path.Combine(directory, "update-url.txt")));
    }

    internal static UpdateEndpoints Parse(string? id, IEnumerable<string> lines)
    {
        if (string.IsNullOrEmpty(id)) throw new InvalidDataException("Not a packaged launcher.");
        var sources = lines.Select(line => line.Trim()).Where(line => line.Length > 0)
            .Select(line => new Uri(line.TrimEnd('/') + "/", UriKind.Absolute)).ToArray();
        if (sources.Length is not (1 or 2) || sources.Distinct().Count() != sources.Length)
            throw new InvalidDataException("Invalid update sources.");

        foreach (var source in sources)
        {
            var approved = source.Scheme == Uri.UriSchemeHttps &&
                source.Host.Length > 0 && source.UserInfo.Length == 0 &&
                source.Query.Length == 0 && source.Fragment.Length == 0;
            // The production package accepts only the two built-in mirrors, so with two lines it
            // holds both. Any other package needs a single source on loopback or a .test host.
            var expected = id == ProductionId
                ? source == Ru || source == Fun
                : sources.Length == 1 && (source.IsLoopback || source.Host.EndsWith(".test", StringComparison.Ordinal));
            if (!approved || !expected) throw new InvalidDataException("Unapproved update source.");
        }
        return new UpdateEndpoints(id, sources);
    }

    /// <summary>
    /// Example: region "DE" with previous "ru" gives Ru; region "UA" gives Fun whatever was stored;
    /// no stored preference falls back to Fun.
    /// </summary>
    internal Uri Preferred(string region, string? previous) => !Dual ? Sources[0]
        : region == "RU" ? Ru
        : region == "UA" ? Fun
        : previous == "ru" ? Ru : Fun;

    private static string PreferenceFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalnolia", "update-zone.txt");

    /// <summary>
    /// Returns the file's raw text, or null for non-production packages or an unreadable file;
    /// Preferred matches only the exact text "ru".
    /// </summary>
    internal string? Previous()
    {
        if (Package != ProductionId) return null;
        try { return File.ReadAllText(PreferenceFile); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    internal void Remember(Uri selected)
    {
        // Only production packages persist, and only a mirror from this list, stored as "ru" or
        // "fun"; write failures are ignored.
        if (Package != ProductionId || !Sources.Contains(selected)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
            File.WriteAllText(PreferenceFile, selected == Ru ? "ru" : "fun");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

sealed partial class LaunchRegion : IDisposable
{
    internal const int TimeoutMs = 1000;
    internal const int LifetimeMs = 5 * 60 * 1000;

    private string region = "UNKNOWN";
    /// <summary>
    /// Counts address changes; revision holds the count seen at measurement, so any later change
    /// makes Hint null.
    /// </summary>
    private int addressChanges;
    private int revision;
    private ulong? measuredAt;

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    /// <summary>
    /// Subscribes to a static event, so Dispose must run to unhook it, which StartGame's using
    /// ensures.
    /// </summary>
    internal LaunchRegion() => NetworkChange.NetworkAddressChanged += NetworkChanged;
    public void Dispose() => NetworkChange.NetworkAddressChanged -= NetworkChanged;

    private void NetworkChanged(object? sender, EventArgs e) => Invalidate();

    internal void Invalidate() => Interlocked.Increment(ref addressChanges);

    internal string? Hint
    {
        get
        {
            // Example: if measured at tick 10000, the hint is offered through tick 309999 and is
            // null from 310000, once 300000 ms have passed.
            if (measuredAt is not { } measured || revision != Volatile.Read(ref addressChanges) ||
                GetTickCount64() - measured >= LifetimeMs) return null;
            // The region, a bar, then the tick count of the measurement.
            return $"{region}|{measured}";
        }
    }
}
