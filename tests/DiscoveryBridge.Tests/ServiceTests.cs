using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace DiscoveryBridge.Tests;

/// <summary>
/// Avvia il programma vero (mono DiscoveryBridge.exe) contro stubs/rmm-server.py e attende il primo report:
/// Worker, ApiClient, NetworkScanner, PortScanner e RemoteDeployService uniti come li registra Program.cs.
/// Solo dentro stubs/testnet: fuori la scansione toccherebbe la rete vera della macchina.
/// </summary>
public class ServiceRun : IDisposable
{
    public string Folder { get; } = Stubs.NewTempFolder();
    public JObject State { get; }

    public ServiceRun()
    {
        Stubs.RequireTestnet();
        var apiUrl = Stubs.StartRmmServer(Folder, out var server);
        Stubs.WriteCredentials(Path.Combine(Folder, "config"));
        var exe = Path.Combine(AppContext.BaseDirectory, "DiscoveryBridge.exe");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), $"{{ \"ApiUrl\": \"{apiUrl}\" }}");

        using var bridge = Process.Start(Stubs.Program("mono", $"\"{exe}\"", Folder))!;
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (!Stubs.ReadState(Folder)["reports"]!.HasValues && DateTime.UtcNow < deadline && !bridge.HasExited)
            {
                Thread.Sleep(500);
            }
            State = Stubs.ReadState(Folder);
        }
        finally
        {
            if (!bridge.HasExited)
            {
                bridge.Kill();
            }
            server.Kill();
        }
    }

    public JToken Action(string id) => State["actions"]!.First(a => (string?)a["id"] == id);

    public void Dispose() => Directory.Delete(Folder, true);
}

public class ServiceTests : IClassFixture<ServiceRun>
{
    private readonly ServiceRun _run;

    public ServiceTests(ServiceRun run)
    {
        _run = run;
    }

    [Fact]
    public void ForcedScanReportsTheLanAndSkipsOtherDevicesActions()
    {
        Assert.Equal("COMPLETED", (string?)_run.Action("act-1")["status"]);
        Assert.Equal("PENDING", (string?)_run.Action("act-2")["status"]);

        var report = _run.State["reports"]!.Single();
        Assert.Equal("dev-bridge-01", (string?)report["deviceId"]);
        var pc = report["devices"]!.Single(d => (string?)d["ipAddress"] == "10.77.0.10");
        Assert.Equal(new[] { 445, 3389 }, pc["openPorts"]!.Values<int>());
    }

    [Fact]
    public void RemoteInstallCopiesAndStartsTheInstaller()
    {
        var action = _run.Action("act-3");
        var logs = (string?)action["logs"];
        Assert.Equal("COMPLETED", (string?)action["status"]);
        Assert.Contains("Installer scaricato", logs);
        Assert.Contains("net.exe: Esecuzione comando riuscita", logs);
        Assert.Contains(@"Copia dell'installer in \\10.77.0.10\ADMIN$/Temp/WelsaTiaAgent.exe", logs);
        Assert.Contains("OPERAZIONE RIUSCITA: tentativo di eseguire \"WelsaTiaAgentSetup\"", logs);
        Assert.DoesNotContain("Pc10-Secret!", logs);
        Assert.True(File.Exists(Path.Combine(_run.Folder, @"\\10.77.0.10\ADMIN$", "Temp", "WelsaTiaAgent.exe")));
    }

    [Fact]
    public void RemoteInstallFailsWithoutAddressOrHost()
    {
        var noAddress = _run.Action("act-4");
        Assert.Equal("FAILED", (string?)noAddress["status"]);
        Assert.Contains("Dati mancanti per l'installazione remota: IpAddress", (string?)noAddress["logs"]);
        Assert.DoesNotContain(".exe", (string?)noAddress["logs"]);

        var noHost = _run.Action("act-5");
        Assert.Equal("FAILED", (string?)noHost["status"]);
        Assert.Contains("net.exe: Errore di sistema 53", (string?)noHost["logs"]);
        Assert.DoesNotContain("schtasks.exe", (string?)noHost["logs"]);
    }
}
