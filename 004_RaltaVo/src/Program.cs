/*
 * Installs the game from a setup executable embedded in this assembly, either silently from the
 * command line or for the setup window. Install checks the target folder, unpacks the embedded
 * executable to a temp folder, runs it silently and waits, then checks the folder again with
 * IsGameDirectory. PackageId ties the steps together: it names the registry key, the default
 * folder and the id the manifest must hold.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace RaltaVo;

internal static class Program
{
    private static readonly Assembly PayloadAssembly = Assembly.GetExecutingAssembly();
    /// <summary>
    /// Single throws if the PackageId metadata entry is missing or repeated, so the program cannot
    /// start without exactly one.
    /// </summary>
    private static readonly string PackageId = PayloadAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "PackageId").Value!;

    [STAThread]
    private static int Main(string[] args)
    {
        // Only exactly these three arguments select silent mode; any other command line opens the
        // window. The exit code is 0 on success and 1 on any failure.
        if (args is ["--silent", "--installto", var location])
        {
            try
            {
                Install(location).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        ApplicationConfiguration.Initialize();
        using var window = new SetupWindow();
        Application.Run(window);
        return 0;
    }

    internal static string DefaultLocation()
    {
        using var registration = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + PackageId);
        // If there is no earlier registration, or its value is not a string, the default is the
        // package id under local app data, for example "%LOCALAPPDATA%\<PackageId>".
        return registration?.GetValue("InstallLocation") as string ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PackageId);
    }

    private static bool IsGameDirectory(string path)
    {
        // A folder counts as the game's only if Update.exe exists and current\sq.version holds an
        // id element equal to PackageId. A malformed manifest makes XDocument.Load throw, and
        // Install fails with that error.
        var manifest = Path.Combine(path, "current", "sq.version");
        return File.Exists(Path.Combine(path, "Update.exe")) && File.Exists(manifest) &&
            XDocument.Load(manifest).Descendants().Any(element => element.Name.LocalName == "id" && element.Value == PackageId);
    }

    internal static async Task Install(string location)
    {
        if (!Path.IsPathFullyQualified(location)) throw new IOException("Укажи полный путь к папке установки.");
        // Trimming turns "D:\Games\" into "D:\Games". A drive root keeps its separator and has no
        // parent, so the next check rejects it.
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
        if (Directory.GetParent(target) == null) throw new IOException("Выбери отдельную папку на диске.");
        // A missing or empty folder is accepted, and so is a folder that already holds the game,
        // which allows reinstalling over it.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any() && !IsGameDirectory(target))
            throw new IOException("Выбери пустую папку или папку с установленной Dalnolia Online.");

        var temp = Directory.CreateTempSubdirectory("RaltaVo-").FullName;
        var payload = Path.Combine(temp, "Setup.exe");
        try
        {
            using (var source = PayloadAssembly.GetManifestResourceStream("VelopackSetup.exe")
                ?? throw new IOException("Файл установки отсутствует. Скачай установщик заново."))
            using (var output = File.Create(payload)) await source.CopyToAsync(output);

            var installer = new ProcessStartInfo(payload) { UseShellExecute = false };
            installer.ArgumentList.Add("--silent");
            installer.ArgumentList.Add("--installto");
            installer.ArgumentList.Add(target);
            using var process = Process.Start(installer) ?? throw new IOException("Не удалось открыть установщик.");
            await process.WaitForExitAsync();
            // A zero exit code alone is not enough: the folder must also pass the same game check
            // afterwards.
            if (process.ExitCode != 0 || !IsGameDirectory(target)) throw new IOException("Установка не завершилась. Проверь свободное место и права на выбранную папку.");
        }
        finally
        {
            // A failed cleanup is swallowed so that it cannot hide the install's own result or
            // exception.
            try { File.Delete(payload); Directory.Delete(temp); } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
    }
}
