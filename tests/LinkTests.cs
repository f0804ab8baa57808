/*
 * Checks the bridge's network links through a paired session: an outgoing TCP connection with or
 * without TLS, refusal of bad connect requests, a TCP listener that tells clients apart by number,
 * and close ending a listener. Each test starts its own bridge and WebSocket, and replies are
 * compared as exact JSON text, so field order matters.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace ObdeVel.Bridge.Tests {
  public class LinkTests {
    /// <summary>
    /// Blocks until exactly count bytes arrive and reads them as ASCII.
    /// </summary>
    static string Read(Stream stream, int count) { return Encoding.ASCII.GetString(Ws.Exactly(stream, count)); }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ConnectsToATcpDevice(bool tls) {
      X509Certificate2 certificate = null;
      if (tls) {
        // Mono trusts the test certificate only once it is in the user's store.
        using (Process sync = Process.Start("cert-sync", "--quiet --user " + Path.Combine(System.AppContext.BaseDirectory, "cert.pem")))
          sync.WaitForExit();
        // The certificate with its private key, which the test's device side uses to act as the
        // TLS server.
        certificate = new X509Certificate2(Path.Combine(System.AppContext.BaseDirectory, "cert.pfx"), "test");
      }
      var device = new TcpListener(IPAddress.Loopback, 0);
      device.Start();
      int port = ((IPEndPoint)device.LocalEndpoint).Port;
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired()) {
        // Sent without waiting, because the connected reply is checked only after the test accepts
        // the connection and, with TLS, completes the server handshake.
        ws.Send(0x81, "{\"type\":\"connect\",\"host\":\"localhost\",\"port\":" + port + ",\"tls\":" + (tls ? "true" : "false") + "}");
        using (TcpClient client = device.AcceptTcpClient()) {
          Stream stream = client.GetStream();
          if (tls) {
            var secure = new SslStream(stream);
            // TLS 1.2 only, with no client certificate and no revocation check.
            secure.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            stream = secure;
          }
          Assert.Equal("{\"type\":\"connected\",\"host\":\"localhost\",\"port\":" + port + "}", ws.Next());
          stream.Write(Encoding.ASCII.GetBytes("hi"), 0, 2);
          // Device bytes reach the page hex-encoded, "hi" as 6869, under client 0 for the outgoing
          // link.
          Assert.Equal("{\"type\":\"data\",\"client\":0,\"hex\":\"6869\"}", ws.Next());
          // A send without a client number goes to the outgoing link; hex 6f6b arrives as "ok".
          ws.Send(0x81, "{\"type\":\"send\",\"hex\":\"6f6b\"}");
          Assert.Equal("ok", Read(stream, 2));
          stream.Close();
        }
        // Closing the device side makes the bridge report closed with this message.
        Assert.Equal("{\"type\":\"closed\",\"message\":\"The device closed the connection\"}", ws.Next());
      }
      device.Stop();
    }

    [Fact]
    public void RefusesBadConnections() {
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired()) {
        Assert.Equal("{\"type\":\"error\",\"message\":\"Enter a host name or IP address\"}", ws.Ask("{\"type\":\"connect\",\"host\":\" \",\"port\":80}"));
        // Both sides of the range are tried: 0 below it and 70000 above it.
        foreach (int port in new[] { 0, 70000 })
          Assert.Equal("{\"type\":\"error\",\"message\":\"Port must be 1-65535\"}", ws.Ask("{\"type\":\"connect\",\"host\":\"127.0.0.1\",\"port\":" + port + "}"));
        // A port just released by FreePort is expected to refuse the connection, giving an error
        // reply.
        Assert.StartsWith("{\"type\":\"error\"", ws.Ask("{\"type\":\"connect\",\"host\":\"127.0.0.1\",\"port\":" + Bridge.FreePort() + "}"));
        // The session must still answer after these errors.
        Assert.StartsWith("{\"type\":\"ports\"", ws.Ask("{\"type\":\"ports\"}"));
      }
    }

    [Fact]
    public void ServesTcpClients() {
      int port = Bridge.FreePort();
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired())
      using (var first = new TcpClient()) {
        Assert.Equal("{\"type\":\"listening\",\"port\":" + port + ",\"addresses\":[\"127.0.0.1\"]}", ws.Ask("{\"type\":\"listen\",\"port\":" + port + "}"));
        first.Connect(IPAddress.Loopback, port);
        // The first message after a client connects is its client_open with a new client number.
        int one = Ws.Id(ws.Next());
        var second = new TcpClient();
        second.Connect(IPAddress.Loopback, port);
        string open = ws.Next();
        Assert.StartsWith("{\"type\":\"client_open\"", open);
        int two = Ws.Id(open);
        Assert.NotEqual(one, two);
        // 0x62 is "b", reported as hex 62 under the second client's number.
        second.GetStream().Write(new byte[] { 0x62 }, 0, 1);
        Assert.Equal("{\"type\":\"data\",\"client\":" + two + ",\"hex\":\"62\"}", ws.Next());
        ws.Send(0x81, "{\"type\":\"send\",\"client\":" + one + ",\"hex\":\"61\"}");
        ws.Send(0x81, "{\"type\":\"send\",\"client\":" + two + ",\"hex\":\"63\"}");
        Assert.Equal("a", Read(first.GetStream(), 1));
        Assert.Equal("c", Read(second.GetStream(), 1));
        // drop closes that client: the bridge answers client_close, and the client then reads 0
        // bytes.
        Assert.Equal("{\"type\":\"client_close\",\"client\":" + one + "}", ws.Ask("{\"type\":\"drop\",\"client\":" + one + "}"));
        Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
        second.Close();
        // A client closing from its own side is reported as client_close as well.
        Assert.Equal("{\"type\":\"client_close\",\"client\":" + two + "}", ws.Next());
      }
    }

    [Fact]
    public void CloseEndsTheLink() {
      int port = Bridge.FreePort();
      using (var bridge = new Bridge())
      using (Ws ws = bridge.Paired()) {
        Assert.StartsWith("{\"type\":\"listening\"", ws.Ask("{\"type\":\"listen\",\"port\":" + port + "}"));
        ws.Send(0x81, "{\"type\":\"close\"}");
        // close gets no reply, so ports is asked to be sure the close was handled before the port
        // is checked.
        Assert.StartsWith("{\"type\":\"ports\"", ws.Ask("{\"type\":\"ports\"}"));
        // Once the link is closed, connecting to the port it listened on must fail.
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
      }
    }
  }
}
