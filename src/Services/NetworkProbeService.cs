using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitec.Windows.Services
{
    public sealed class NetworkProbeResult
    {
        public bool Reachable { get; set; }
        public long LatencyMilliseconds { get; set; }
    }

    /// <summary>
    /// Checks that a server port answers before the voice client connects to it.
    /// </summary>
    public static class NetworkProbeService
    {
        /// <summary>
        /// Opens and closes one TCP connection and times it. A refused, unresolvable or timed-out
        /// connection gives Reachable false rather than an exception.
        /// </summary>
        public static async Task<NetworkProbeResult> ProbeTcpAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (TcpClient client = new TcpClient())
            using (CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                Stopwatch stopwatch = Stopwatch.StartNew();
                Task connect = client.ConnectAsync(host, port);
                Task finished = await Task.WhenAny(connect, Task.Delay(Timeout.Infinite, timeoutSource.Token)).ConfigureAwait(false);
                stopwatch.Stop();
                if (finished != connect || connect.IsFaulted)
                {
                    return new NetworkProbeResult { Reachable = false };
                }
                return new NetworkProbeResult { Reachable = true, LatencyMilliseconds = stopwatch.ElapsedMilliseconds };
            }
        }
    }
}
