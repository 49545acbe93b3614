// Stand-in for the Hearthstone client's telemetry (the HearthstoneTelemetry client and
// messages, and TelemetryManagerComponentNetwork), written for this project. Each message
// sent gets its id; there is no telemetry service to take them, so they go no further. Joining a
// game server sends a connect message and enables the network component, which sends a sample
// of the connection's quality for that endpoint.
using System.Net;
using System.Runtime.CompilerServices;

namespace HearthstoneTelemetry
{
    public partial class TelemetryClient
    {
        private long m_nextId = 1;

        /// <summary>Sends a message; its id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long EnqueueMessage(object message)
        {
            return m_nextId++;
        }

    }

    public static class TelemetryManager
    {
        private static TelemetryClient s_client;
        private static TelemetryManagerComponentNetwork s_network;

        public static TelemetryClient Client() => s_client ?? (s_client = new TelemetryClient());

        public static TelemetryManagerComponentNetwork NetworkComponent()
            => s_network ?? (s_network = new TelemetryManagerComponentNetwork());
    }

    /// <summary>The client has joined a game server.</summary>
    public class ConnectToGameServer
    {
        public string Address { get; set; }
        public uint Port { get; set; }
        public uint GameHandle { get; set; }
        public int Mission { get; set; }
        public bool Spectator { get; set; }
    }

    /// <summary>A sample of a TCP connection's quality.</summary>
    public class TcpQualitySample
    {
        public string Address4 { get; set; }
        public int Port { get; set; }
    }
}

public partial class TelemetryManagerComponentNetwork
{
    public enum NetworkTelemetryEvent
    {
        ENABLE,
        DISABLE,
    }

    /// <summary>Starts or stops sampling the quality of the connection to an endpoint; starting
    /// sends a sample.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSendNetworkTelemetryEvents(NetworkTelemetryEvent telemetryEvent, IPEndPoint endPoint)
    {
        if (telemetryEvent == NetworkTelemetryEvent.DISABLE || endPoint == null) return;
        HearthstoneTelemetry.TelemetryManager.Client().EnqueueMessage(new HearthstoneTelemetry.TcpQualitySample
        {
            Address4 = endPoint.Address.ToString(),
            Port = endPoint.Port,
        });
    }
}
