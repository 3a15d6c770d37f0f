namespace PacketlossMonitor.Models;

/// <summary>
/// The diagnostics ReconService gathers on an alert. PortProbes maps a TCP port to its status;
/// "OPEN" is the one good status.
/// </summary>
public class ReconResult
{
    public DateTime                Timestamp  { get; set; }
    public Dictionary<int, string> PortProbes { get; set; } = [];
    public string Tracert  { get; set; } = string.Empty;
    public string Pathping { get; set; } = string.Empty;
    public string Arp      { get; set; } = string.Empty;
    public string Nslookup { get; set; } = string.Empty;
}
