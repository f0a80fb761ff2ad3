using System.Net;
using System.Net.Sockets;

namespace DiscoveryBridge.Services;

/// <summary>
/// Verifica le porte TCP più comuni, quelle che dicono che tipo di dispositivo è
/// (SSH, web, RPC/SMB Windows, RDP, WinRM, stampanti).
/// </summary>
public class PortScanner
{
    private static readonly int[] CommonPorts = { 22, 80, 135, 139, 443, 445, 3389, 5985, 9100 };
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>Prova tutte le porte insieme e restituisce quelle aperte, in ordine crescente.</summary>
    public async Task<List<int>> ScanAsync(IPAddress address)
    {
        var results = await Task.WhenAll(CommonPorts.Select(async port => await IsOpenAsync(address, port) ? port : 0));
        return results.Where(port => port > 0).ToList();
    }

    private static async Task<bool> IsOpenAsync(IPAddress address, int port)
    {
        using var client = new TcpClient();
        try
        {
            var connect = client.ConnectAsync(address, port);
            if (await Task.WhenAny(connect, Task.Delay(ConnectTimeout)) != connect)
            {
                return false;
            }
            await connect;
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
