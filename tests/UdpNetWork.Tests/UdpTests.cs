/*
 * xUnit tests drive a UdpServer and a UdpClient over loopback. Some tests replace one side with a
 * plain socket that builds and reads datagrams itself through WrapProtocol and ProtocolParser. Net
 * supplies polling, free ports and a bound server. Link builds a connected pair whose handlers
 * write into concurrent queues, which the tests then poll. The offline, handshake and heartbeat
 * tests measure elapsed time against fixed windows of roughly 20 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace XNetFramework.Tests;

static class Net
{
    /// <summary>
    /// Polls every 20 ms. Once the limit has passed after a failed check, it returns false without
    /// checking again; the default of 10000 ms allows about 500 checks.
    /// </summary>
    public static bool Until(Func<bool> condition, int milliseconds = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > milliseconds)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>A socket on 127.0.0.1 at a free port, standing in for the other side.</summary>
    public static Socket PlainSocket()
    {
        // The one-second receive timeout makes Receive throw SocketException once the other side
        // goes quiet, and the retransmit and heartbeat tests rely on that.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 };
        // Port 0 lets the operating system choose a free port.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return socket;
    }

    public static int Port(Socket socket) => ((IPEndPoint)socket.LocalEndPoint).Port;

    /// <summary>A running server on a free port, once its socket is bound.</summary>
    public static UdpServer StartServer()
    {
        int port;
        // The probe socket only finds a free port and is disposed before the server is created, so
        // the server can bind that port.
        using (var probe = PlainSocket())
            port = Port(probe);
        var server = new UdpServer(port);
        server.RunServer();
        // Waits until the operating system lists an active UDP listener on the port, so no test
        // sends before the socket exists.
        Assert.True(Until(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port)));
        return server;
    }

    public static IPEndPoint At(UdpServer server) => new IPEndPoint(IPAddress.Loopback, server.Port);
}

/// <summary>A server and a connected client that record what they get.</summary>
class Link
{
    /// <summary>
    /// Field initializers run before the constructor body, so the server is already running when
    /// its Port is read for the client.
    /// </summary>
    public readonly UdpServer Server = Net.StartServer();
    public readonly UdpClient Client;
    /// <summary>
    /// Key is the endpoint string from ClientAdd, which SendMsgToClient accepts; AddedID is the
    /// client ID the server reports.
    /// </summary>
    public string Key, AddedID;
    public readonly ConcurrentQueue<string> ServerGot = new(), ClientGot = new();
    public readonly ConcurrentQueue<UdpClient.ConnectionStatus> States = new();
    public readonly ConcurrentQueue<Protocol> Failures = new();

    public Link()
    {
        Server.ClientAdd += (client, clientID) => { Key = client.ToString(); AddedID = clientID; };
        Server.RecevieData += (headerType, msg, sender, clientID) => ServerGot.Enqueue(headerType + " " + msg + " " + clientID);
        Client = new UdpClient("127.0.0.1", Server.Port, "alice");
        Client.ConnectedStateChanged += States.Enqueue;
        Client.RecevieData += (headerType, msg, sender, clientID) => ClientGot.Enqueue(headerType + " " + msg);
        Client.SendMsgFailure += (p, e) => Failures.Enqueue(p);
        Client.Start();
        // Waits for both sides, because the client reaching Connected and the server raising
        // ClientAdd are separate events.
        Assert.True(Net.Until(() => Client.IsConnected == UdpClient.ConnectionStatus.Connected && Key != null));
    }
}

public class UdpTests
{
    [Fact]
    public void StartConnectsAndServerAddsClient()
    {
        var link = new Link();
        Assert.Equal("alice", link.AddedID);
        Assert.Equal(new[] { UdpClient.ConnectionStatus.Connecting, UdpClient.ConnectionStatus.Connected }, link.States);
    }

    [Fact]
    public void ClientMessagesReachServerOnceWithTheirHeader()
    {
        var link = new Link();
        link.Client.SendMsg("plain");
        link.Client.SendMsg("confirmed", true);
        link.Client.SendMsg(ProtocolHeaderType.Command, "cmd", false);
        Assert.True(Net.Until(() => link.ServerGot.Count >= 3));
        // The extra wait lets any duplicates arrive. With exactly three entries expected, each
        // message must arrive once. The entries are sorted because UDP does not keep order.
        Thread.Sleep(500);
        Assert.Equal(new[] { "Command cmd alice", "Text confirmed alice", "Text plain alice" }, link.ServerGot.OrderBy(m => m));
        Assert.Empty(link.Failures);
    }

    [Fact]
    public void MessagesSentRightAfterStartReachServer()
    {
        var server = Net.StartServer();
        var got = new ConcurrentQueue<string>();
        server.RecevieData += (headerType, msg, sender, clientID) => got.Enqueue(msg);
        var client = new UdpClient("127.0.0.1", server.Port, "alice");
        client.Start();
        // Sent before the handshake can have finished.
        client.SendMsg("early");
        client.SendMsg("early confirmed", true);
        Assert.True(Net.Until(() => got.Count == 2));
    }

    [Fact]
    public void ServerWithoutReceiveHandlerAddsClientWithoutError()
    {
        var server = Net.StartServer();
        var errors = new ConcurrentQueue<Exception>();
        server.ProcException = errors.Enqueue;
        string added = null;
        server.ClientAdd += (client, clientID) => added = clientID;
        using var peer = Net.PlainSocket();
        // A lone Text datagram with no Syn first. The server still adds the client under the ID
        // carried in the datagram, even with no receive handler attached.
        peer.SendTo(WrapProtocol.Wrap(ProtocolHeaderType.Text, "hi", "raw"), Net.At(server));
        Assert.True(Net.Until(() => added != null || !errors.IsEmpty));
        Assert.Equal("raw", added);
        Assert.Empty(errors);
    }

    [Fact]
    public void ServerSendsToClientByKey()
    {
        var link = new Link();
        link.Server.SendMsgToClient(link.Key, "hi");
        Assert.True(Net.Until(() => link.ClientGot.Contains("Text hi")));
        // A key with no matching client throws.
        Assert.Throws<InvalidOperationException>(() => link.Server.SendMsgToClient("127.0.0.1:1", "hi"));
    }

    [Fact]
    public void ConfirmedMessageWaitsForSlowAckAndFailsAfterTenCopies()
    {
        var server = Net.StartServer();
        string key = null;
        server.ClientAdd += (client, clientID) => key = client.ToString();
        Protocol failed = null;
        EndPoint failedTo = null;
        server.SendMsgFailure += (p, e) => { failedTo = e; failed = p; };
        using var peer = Net.PlainSocket();
        // The plain socket handshakes by hand: it sends a Syn carrying its ID, then reads and
        // discards the server's Ack.
        peer.SendTo(WrapProtocol.GetSyn("raw"), Net.At(server));
        Assert.True(Net.Until(() => key != null));
        var buffer = new byte[4096];
        peer.Receive(buffer); // the Ack of the Syn

        server.SendMsgToClient(key, "slow", true);
        // Reads the first copy of "slow" to get the GUID to acknowledge.
        var guid = ProtocolParser.Parse(buffer, peer.Receive(buffer)).GUID;
        Thread.Sleep(200);
        // The Ack arrives 200 ms late. The next 1500 ms must pass without SendMsgFailure, so a
        // late Ack still stops the retries.
        WrapProtocol.SendAck(peer, Net.At(server), guid);
        Thread.Sleep(1500);
        Assert.Null(failed);

        // This message is never acknowledged. Copies are counted until a second of silence makes
        // Receive throw.
        server.SendMsgToClient(key, "lost", true);
        int copies = 0;
        try
        {
            while (true)
                if (ProtocolParser.Parse(buffer, peer.Receive(buffer)).Content == "lost")
                    copies++;
        }
        catch (SocketException) { }
        // Exactly ten copies go out, then SendMsgFailure reports the message and the peer's
        // endpoint.
        Assert.Equal(10, copies);
        Assert.Equal("lost", failed?.Content);
        Assert.Equal(peer.LocalEndPoint, failedTo);
    }

    [Fact]
    public void BadDatagramRaisesProcExceptionAndServerGoesOn()
    {
        var server = Net.StartServer();
        var errors = new ConcurrentQueue<Exception>();
        server.ProcException = errors.Enqueue;
        var added = new ConcurrentQueue<string>();
        server.ClientAdd += (client, clientID) => added.Enqueue(clientID);
        var got = new ConcurrentQueue<string>();
        server.RecevieData += (headerType, msg, sender, clientID) => got.Enqueue(msg);
        using var peer = Net.PlainSocket();
        peer.SendTo(Encoding.UTF8.GetBytes("not a protocol"), Net.At(server));
        // A datagram that is not in the protocol raises exactly one ProcException.
        Assert.True(Net.Until(() => errors.Count == 1));

        peer.SendTo(WrapProtocol.Wrap(ProtocolHeaderType.Text, "good", "raw"), Net.At(server));
        Assert.True(Net.Until(() => got.Contains("good")));
        // Only the later valid datagram adds a client, so the bad one added none.
        Assert.Equal(new[] { "raw" }, added);
    }

    [Fact]
    public void RunServerWithoutPortThrows()
    {
        // Port 0 makes RunServer throw ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new UdpServer(0).RunServer());
    }
}

public class OffLineTests
{
    [Fact]
    public void SilentPeerGoesOffLineAfterTwentySeconds()
    {
        var server = Net.StartServer();
        OnLineClient gone = null;
        server.OffLine += client => gone = client;
        using var peer = Net.PlainSocket();
        // One datagram, then silence; OffLine is expected between 19 and 30 seconds later.
        peer.SendTo(WrapProtocol.Wrap(ProtocolHeaderType.Text, "once", "raw"), Net.At(server));
        var sw = Stopwatch.StartNew();

        Assert.True(Net.Until(() => gone != null, 30000));
        Assert.InRange(sw.Elapsed.TotalSeconds, 19, 30);
        Assert.Equal(peer.LocalEndPoint.ToString(), gone.ClientKey);
        Assert.Equal("raw", gone.ClientID);
    }
}

public class HandshakeTests
{
    [Fact]
    public void UnansweredHandshakeEndsDisconnected()
    {
        using var peer = Net.PlainSocket();
        // The client targets a socket that never replies.
        var client = new UdpClient("127.0.0.1", Net.Port(peer), "alice");
        var states = new ConcurrentQueue<UdpClient.ConnectionStatus>();
        client.ConnectedStateChanged += states.Enqueue;
        client.Start();
        Assert.True(Net.Until(() => states.Contains(UdpClient.ConnectionStatus.Disconnected), 25000));
        // Connected never appears between Connecting and Disconnected.
        Assert.Equal(new[] { UdpClient.ConnectionStatus.Connecting, UdpClient.ConnectionStatus.Disconnected }, states);
    }
}

public class HeartbeatTests
{
    [Fact]
    public void ClientSendsHeartbeatAndDisconnectsWhenUnanswered()
    {
        using var peer = Net.PlainSocket();
        var client = new UdpClient("127.0.0.1", Net.Port(peer), "alice");
        var sw = Stopwatch.StartNew();
        double connectedAt = 0, disconnectedAt = 0;
        client.ConnectedStateChanged += state =>
        {
            if (state == UdpClient.ConnectionStatus.Connected) connectedAt = sw.Elapsed.TotalSeconds;
            if (state == UdpClient.ConnectionStatus.Disconnected) disconnectedAt = sw.Elapsed.TotalSeconds;
        };
        client.Start();

        var buffer = new byte[4096];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        int unanswered = 0;
        // The peer answers Syns until the client reports Connected, then stays silent, so every
        // later Syn counts as an unanswered heartbeat.
        while (disconnectedAt == 0 && sw.Elapsed.TotalSeconds < 40)
        {
            int size;
            try { size = peer.ReceiveFrom(buffer, ref from); }
            catch (SocketException) { continue; }
            var p = ProtocolParser.Parse(buffer, size);
            // Heartbeats use the Syn header too.
            Assert.Equal(ProtocolHeaderType.Syn, p.Header);
            if (client.IsConnected == UdpClient.ConnectionStatus.Connected)
                unanswered++;
            else
                WrapProtocol.SendAck(peer, from, p.GUID);
        }
        Assert.InRange(unanswered, 3, 5);
        // Three to five unanswered heartbeats, then disconnection 19 to 25 seconds after
        // connecting.
        Assert.InRange(disconnectedAt - connectedAt, 19, 25);
    }
}
