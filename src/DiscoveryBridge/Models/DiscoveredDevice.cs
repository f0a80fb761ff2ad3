namespace DiscoveryBridge.Models;

public class DiscoveredDevice
{
    public string IpAddress { get; set; } = string.Empty;
    public string? Hostname { get; set; }
    public List<int> OpenPorts { get; set; } = new();
}
