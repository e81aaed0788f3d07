// Stand-in for Netcode's NetworkManager: a host (id 0) or a client (1, 2, ... in join order) over a real
// TCP transport on 127.0.0.1. Frames are length-prefixed; a reader thread per socket queues what arrives
// and the main thread handles it at frame start (EngineLoop.BeforeUpdate). Clients talk only to the host,
// which sends every client the connected ids whenever they change.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;

    private const byte WelcomeFrame = 1, IdsFrame = 2, NamedFrame = 3;
    private const int JoinTimeoutMs = 5000;

    private Session session;

    public static NetworkManager Singleton { get; private set; }

    // Stand-in: the TCP port on 127.0.0.1.
    public int Port { get; set; } = 7777;
    public ulong LocalClientId { get; private set; }
    // Host included; a client keeps the list the host sent last.
    public IReadOnlyList<ulong> ConnectedClientsIds { get; private set; } = Array.Empty<ulong>();
    public bool IsServer { get; private set; }
    public bool IsListening => session != null;
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    public NetworkSpawnManager SpawnManager { get; } = new();

    // Main thread, on a client, with the host's id when the connection to the host is lost.
    public event Action<ulong> OnClientDisconnectCallback;

    private void Awake()
    {
        Singleton = this;
        EngineLoop.BeforeUpdate += Pump;
    }

    private void OnDestroy()
    {
        EngineLoop.BeforeUpdate -= Pump;
        Shutdown();
        if (ReferenceEquals(Singleton, this)) Singleton = null;
    }

    // False when already started or the port is taken.
    public bool StartHost()
    {
        if (IsListening) return false;
        var listener = new TcpListener(IPAddress.Loopback, Port);
        try { listener.Start(); }
        catch (SocketException e) { Log($"Cannot host on 127.0.0.1:{Port}: {e.Message}"); return false; }
        var s = new Session { IsHost = true, Listener = listener };
        Begin(s, ServerClientId, new[] { ServerClientId });
        StartThread(() => AcceptLoop(s));
        return true;
    }

    // Waits (at most 5 s) until the host has given this client its id.
    public bool StartClient()
    {
        if (IsListening) return false;
        var s = new Session();
        var tcp = new TcpClient { NoDelay = true };
        var clock = Stopwatch.StartNew();
        try
        {
            if (!tcp.ConnectAsync(IPAddress.Loopback, Port).Wait(JoinTimeoutMs)) throw new TimeoutException("no answer");
            var link = new Link(tcp, ServerClientId);
            lock (s.Links) s.Links[ServerClientId] = link;
            StartThread(() => ReadLoop(s, link));
            s.Welcomed.Wait(Math.Max(0, JoinTimeoutMs - (int)clock.ElapsedMilliseconds));
            if (s.WelcomeIds == null) throw new TimeoutException("the host gave no client id");
        }
        catch (Exception e)
        {
            tcp.Dispose();
            s.Close();
            Log($"Cannot join 127.0.0.1:{Port}: {e.GetBaseException().Message}");
            return false;
        }
        Begin(s, s.WelcomeId, s.WelcomeIds);
        return true;
    }

    // Closes every socket; the host sees a leaving client disappear.
    public void Shutdown()
    {
        session?.Close();
        session = null;
        IsServer = false;
        LocalClientId = 0;
        ConnectedClientsIds = Array.Empty<ulong>();
        CustomMessagingManager = null;
    }

    internal static void Log(string text)
    {
        lock (ManualLogSource.ConsoleLock) Console.Out.WriteLine("[Netcode] " + text);
    }

    // Main thread: one named message to one client (the host may address itself).
    internal void SendNamed(string name, ulong clientId, byte[] payload)
    {
        var s = session;
        Link link = null;
        if (s != null) lock (s.Links) link = s.Links.GetValueOrDefault(clientId);
        if (s != null && s.IsHost && clientId == ServerClientId)
            s.Inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, ServerClientId, payload));
        else if (s != null && !s.IsHost && clientId != ServerClientId)
            Log($"A client sends only to the host; named message {name} to {clientId} dropped.");
        else if (link == null)
            Log($"No connection to {clientId}; named message {name} dropped.");
        else
            link.Send(Frame(NamedFrame, w => { w.Write(LocalClientId); w.Write(name); w.Write(payload.Length); w.Write(payload); }));
    }

    private void Begin(Session s, ulong localId, IReadOnlyList<ulong> ids)
    {
        session = s;
        IsServer = s.IsHost;
        LocalClientId = localId;
        ConnectedClientsIds = ids;
        CustomMessagingManager = new CustomMessagingManager(this);
    }

    // Main thread: runs what the session's threads queued; a Shutdown meanwhile drops the rest.
    private void Pump()
    {
        for (var s = session; s != null && s == session && s.Inbox.TryDequeue(out var work);)
        {
            try { work(); }
            catch (Exception e) { Log($"A network event handler threw: {e}"); }
        }
    }

    private void ChangeIds(Session s, IReadOnlyList<ulong> ids)
    {
        ConnectedClientsIds = ids;
        if (s.IsHost)
        {
            var frame = Frame(IdsFrame, w => WriteIds(w, ids));
            lock (s.Links) foreach (var id in ids) s.Links.GetValueOrDefault(id)?.Send(frame);
        }
    }

    // Main thread: a socket closed. On the host a client left; on a client the host is gone.
    private void Lost(Session s, Link link)
    {
        if (s.IsHost)
        {
            lock (s.Links) s.Links.Remove(link.Id);
            ChangeIds(s, ConnectedClientsIds.Where(id => id != link.Id).ToArray());
            return;
        }
        Log("The host closed the connection.");
        Shutdown();
        OnClientDisconnectCallback?.Invoke(ServerClientId);
    }

    // Host thread: a new client gets the next id at once, and joins the list on the main thread.
    private void AcceptLoop(Session s)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = s.Listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            tcp.NoDelay = true;
            Link link;
            ulong[] ids;
            lock (s.Links)
            {
                if (s.Closed) { tcp.Close(); return; }
                link = new Link(tcp, s.NextId++);
                s.Links[link.Id] = link;
                ids = s.Links.Keys.Append(ServerClientId).Order().ToArray();
            }
            link.Send(Frame(WelcomeFrame, w => { w.Write(link.Id); WriteIds(w, ids); }));
            s.Inbox.Enqueue(() => ChangeIds(s, ConnectedClientsIds.Append(link.Id).Order().ToArray()));
            StartThread(() => ReadLoop(s, link));
        }
    }

    // A thread per socket: reads frames until the socket closes.
    private void ReadLoop(Session s, Link link)
    {
        try
        {
            var reader = new BinaryReader(link.Tcp.GetStream());
            while (true)
            {
                var length = reader.ReadInt32();
                var bytes = length is > 0 and <= 64 << 20 ? reader.ReadBytes(length) : throw new InvalidDataException($"frame of {length} bytes");
                if (bytes.Length < length) throw new EndOfStreamException();
                Receive(s, link, new BinaryReader(new MemoryStream(bytes)));
            }
        }
        catch (InvalidDataException e) when (!s.Closed) { Log($"Bad data from {link.Id} ({e.Message}); disconnected."); }
        catch (Exception) { }
        finally
        {
            link.Tcp.Close();
            s.Welcomed.Set();
            if (!s.Closed) s.Inbox.Enqueue(() => Lost(s, link));
        }
    }

    private void Receive(Session s, Link link, BinaryReader frame)
    {
        switch (frame.ReadByte())
        {
            case WelcomeFrame when !s.IsHost:
                s.WelcomeId = frame.ReadUInt64();
                s.WelcomeIds = ReadIds(frame);
                s.Welcomed.Set();
                break;
            case IdsFrame when !s.IsHost:
                var ids = ReadIds(frame);
                s.Inbox.Enqueue(() => ChangeIds(s, ids));
                break;
            case NamedFrame:
                var sender = frame.ReadUInt64();
                if (s.IsHost) sender = link.Id; // the host knows who sent it
                var name = frame.ReadString();
                var payload = frame.ReadBytes(frame.ReadInt32());
                s.Inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, sender, payload));
                break;
            default:
                throw new InvalidDataException("unknown frame");
        }
    }

    // [int length][byte kind][body]
    private static byte[] Frame(byte kind, Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(0);
            writer.Write(kind);
            write(writer);
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)stream.Length - sizeof(int));
        }
        return stream.ToArray();
    }

    private static void WriteIds(BinaryWriter writer, IReadOnlyList<ulong> ids)
    {
        writer.Write(ids.Count);
        foreach (var id in ids) writer.Write(id);
    }

    private static ulong[] ReadIds(BinaryReader reader) =>
        Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadUInt64()).ToArray();

    private static void StartThread(ThreadStart start) => new Thread(start) { IsBackground = true, Name = "Netcode" }.Start();

    // One socket: to a client on the host, to the host on a client.
    private sealed record Link(TcpClient Tcp, ulong Id)
    {
        // A failed write is left to the reader thread, which sees the socket close.
        public void Send(byte[] frame)
        {
            try { lock (this) Tcp.GetStream().Write(frame); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    // One run from a start to Shutdown; what its threads queue afterwards is never handled.
    private sealed class Session
    {
        public bool IsHost;
        public TcpListener Listener;
        public readonly ConcurrentQueue<Action> Inbox = new();
        public readonly Dictionary<ulong, Link> Links = new();
        public readonly ManualResetEventSlim Welcomed = new();
        public ulong NextId = 1, WelcomeId;
        public ulong[] WelcomeIds;
        public volatile bool Closed;

        public void Close()
        {
            lock (Links)
            {
                Closed = true;
                foreach (var link in Links.Values) link.Tcp.Close();
            }
            Listener?.Stop();
        }
    }
}
