namespace DiscoveryBridge.Models;

public class DiscoveryAction
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? TargetDeviceId { get; set; }
    public string? IpAddress { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}
