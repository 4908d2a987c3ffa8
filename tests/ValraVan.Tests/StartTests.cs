/*
 * The launcher as the installer leaves it, started through its native start: while one launcher
 * of an install runs its game, a second start from the same folder exits 0 at once, and the
 * launcher of another install starts its own game. The game takes the launcher's input and output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ValraVan.Tests;

public sealed class StartTests : IDisposable
{
    private static string Root(string directory) =>
        File.Exists(Path.Combine(directory, "Obvera.sln")) ? directory : Root(Path.GetDirectoryName(directory)!);

    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valravan-start-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> started = new();

    /// <summary>Starts a program with piped input and output, and its home (the install's registration) in the test folder.</summary>
    private Process Start(string program, string arguments = "")
    {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.EnvironmentVariables["HOME"] = folder;
        var process = Process.Start(info)!;
        started.Add(process);
        return process;
    }

    /// <summary>Installs through the installer's silent mode and gives the launcher's native start.</summary>
    private string Install(string name)
    {
        var installer = Path.Combine(Root(AppDomain.CurrentDomain.BaseDirectory), "004_RaltaVo", "bin", "Debug", "RaltaVo.exe");
        var setup = Start("mono", $"\"{installer}\" --silent --installto \"{Path.Combine(folder, name)}\"");
        setup.WaitForExit();
        Assert.Equal(0, setup.ExitCode);
        return Path.Combine(folder, name, "current", "ValraVan");
    }

    private static void GameRuns(Process launcher)
    {
        launcher.StandardInput.WriteLine("screen");
        launcher.StandardInput.Flush();
        var screen = Task.Run(() =>
        {
            for (string? line; (line = launcher.StandardOutput.ReadLine()) != null;) if (line == "end screen") return true;
            return false;
        });
        Assert.True(screen.Wait(60_000) && screen.Result, "The game did not start.");
    }

    public void Dispose()
    {
        // The end of its input ends the game, and the launcher closes after it.
        foreach (var process in started)
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(20_000)) process.Kill();
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ASecondStartOfAnInstallEndsAtOnceAndAnotherInstallStartsItsGame()
    {
        var launcher = Install("First");
        GameRuns(Start(launcher));
        var second = Start(launcher);
        Assert.True(second.WaitForExit(20_000), "A second launcher runs.");
        Assert.Equal(0, second.ExitCode);
        GameRuns(Start(Install("Other")));
    }
}
