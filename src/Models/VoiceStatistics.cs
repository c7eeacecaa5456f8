/*
 * Holds sent and received byte totals and a ping value that starts at -1 until set.
 */
namespace Cyvitec.Windows.Models;

public sealed class VoiceStatistics
{
    public long ReceivedBytes { get; set; }
    public long SentBytes { get; set; }
    public int PingMs { get; set; } = -1;
}
