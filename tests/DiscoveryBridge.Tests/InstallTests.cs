using System.Diagnostics;

namespace DiscoveryBridge.Tests;

/// <summary>
/// L'exe in un solo file (dist/DiscoveryBridge.exe, fatto con mkbundle) si installa, si aggiorna e si disinstalla
/// come servizio attraverso stubs/sc.exe. Il servizio avviato fa girare il Worker: solo dentro stubs/testnet.
/// </summary>
public class InstallTests
{
    private static void Run(string exe, string arguments, string folder)
    {
        using var process = Process.Start(Stubs.Program(exe, arguments, folder))!;
        process.WaitForExit();
    }

    [Fact]
    public void InstallsUpdatesAndUninstallsTheService()
    {
        Stubs.RequireTestnet();
        var folder = Stubs.NewTempFolder();
        var exe = Path.Combine(Stubs.Root, "dist", "DiscoveryBridge.exe");
        var service = Path.Combine(folder, "sc", "WelsaTiaDiscoveryBridge");

        Run(exe, "--install --silent", folder);
        var installed = Path.Combine("WelsaTia", "Discovery Bridge", "DiscoveryBridge.exe");
        Assert.True(File.ReadAllBytes(exe).SequenceEqual(File.ReadAllBytes(Path.Combine(folder, installed))));
        Assert.Equal(installed, File.ReadAllText(Path.Combine(service, "binPath")).Trim());
        var output = Path.Combine(service, "output.log");
        for (var wait = 0; wait < 60 && !File.ReadAllText(output).Contains("Discovery Bridge avviato"); wait++)
        {
            Thread.Sleep(500);
        }
        Assert.Contains("Discovery Bridge avviato", File.ReadAllText(output));

        Run(exe, "--install --silent", folder);
        var commands = File.ReadAllLines(Path.Combine(folder, "sc", "commands.log"));
        Assert.Single(commands, command => command.StartsWith("create "));
        Assert.StartsWith("config WelsaTiaDiscoveryBridge binPath= " + installed, commands[commands.Length - 2]);

        Run(exe, "--uninstall --silent", folder);
        Assert.False(Directory.Exists(service));

        // Il servizio non c'è più: sc delete fallisce e la disinstallazione non risulta riuscita
        var again = Stubs.Program(exe, "--uninstall --silent", folder);
        again.RedirectStandardOutput = true;
        using (var process = Process.Start(again)!)
        {
            Assert.Contains("Uninstallation failed", process.StandardOutput.ReadToEnd());
        }
        Directory.Delete(folder, true);
    }
}
