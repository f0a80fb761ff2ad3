namespace DiscoveryBridge.Models;

public class DiscoveryReport
{
    public string? DeviceId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public List<DiscoveredDevice> Devices { get; set; } = new();
}
