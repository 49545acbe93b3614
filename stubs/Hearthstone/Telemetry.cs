// Stand-in for the Hearthstone client's telemetry (the HearthstoneTelemetry client and
// messages, and TelemetryManagerComponentNetwork), written for this project. Messages are
// queued for the telemetry service, each with its id; there is no service to send them to, so
// they stay in the queue. Joining a game server sends a connect message and enables the
// network component, which samples the connection's quality for that endpoint.
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;

namespace HearthstoneTelemetry
{
    public partial class TelemetryClient
    {
        private readonly List<object> m_queue = new List<object>();
        private long m_nextId = 1;

        /// <summary>Queues a message for sending; its id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long EnqueueMessage(object message)
        {
            m_queue.Add(message);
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

    private IPEndPoint m_sampledEndPoint;

    /// <summary>Starts or stops sampling the quality of the connection to an endpoint; starting
    /// sends its first sample.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSendNetworkTelemetryEvents(NetworkTelemetryEvent telemetryEvent, IPEndPoint endPoint)
    {
        if (telemetryEvent == NetworkTelemetryEvent.DISABLE)
        {
            m_sampledEndPoint = null;
            return;
        }
        if (endPoint == null) return;
        m_sampledEndPoint = endPoint;
        HearthstoneTelemetry.TelemetryManager.Client().EnqueueMessage(new HearthstoneTelemetry.TcpQualitySample
        {
            Address4 = endPoint.Address.ToString(),
            Port = endPoint.Port,
        });
    }
}
