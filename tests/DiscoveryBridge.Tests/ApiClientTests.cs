using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DiscoveryBridge.Models;
using DiscoveryBridge.Services;
using Microsoft.Extensions.Configuration;

namespace DiscoveryBridge.Tests;

public class ApiClientTests : IDisposable
{
    private readonly string _folder = Stubs.NewTempFolder();
    private readonly Process _server;
    private readonly string _apiUrl;

    public ApiClientTests()
    {
        _apiUrl = Stubs.StartRmmServer(_folder, out _server);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));
    }

    public void Dispose()
    {
        _server.Kill();
        Directory.Delete(_folder, true);
    }

    private static ApiClient NewClient(string apiUrl)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiUrl"] = apiUrl })
            .Build();
        return new ApiClient(configuration);
    }

    [Fact]
    public async Task On401RereadsCredentialsAndRetriesOnce()
    {
        // L'agent cambia il secret senza che cambi la data del file: solo il 401 fa rileggere le credenziali
        var fileTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var path = Stubs.WriteCredentials(Path.Combine(_folder, "config"), "old-secret");
        File.SetLastWriteTimeUtc(path, fileTime);
        var client = NewClient(_apiUrl);

        Stubs.WriteCredentials(Path.Combine(_folder, "config"));
        File.SetLastWriteTimeUtc(path, fileTime);

        Assert.True(await client.UpdateActionStatusAsync("act-2", new ActionUpdate { Status = "PROCESSING" }));
        Assert.Equal("PROCESSING", (string?)Stubs.ReadState(_folder)["actions"]![1]!["status"]);
    }

    [Fact]
    public async Task WithoutCredentialsFileSendsNothing()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = NewClient($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

        Assert.False(await client.SendDiscoveryReportAsync(new DiscoveryReport()));
        Assert.Empty(await client.GetPendingActionsAsync());
        Assert.False(listener.Pending());
        listener.Stop();
    }

    [Fact]
    public async Task PhpApiUrlUsesItsFolder()
    {
        Stubs.WriteCredentials(Path.Combine(_folder, "config"));
        var client = NewClient(_apiUrl + "/index.php");

        Assert.Equal(5, (await client.GetPendingActionsAsync()).Count);
    }
}
