namespace DiscoveryBridge.Models;

public class ActionUpdate
{
    public string Status { get; set; } = string.Empty;
    public string? Result { get; set; }
    public string? Logs { get; set; }
}
