/*
 * Stand-in for Velopack's native setup program (Setup.exe), which the installer embeds and runs,
 * and for the Update.exe it leaves in the install folder. "--silent --installto DIR" writes
 * DIR/Update.exe (a copy of this program), unpacks the embedded payload into DIR/current and writes
 * DIR/current/sq.version with the package id and version, and registers DIR as the InstallLocation
 * of HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\<id>. "apply --package P --waitPid N
 * --rootDir R" waits for process N, puts the package's files and its manifest into R/current and
 * starts the launcher again. The exit code is 0 on success and 1 on any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace VelopackSetup;

static class Program
{
    static string Metadata(string key) => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == key).Value;

    [DllImport("libc", SetLastError = true)]
    static extern int chmod(string path, int mode);

    /// <summary>
    /// Zip entries lose the execute bit, so the launcher's native start (see stubs/MonoHost) gets
    /// it back on a system that has one.
    /// </summary>
    static void Executable(string current)
    {
        var host = Path.Combine(current, "ValraVan");
        if (Path.DirectorySeparatorChar == '/' && File.Exists(host) && chmod(host, 0x1ED) != 0) // 0755
            throw new IOException("Cannot make " + host + " executable.");
    }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 3 && args[0] == "--silent" && args[1] == "--installto") Install(args[2]);
            else if (args.Length > 0 && args[0] == "apply") Apply(args);
            else throw new ArgumentException("Usage: --silent --installto DIR | apply --package P --waitPid N --rootDir R");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    static void Install(string location)
    {
        var root = Path.GetFullPath(location);
        var current = Path.Combine(root, "current");
        Directory.CreateDirectory(root);
        File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(root, "Update.exe"), true);
        if (Directory.Exists(current)) Directory.Delete(current, true);
        using (var payload = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new IOException("The payload is missing.")))
            payload.ExtractToDirectory(current);
        Executable(current);
        new XDocument(new XElement("package", new XElement("metadata",
            new XElement("id", Metadata("PackageId")),
            new XElement("version", Metadata("PackageVersion")),
            new XElement("mainExe", "ValraVan.exe")))).Save(Path.Combine(current, "sq.version"));
        using (var registration = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Metadata("PackageId")))
            registration.SetValue("InstallLocation", root);
    }

    static void Apply(string[] args)
    {
        string Option(string name) => args.SkipWhile(arg => arg != name).Skip(1).FirstOrDefault()
            ?? throw new ArgumentException("Missing " + name + ".");
        try { Process.GetProcessById(int.Parse(Option("--waitPid"))).WaitForExit(); }
        catch (ArgumentException) { } // The process has already exited.

        // A Velopack package is a zip holding its manifest (*.nuspec) at the top and the
        // program's files under lib/app/.
        var current = Path.Combine(Option("--rootDir"), "current");
        var staging = current + ".new";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        using (var package = ZipFile.OpenRead(Option("--package")))
        {
            foreach (var entry in package.Entries.Where(entry => entry.FullName.StartsWith("lib/app/") && entry.Name.Length > 0))
            {
                var target = Path.Combine(staging, entry.FullName.Substring("lib/app/".Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target);
            }
            var manifest = package.Entries.Single(entry => entry.FullName.EndsWith(".nuspec") && !entry.FullName.Contains("/"));
            manifest.ExtractToFile(Path.Combine(staging, "sq.version"), true);
        }
        if (Directory.Exists(current)) Directory.Delete(current, true);
        Directory.Move(staging, current);
        Executable(current);

        // The native host, when the package has one, is the launcher's start; else the managed
        // launcher runs under Mono.
        var host = Path.Combine(current, "ValraVan");
        Process.Start(new ProcessStartInfo(File.Exists(host) ? host : Path.Combine(current, "ValraVan.exe"))
            { WorkingDirectory = current, UseShellExecute = false });
    }
}
