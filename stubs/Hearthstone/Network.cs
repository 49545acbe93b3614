// Stand-in for the Hearthstone client's game-server connection, written for this project.
// Joining a game server connects a real TCP socket to the address given and sends the
// client's handshake; packets are framed as the replay server's stand-in sends them (int32
// little-endian type, int32 little-endian body length, body). Received packets are read on a
// background thread and handed on, one at a time, on the main thread each frame.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

public partial class Network : MonoBehaviour
{
    public enum DisconnectReason { UNKNOWN, GAME_OVER, CLIENT_QUIT, TIMEOUT }

    private const int HandshakePacket = 1;

    private static Network s_instance;
    private GameServerConnection m_gameServer;
    private GameServerInfo m_lastGameServerInfo;

    public static Network Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    public GameServerInfo GetLastGameServerJoined() => m_lastGameServerInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotoGameServer(GameServerInfo info, bool reconnecting)
    {
        m_lastGameServerInfo = info;
        m_gameServer?.Disconnect();
        m_gameServer = new GameServerConnection();
        m_gameServer.Connect(info.Address, (int)info.Port);
        // Once connected, the client's handshake: game handle, client handle (int32 LE) and password.
        var password = Encoding.UTF8.GetBytes(info.AuroraPassword ?? "");
        var handshake = new byte[8 + password.Length];
        BitConverter.GetBytes(info.GameHandle).CopyTo(handshake, 0);
        BitConverter.GetBytes(info.ClientHandle).CopyTo(handshake, 4);
        password.CopyTo(handshake, 8);
        SendToGameServer(HandshakePacket, handshake);
    }

    public bool IsConnectedToGameServer() => m_gameServer != null && m_gameServer.IsConnected;

    public void DisconnectFromGameServer(DisconnectReason reason)
    {
        m_gameServer?.Disconnect();
        m_gameServer = null;
        GameMgr.Get().OnGameServerDisconnected();
    }

    /// <summary>Sends a packet to the game server, as the game does for each of its messages.</summary>
    public void SendToGameServer(int type, byte[] body)
    {
        m_gameServer?.SendPacket(new PegasusPacket(type, body));
    }

    private void Update()
    {
        m_gameServer?.ProcessPackets();
    }
}

public class GameServerInfo
{
    public string Address;
    public uint Port;
    public uint GameHandle;
    public uint ClientHandle;
    public string AuroraPassword;
    public string Version;
    public int Mission;
    public bool SpectatorMode;
    public string SpectatorPassword;
}

public class PegasusPacket
{
    public int Type;
    public int Size;
    public byte[] Body;

    public PegasusPacket(int type, byte[] body)
    {
        Type = type;
        Body = body ?? new byte[0];
        Size = Body.Length;
    }
}

/// <summary>The socket to one game server: framed packets out, framed packets in.</summary>
public class GameServerConnection
{
    private TcpClient m_client;
    private NetworkStream m_stream;
    private readonly ConcurrentQueue<PegasusPacket> m_received = new ConcurrentQueue<PegasusPacket>();
    private volatile bool m_connected;

    /// <summary>Raised on the main thread with each packet from the server.</summary>
    public static event Action<PegasusPacket> PacketReceived;

    public bool IsConnected => m_connected;

    public void Connect(string address, int port)
    {
        try
        {
            m_client = new TcpClient();
            m_client.Connect(address, port);
            m_client.NoDelay = true;
            m_stream = m_client.GetStream();
            m_connected = true;
            new Thread(ReadLoop) { IsBackground = true, Name = "GameServerConnection" }.Start();
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"GameServerConnection: can't connect to {address}:{port}: {e.Message}");
            m_connected = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPacket(PegasusPacket packet)
    {
        if (!m_connected) return;
        var frame = new byte[8 + packet.Size];
        BitConverter.GetBytes(packet.Type).CopyTo(frame, 0);
        BitConverter.GetBytes(packet.Size).CopyTo(frame, 4);
        Array.Copy(packet.Body, 0, frame, 8, packet.Size);
        try { m_stream.Write(frame, 0, frame.Length); }
        catch (IOException) { m_connected = false; }
    }

    public void ProcessPackets()
    {
        while (m_received.TryDequeue(out var packet)) OnPacketReceived(packet);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPacketReceived(PegasusPacket packet)
    {
        PacketReceived?.Invoke(packet);
    }

    public void Disconnect()
    {
        m_connected = false;
        try { m_client?.Close(); }
        catch (SocketException) { }
    }

    private void ReadLoop()
    {
        var header = new byte[8];
        try
        {
            while (m_connected)
            {
                if (!ReadFully(header)) break;
                var body = new byte[BitConverter.ToInt32(header, 4)];
                if (!ReadFully(body)) break;
                m_received.Enqueue(new PegasusPacket(BitConverter.ToInt32(header, 0), body));
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        m_connected = false;
    }

    private bool ReadFully(byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }
}
