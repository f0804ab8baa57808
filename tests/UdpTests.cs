/*
 * Checks UDP through a paired session. In server mode the bridge binds localPort and reports each
 * sender as a client with its address as peer; in client mode it sends to the given host and port
 * and reports replies under client 0.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ObdeVel.Bridge.Tests {
  public class UdpTests {
    static readonly byte[] Hi = Encoding.ASCII.GetBytes("hi");

    [Fact]
    public void ServerModeAnswersEachSender() {
      int port = Bridge.FreePort();
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired())
      using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
        Assert.Equal("{\"type\":\"udp_ready\",\"port\":" + port + ",\"addresses\":[\"127.0.0.1\"]}",
                     ws.Ask("{\"type\":\"udp\",\"mode\":\"server\",\"localPort\":" + port + "}"));
        sender.Send(Hi, 2, new IPEndPoint(IPAddress.Loopback, port));
        // The sender's own address and port, which the bridge must report as peer.
        string peer = sender.Client.LocalEndPoint.ToString();
        string open = ws.Next();
        int id = Ws.Id(open);
        // A new sender is announced with client_open before its first data message.
        Assert.Equal("{\"type\":\"client_open\",\"client\":" + id + ",\"peer\":\"" + peer + "\"}", open);
        Assert.Equal("{\"type\":\"data\",\"client\":" + id + ",\"peer\":\"" + peer + "\",\"hex\":\"6869\"}", ws.Next());
        // A send with the sender's client number goes back to that sender's address.
        ws.Send(0x81, "{\"type\":\"send\",\"client\":" + id + ",\"hex\":\"6f6b\"}");
        IPEndPoint from = null;
        Assert.Equal("ok", Encoding.ASCII.GetString(sender.Receive(ref from)));
      }
    }

    [Fact]
    public void ClientModeTalksToItsPeer() {
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired())
      using (var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
        string address = device.Client.LocalEndPoint.ToString();
        Assert.StartsWith("{\"type\":\"udp_ready\"", ws.Ask("{\"type\":\"udp\",\"mode\":\"client\",\"host\":\"127.0.0.1\",\"port\":" +
                                                             ((IPEndPoint)device.Client.LocalEndPoint).Port + "}"));
        ws.Send(0x81, "{\"type\":\"send\",\"hex\":\"6869\"}");
        // Receive fills bridgeSide with the address the bridge sent from, so the reply goes back
        // to that socket.
        IPEndPoint bridgeSide = null;
        Assert.Equal("hi", Encoding.ASCII.GetString(device.Receive(ref bridgeSide)));
        device.Send(Hi, 2, bridgeSide);
        // Replies in client mode arrive under client 0, with the device's address as peer.
        Assert.Equal("{\"type\":\"data\",\"client\":0,\"peer\":\"" + address + "\",\"hex\":\"6869\"}", ws.Next());
      }
    }
  }
}
