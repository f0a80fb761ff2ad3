/*
 * Background loop of the service. Every 30 seconds it checks for agent credentials and waits 5
 * minutes when there are none. With credentials it handles pending server actions, then runs a
 * network scan when the interval has passed or a FORCE_SCAN action asked for one. Errors are
 * logged and the loop continues; only the stopping token ends it.
 */
using DiscoveryBridge.Models;
using DiscoveryBridge.Services;

namespace DiscoveryBridge;

public class Worker : BackgroundService
{
    private readonly ApiClient _apiClient;
    private readonly NetworkScanner _networkScanner;
    private readonly RemoteDeployService _deployService;
    private readonly int _scanIntervalMinutes;

    public Worker(
        IConfiguration configuration,
        ApiClient apiClient,
        NetworkScanner networkScanner,
        RemoteDeployService deployService)
    {
        _apiClient = apiClient;
        _networkScanner = networkScanner;
        _deployService = deployService;
        // Read from "ScanIntervalMinutes" in configuration, defaulting to 60 when the key is
        // absent.
        _scanIntervalMinutes = configuration.GetValue<int>("ScanIntervalMinutes", 60);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Serilog.Log.Information(
            "Discovery Bridge avviato (scansione ogni {Minutes} minuti)", _scanIntervalMinutes);

        // MinValue makes the first pass with credentials scan immediately.
        var lastScanTime = DateTime.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Carica le credenziali dell'agent RMM installato sul PC: senza device registrato non si lavora
                if (!_apiClient.LoadAgentCredentials())
                {
                    // Delays with the stopping token throw OperationCanceledException on shutdown.
                    // The catch filter lets it through, which ends ExecuteAsync.
                    await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                    continue;
                }

                // 1. Esegue le azioni in attesa (installazione remota, scansione forzata)
                var forcedScan = await ProcessPendingActionsAsync(stoppingToken);

                // 2. Esegue la scansione periodica se è tempo o se richiesta a mano
                if (forcedScan || DateTime.UtcNow - lastScanTime > TimeSpan.FromMinutes(_scanIntervalMinutes))
                {
                    // With a 60-minute interval and a scan at minute 0, the next periodic scan
                    // happens at the first 30-second tick after minute 60, since the comparison is
                    // strict.
                    await RunDiscoveryScanAsync();
                    // The timestamp is taken after the scan, so the interval counts from the end
                    // of the previous scan.
                    lastScanTime = DateTime.UtcNow;
                }

                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Serilog.Log.Error(ex, "Errore nel ciclo del Discovery Bridge");
                // This pause also observes the token, so a stop request during it ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }

        Serilog.Log.Information("Discovery Bridge fermato");
    }

    /// <summary>
    /// Returns true if at least one FORCE_SCAN action was handled in this pass.
    /// </summary>
    private async Task<bool> ProcessPendingActionsAsync(CancellationToken ct)
    {
        var forcedScan = false;
        var pending = await _apiClient.GetPendingActionsAsync();

        foreach (var action in pending)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }
            // Salta le azioni destinate a un altro dispositivo
            if (action.TargetDeviceId != null && action.TargetDeviceId != _apiClient.DeviceId)
            {
                // A null TargetDeviceId means the action applies to any bridge; a mismatched one
                // is skipped without changing its status.
                continue;
            }

            Serilog.Log.Information("Azione {Id} ({Type})", action.Id, action.Type);
            // The result of this status update is not checked; processing continues even if it
            // fails.
            await _apiClient.UpdateActionStatusAsync(action.Id, new ActionUpdate { Status = "PROCESSING" });

            if (action.Type == "FORCE_SCAN")
            {
                await _apiClient.UpdateActionStatusAsync(action.Id,
                    new ActionUpdate { Status = "COMPLETED", Result = "Scansione avviata" });
                forcedScan = true;
                // FORCE_SCAN is marked completed before the scan itself runs, which happens only
                // after every pending action has been handled.
                continue;
            }

            var log = new System.Text.StringBuilder();
            // Every other action type goes to DeployAsync. The callback collects timestamped lines
            // for the final status update and mirrors each one to the log.
            var success = await _deployService.DeployAsync(action, msg =>
            {
                log.AppendLine($"{DateTime.Now:HH:mm:ss} - {msg}");
                Serilog.Log.Information("[Azione {Id}] {Msg}", action.Id, msg);
            });

            // Sends the final status together with the collected deploy log.
            await _apiClient.UpdateActionStatusAsync(action.Id, new ActionUpdate
            {
                Status = success ? "COMPLETED" : "FAILED",
                Result = success ? "Installazione avviata sul dispositivo remoto" : "Installazione non riuscita",
                Logs = log.ToString()
            });
        }

        return forcedScan;
    }

    private async Task RunDiscoveryScanAsync()
    {
        Serilog.Log.Information("Avvio scansione della rete...");

        var devices = await _networkScanner.ScanSubnetAsync();
        Serilog.Log.Information("Scansione completata: {Count} dispositivi trovati", devices.Count);

        var report = new DiscoveryReport { Devices = devices };
        var sent = await _apiClient.SendDiscoveryReportAsync(report);
        if (sent)
        {
            Serilog.Log.Information("Report di scansione inviato");
        }
    }
}
