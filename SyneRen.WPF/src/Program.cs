using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SyneRen.Core.Logging;

namespace SyneRen.WPF;

/// <summary>
/// Entry point. Screenshot and demo modes run before the Velopack hook and the single-instance
/// mutex, so they can run next to a live copy.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Screenshot mode: render the windows to PNG and exit
        if (args.Length >= 2 && args[0] == "--screenshot")
        {
            Screenshots.ScreenshotRunner.Run(args[1]);
            return;
        }
        // Demo mode: show the overlay with synthetic audio for the given number of seconds
        if (args.Length >= 2 && args[0] == "--demo" && int.TryParse(args[1], out var demoSeconds))
        {
            Screenshots.ScreenshotRunner.RunDemo(demoSeconds);
            return;
        }

        // Velopack must run first — installer hooks expect immediate exit for install/update/uninstall/restart exes
        Velopack.VelopackApp.Build().Run();

        // Single-instance guard via named mutex
        using var mutex = new Mutex(true, "SyneRen_v3_SingleInstance", out var createdNew);
        // The mutex is held until Main returns after app.Run, so a second launch exits here
        // without doing anything.
        if (!createdNew)
            return;

        // Kill legacy instances from previous installs
        KillLegacyInstances();

        var host = Host.CreateDefaultBuilder(args)
            .ConfigureLogging((_, lb) => ScrubbingLoggerFactory.Register(lb.Services))
            .ConfigureServices(DependencyInjection.Register)
            .Build();

        // Set before the App is constructed so App code can resolve services from the host.
        App.Services = host.Services;

        var app = new App();
        app.Run();
    }

    /// <summary>
    /// Kills other running processes with the current or legacy process names,
    /// and removes the stale HKCU Run registry entry from previous installs.
    /// </summary>
    private static void KillLegacyInstances()
    {
        var self = Environment.ProcessId;
        var candidates = new[] { "SyneRen", "syneren_win", "iris_whisper_win" };
        foreach (var name in candidates)
        {
            foreach (var proc in Process.GetProcessesByName(name))
            {
                // Disposed on every path, our own process included, so no handle stays open.
                using var owned = proc;
                if (proc.Id == self) continue;
                // Ending the whole tree also stops any child processes of the old copy.
                try { proc.Kill(entireProcessTree: true); }
                catch { /* already exited or access denied */ }
            }
        }

        // Remove stale HKCU Run entries set by previous installs
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            // key is null when the Run key is absent. A missing value is not an error.
            key?.DeleteValue("SyneRen", throwOnMissingValue: false);
        }
        catch { /* ignore */ }
    }
}
