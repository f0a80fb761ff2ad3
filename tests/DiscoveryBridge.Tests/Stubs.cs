using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace DiscoveryBridge.Tests;

/// <summary>Avvio delle controfigure di stubs/ per i test: server RMM, file di stato, cartelle temporanee.</summary>
public static class Stubs
{
    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        }
        return dir;
    }

    /// <summary>Il Worker scansiona le sottoreti delle schede di rete: fuori da stubs/testnet toccherebbe la rete vera.</summary>
    public static void RequireTestnet()
    {
        if (Environment.GetEnvironmentVariable("DISCOVERYBRIDGE_TESTNET") != "1")
        {
            throw new InvalidOperationException("Test da eseguire solo dentro stubs/testnet: non si scansiona la rete vera");
        }
    }

    /// <summary>Il programma avviato nella cartella del test, con stubs/ in testa al PATH e stato e credenziali nella cartella.</summary>
    public static ProcessStartInfo Program(string fileName, string arguments, string folder)
    {
        var psi = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, UseShellExecute = false };
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
        psi.EnvironmentVariables["SC_STATE"] = Path.Combine(folder, "sc");
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + psi.EnvironmentVariables["PATH"];
        return psi;
    }

    public static string NewTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "dbridge-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Avvia stubs/rmm-server.py su una porta libera con una copia di stubs/state.json; restituisce l'URL.</summary>
    public static string StartRmmServer(string folder, out Process server)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        File.Copy(Path.Combine(Root, "stubs", "state.json"), Path.Combine(folder, "state.json"));
        server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "rmm-server.py")}\" state.json {port}")
        {
            WorkingDirectory = folder,
            UseShellExecute = false
        })!;

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return $"http://127.0.0.1:{port}";
            }
            catch (SocketException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static JObject ReadState(string folder)
    {
        return JObject.Parse(File.ReadAllText(Path.Combine(folder, "state.json")));
    }

    /// <summary>Mette il file credenziali dell'agent in XDG_CONFIG_HOME/WelsaTiaRMM, come lo lascia l'agent installato.</summary>
    public static string WriteCredentials(string configHome, string? secret = null)
    {
        var folder = Path.Combine(configHome, "WelsaTiaRMM");
        Directory.CreateDirectory(folder);
        var credentials = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "credentials.json")));
        credentials["DeviceSecret"] = secret ?? credentials["DeviceSecret"];
        var path = Path.Combine(folder, "credentials.json");
        File.WriteAllText(path, credentials.ToString());
        return path;
    }
}
